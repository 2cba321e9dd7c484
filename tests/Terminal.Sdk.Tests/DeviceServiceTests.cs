/*
 * Tests DeviceService's persisted device GUID and its MAC address format against the machine's
 * real context file under the common application data folder. SavedContextFile keeps the file's
 * bytes as they were when it was built and puts them back, or deletes the file, on Dispose, so the
 * tests may delete or corrupt it.
 */
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests;

// Keeps the machine's device context file as it was before a test.
internal sealed class SavedContextFile : IDisposable
{
    public static readonly string ContextFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VersionControl", "data", "context");

    /// <summary>
    /// xUnit builds a new test class instance for each test, so each test gets its own snapshot.
    /// </summary>
    private readonly byte[]? _saved = File.Exists(ContextFile) ? File.ReadAllBytes(ContextFile) : null;

    public void Dispose()
    {
        if (_saved != null)
        {
            File.WriteAllBytes(ContextFile, _saved);
        }
        else
        {
            // No file existed before, so none is left behind.
            File.Delete(ContextFile);
        }
    }
}

public class DeviceServiceTests : IDisposable
{
    private readonly SavedContextFile _savedContext = new();

    public void Dispose() => _savedContext.Dispose();

    [Fact]
    public void TryGetDeviceGuid_CreatesTheGuidOnce_AndAnotherServiceReadsItBack()
    {
        // Starts without the file, so the first call has to create the GUID.
        File.Delete(SavedContextFile.ContextFile);

        var created = new DeviceService(new TestLog().Logger).TryGetDeviceGuid();

        Assert.NotEqual(Guid.Empty, created);
        // A second instance reads the same GUID, showing it is kept in the file and not in memory.
        Assert.Equal(created, new DeviceService(new TestLog().Logger).TryGetDeviceGuid());
    }

    [Fact]
    public void TryGetDeviceGuid_GivesEmpty_WhenTheContextFileHasTheWrongLength()
    {
        new DeviceService(new TestLog().Logger).TryGetDeviceGuid();
        // Five bytes instead of the sixteen of a Guid.
        File.WriteAllBytes(SavedContextFile.ContextFile, new byte[5]);

        Assert.Equal(Guid.Empty, new DeviceService(new TestLog().Logger).TryGetDeviceGuid());
    }

    [Fact]
    public void TryGetMacAddress_GivesColonSeparatedHex()
    {
        Assert.Matches("^[0-9A-F]{2}(:[0-9A-F]{2}){5}$", new DeviceService(new TestLog().Logger).TryGetMacAddress());
    }
}
