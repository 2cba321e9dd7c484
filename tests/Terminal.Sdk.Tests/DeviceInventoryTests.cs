using Newtonsoft.Json.Linq;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests;

// DeviceService's hardware inventory, through the WMI stand-in and a WMI_DATA file that each test writes.
public class DeviceInventoryTests : IDisposable
{
    private static readonly (string Class, Type Model)[] Classes =
    {
        ("Win32_Processor", typeof(DeviceProcessor)), ("Win32_SystemEnclosure", typeof(DeviceSystemEnclosure)),
        ("Win32_ComputerSystem", typeof(DeviceComputerSystem)), ("Win32_OperatingSystem", typeof(DeviceOperatingSystem)),
        ("Win32_DiskDrive", typeof(DeviceDiskDrive)), ("Win32_BIOS", typeof(DeviceBIOS)),
    };

    /// <summary>
    /// GetTempFileName creates an empty file; ServiceOver overwrites it.
    /// </summary>
    private readonly string _file = Path.GetTempFileName();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WMI_DATA", null);
        File.Delete(_file);
    }

    // WMI names OperatingSystem's value Caption.
    private static string WmiName(string property) => property == "OperatingSystem" ? "Caption" : property;

    private DeviceService ServiceOver(JObject wmi)
    {
        File.WriteAllText(_file, wmi.ToString());
        Environment.SetEnvironmentVariable("WMI_DATA", _file);
        return new DeviceService(new TestLog().Logger);
    }

    [Fact]
    public void Getters_MapEachWmiPropertyOfTheirClass()
    {
        // Each property gets the value "Class.Property", e.g.
        // DeviceOperatingSystem.OperatingSystem is filled from key "Caption" with
        // "Win32_OperatingSystem.Caption", so a value copied from the wrong class or key fails the
        // test.
        var service = ServiceOver(new JObject(Classes.Select(c => new JProperty(c.Class, new JArray(new JObject(
            c.Model.GetProperties().Select(p => new JProperty(WmiName(p.Name), $"{c.Class}.{WmiName(p.Name)}"))))))));

        object[] models =
        {
            service.GetDeviceProcessor(), service.GetDeviceSystemEnclosure(), service.GetDeviceComputerSystem(),
            service.GetDeviceOperatingSystem(), service.GetDeviceDiskDrive(), service.GetDeviceBIOS(),
        };

        for (var i = 0; i < Classes.Length; i++)
        {
            foreach (var property in Classes[i].Model.GetProperties())
            {
                Assert.Equal($"{Classes[i].Class}.{WmiName(property.Name)}", property.GetValue(models[i]));
            }
        }
    }

    [Fact]
    public void MissingClassesAndProperties_GiveEmptyValues_AndProcessAccessFollowsTheInstances()
    {
        // Only BIOS and Process instances exist; Json.NET's parser accepts the single quotes.
        var service = ServiceOver(JObject.Parse("{'Win32_BIOS': [{'Name': 'AMI'}], 'Win32_Process': [{'Name': 'System'}]}"));

        var processor = service.GetDeviceProcessor();
        // A class with no instances gives a model whose properties are null.
        Assert.Null(processor.Name);
        Assert.Null(processor.DeviceID);
        Assert.Equal("AMI", service.GetDeviceBIOS().Name);
        // A present instance that lacks a property gives an empty string instead of null.
        Assert.Equal(string.Empty, service.GetDeviceBIOS().Version);
        Assert.True(service.CheckAccessWin32ProcessInstances());

        Assert.False(ServiceOver(new JObject()).CheckAccessWin32ProcessInstances());
        Environment.SetEnvironmentVariable("WMI_DATA", null);
        Assert.False(new DeviceService(new TestLog().Logger).CheckAccessWin32ProcessInstances());
    }
}
