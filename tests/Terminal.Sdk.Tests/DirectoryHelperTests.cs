/*
 * Tests DirectoryHelper in a fresh temporary folder per test, which Dispose deletes recursively.
 * The tests cover nested folder creation with an empty-path check, clearing the read-only flag at
 * two depths, and creating a folder with full access where setting ACLs fails and is logged.
 */
using Serilog.Events;
using Terminal.Sdk.Extensions;
using Xunit;

namespace Terminal.Sdk.Tests;

public class DirectoryHelperTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void CreateDirectoryRecursively_MakesNestedFolders_AndRefusesAnEmptyPath()
    {
        var path = Path.Combine(_root, "a", "b", "c");

        DirectoryHelper.CreateDirectoryRecursively(path);

        Assert.True(Directory.Exists(path));
        // An empty path is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => DirectoryHelper.CreateDirectoryRecursively(string.Empty));
    }

    [Fact]
    public void ClearReadOnlyDeep_ClearsReadOnlyFiles_AtEveryDepth()
    {
        // Directory.CreateDirectory also creates _root and returns its DirectoryInfo.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "sub")).FullName, "file.txt");
        var deepFile = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "sub", "deeper")).FullName, "file.txt");
        foreach (var path in new[] { file, deepFile })
        {
            File.WriteAllText(path, "text");
            File.SetAttributes(path, FileAttributes.ReadOnly);
        }

        // One call has to reach sub/file.txt and sub/deeper/file.txt.
        DirectoryHelper.ClearReadOnlyDeep(new DirectoryInfo(_root));

        Assert.False(new FileInfo(file).IsReadOnly);
        Assert.False(new FileInfo(deepFile).IsReadOnly);
    }

    [Fact]
    public void TryCreateDirectoryWithFullAccess_CreatesTheFolder_AndLogsWhereThereAreNoAcls()
    {
        var log = new TestLog();
        var path = Path.Combine(_root, "full");

        // The test expects the ACL step to fail here, yet the folder must still be created and the
        // failure logged as an Error carrying its exception.
        DirectoryHelper.TryCreateDirectoryWithFullAccess(path, log.Logger);

        Assert.True(Directory.Exists(path));
        Assert.Contains(log.Events, e => e.Level == LogEventLevel.Error && e.Exception != null);
    }
}
