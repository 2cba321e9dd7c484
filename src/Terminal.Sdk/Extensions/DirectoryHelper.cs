/*
 * Windows file-system helpers: they clear attributes through a tree, create a chain of directories
 * and grant full control to the world SID. TryCreateDirectoryWithFullAccess creates the directory,
 * then adjusts the ACL, then clears read-only bits, in that order. Any exception in that sequence
 * is logged and swallowed, so the steps after a failure are skipped. ClearReadOnlyDeep and
 * CreateDirectoryRecursively let exceptions reach the caller.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace Terminal.Sdk.Extensions;

public static class DirectoryHelper
{
    /// <summary>
    /// Works depth-first: it clears this directory and its direct files, then recurses into each
    /// subdirectory, so the whole tree ends with Normal attributes.
    /// </summary>
    public static void ClearReadOnlyDeep(DirectoryInfo parentDirectory)
    {
        ClearReadOnly(parentDirectory);
        parentDirectory.GetDirectories().ToList().ForEach(i => { ClearReadOnlyDeep(i); });
    }

    private static void ClearReadOnly(DirectoryInfo parentDirectory)
    {
        // Assigning Normal replaces every attribute, so Hidden, System and Archive are cleared as
        // well, not only ReadOnly.
        parentDirectory.Attributes = FileAttributes.Normal;
        parentDirectory.GetFiles().ToList().ForEach(i => { i.Attributes = FileAttributes.Normal; });
    }

    public static void CreateDirectoryRecursively(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path cannot be null or empty.", nameof(path));
        
        // An existing path ends the recursion, so only the missing levels get created.
        if (Directory.Exists(path)) return;

        // GetDirectoryName returns null at a root, which stops the climb. Example: for C:\a\b
        // where only C:\ exists, the recursion creates C:\a first and then C:\a\b.
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent))
        {
            CreateDirectoryRecursively(parent);
        }
        
        Directory.CreateDirectory(path);
    }
    
    public static void TryCreateDirectoryWithFullAccess(string directoryPath, ILogger logger)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            SetFullAccessRights(directoryPath);
            RemoveReadOnlyAttribute(directoryPath);
        }
        catch (Exception ex)
        {
            // The error is logged and the method returns normally, so the caller gets no sign that
            // creation or the ACL change failed.
            logger.Error(ex, ex.Message);
        }
    }

    private static void SetFullAccessRights(string directoryPath)
    {
        var directorySecurity = Directory.GetAccessControl(directoryPath);

        var accessRuleExists = false;
        // Reads both explicit and inherited rules, with identities translated to account names so
        // they can be compared as text.
        var accessRule = directorySecurity.GetAccessRules(true, true, typeof(NTAccount));
        foreach (FileSystemAccessRule rule in accessRule)
        {
            // A rule matches only with Allow, a rights mask that contains FullControl, and an
            // identity whose name text equals Everyone exactly.
            if (rule.AccessControlType == AccessControlType.Allow &&
                rule.FileSystemRights.HasFlag(FileSystemRights.FullControl) &&
                rule.IdentityReference.Value == "Everyone")
            {
                accessRuleExists = true;
                break;
            }
        }

        // The ACL is written only when no matching rule was found. The new rule targets the world
        // SID and is inherited by child folders and files through ContainerInherit and
        // ObjectInherit.
        if (!accessRuleExists)
        {
            directorySecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            ));

            Directory.SetAccessControl(directoryPath, directorySecurity);
        }
    }

    private static void RemoveReadOnlyAttribute(string directoryPath)
    {
        var directoryInfo = new DirectoryInfo(directoryPath);

        RemoveAttribute(directoryInfo);

        // Unlike ClearReadOnly, this pass clears only the ReadOnly bit and keeps other attributes.
        // It visits every file and subdirectory at all depths.
        foreach (var file in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
        {
            RemoveAttribute(file);
        }

        foreach (var directory in directoryInfo.GetDirectories("*", SearchOption.AllDirectories))
        {
            RemoveAttribute(directory);
        }
    }

    private static void RemoveAttribute(FileSystemInfo fileSystemInfo)
    {
        // Writes back only when the bit is set, which avoids needless attribute writes.
        if ((fileSystemInfo.Attributes & FileAttributes.ReadOnly) != 0)
        {
            fileSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
        }
    }
}
