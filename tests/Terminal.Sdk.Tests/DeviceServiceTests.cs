using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests;

public class DeviceServiceTests : IDisposable
{
    private static readonly string ContextFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VersionControl", "data", "context");

    private readonly byte[]? _savedContext = File.Exists(ContextFile) ? File.ReadAllBytes(ContextFile) : null;

    public void Dispose()
    {
        if (_savedContext != null)
        {
            File.WriteAllBytes(ContextFile, _savedContext);
        }
        else
        {
            File.Delete(ContextFile);
        }
    }

    [Fact]
    public void TryGetDeviceGuid_CreatesTheGuidOnce_AndAnotherServiceReadsItBack()
    {
        File.Delete(ContextFile);

        var created = new DeviceService(new TestLog().Logger).TryGetDeviceGuid();

        Assert.NotEqual(Guid.Empty, created);
        Assert.Equal(created, new DeviceService(new TestLog().Logger).TryGetDeviceGuid());
    }

    [Fact]
    public void TryGetDeviceGuid_GivesEmpty_WhenTheContextFileHasTheWrongLength()
    {
        new DeviceService(new TestLog().Logger).TryGetDeviceGuid();
        File.WriteAllBytes(ContextFile, new byte[5]);

        Assert.Equal(Guid.Empty, new DeviceService(new TestLog().Logger).TryGetDeviceGuid());
    }

    [Fact]
    public void TryGetMacAddress_GivesColonSeparatedHex()
    {
        Assert.Matches("^[0-9A-F]{2}(:[0-9A-F]{2}){5}$", new DeviceService(new TestLog().Logger).TryGetMacAddress());
    }
}
