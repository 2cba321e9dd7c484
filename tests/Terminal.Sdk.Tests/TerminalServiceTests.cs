using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests;

public class TerminalServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own server,
    /// port and empty log. Dispose stops that server.
    /// </summary>
    private readonly StandIn _standIn = new();

    public void Dispose() => _standIn.Dispose();

    [Fact]
    public async Task Task_IsInProcess_ThenSuccessWithItsResultAndFile_WithOneRedactedSignIn()
    {
        var service = _standIn.Service(Guid.NewGuid());
        var task = await service.CreateTaskAsync("print", new { text = "hello" });
        Assert.Equal(TerminalTaskStatus.InProcess, (await service.GetTaskAsync(task.Id)).Status);

        // The temp file is deleted once completion returns, so the later FileAsync check reads the
        // server's stored copy rather than the local file.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "receipt");
        await service.TaskCompleteAsync(task.Id, TerminalTaskStatus.Success, new { printed = "hello" }, file);
        File.Delete(file);

        var done = await service.GetTaskAsync(task.Id);
        Assert.Equal(TerminalTaskStatus.Success, done.Status);
        // The result comes back as a JObject, so the field is read by key.
        Assert.Equal("hello", (string)((JObject)done.Result!)["printed"]!);
        Assert.Equal("receipt", await _standIn.FileAsync(task.Id));

        var messages = _standIn.Log.Events.Select(e => e.RenderMessage()).ToList();
        // Across two gets, a create and a completion, exactly one sign-in request is logged, so
        // the token is fetched once and reused.
        Assert.Single(messages, "\"\"POST\"\" \"/auth/token\"");
        Assert.Contains(messages, m => m.Contains("***"));
        // Some message shows the *** mask, and no message holds a run of 32 lowercase hex digits.
        Assert.DoesNotContain(messages, m => Regex.IsMatch(m, "[0-9a-f]{32}"));
    }

    [Fact]
    public async Task Connect_HandsTheStoredConfigAndPendingTaskWithPayload_ToTheHandlers()
    {
        var terminalId = Guid.NewGuid();
        var first = _standIn.Service(terminalId);
        await first.UpdateConfigAsync(new Dictionary<string, string> { ["volume"] = "7" });
        var task = await first.CreateTaskAsync("print", new Dictionary<string, string> { ["text"] = "hello" });

        // The second client shares the terminal id but starts with no state. Its handlers are
        // registered before ConnectAsync, and the asserts run right after it returns.
        var second = _standIn.Service(terminalId);
        Dictionary<string, string>? config = null;
        TerminalTask<Dictionary<string, string>>? received = null;
        second.OnConfigUpdated<Dictionary<string, string>>(c => config = c);
        second.OnTaskCreated<Dictionary<string, string>>("print", t => received = t);
        await second.ConnectAsync();

        Assert.True(second.IsConnected);
        Assert.Equal("7", config!["volume"]);
        Assert.Equal(task.Id, received!.Id);
        Assert.Equal("hello", received.Payload["text"]);
    }

    [Fact]
    public async Task Connect_SendsTheSettingsAndDeviceAttributes_AndUpdateAttributesReplacesThem()
    {
        using var savedContext = new SavedContextFile();
        // The relative path climbs from the test output folder to the stubs folder. The variable
        // is process-wide, and the assembly disables parallel tests, so clearing it after connect
        // keeps it from reaching other tests.
        Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/System.Management/wmi.json"));
        var terminalId = Guid.NewGuid();
        var service = _standIn.Service(terminalId, attributes: new Dictionary<string, string> { ["shop"] = "42" }, useDefaultAttributes: true);

        await service.ConnectAsync();
        Environment.SetEnvironmentVariable("WMI_DATA", null);

        var sent = _standIn.Server.Attributes[terminalId].ToObject<UpdateAttributeBody[]>()!.ToDictionary(a => a.Key, a => a.Value);
        var device = new DeviceService(_standIn.Log.Logger);
        // The expected order puts the settings' attributes before the device ones.
        Assert.Equal(new[] { "shop", "mac_address", "device_guid", "processor", "system_enclosure", "computer_system", "operating_system", "disk_drive", "bios" }, sent.Keys);
        Assert.Equal("42", sent["shop"]);
        Assert.Equal(device.TryGetMacAddress(), sent["mac_address"]);
        Assert.Equal(device.TryGetDeviceGuid().ToString(), sent["device_guid"]);
        Assert.Equal("Microsoft Windows 10 IoT Enterprise", JsonConvert.DeserializeObject<DeviceOperatingSystem>(sent["operating_system"])!.OperatingSystem);

        await service.UpdateAttributesAsync(new[] { new UpdateAttributeBody { Key = "shop", Value = "43" } });
        // After sending only "shop", a single stored entry remains, so an update replaces the
        // whole set.
        Assert.Equal("43", _standIn.Server.Attributes[terminalId].Single()["value"]);
    }

    [Fact]
    public async Task Connect_WithAWrongComponentToken_Throws_AndStaysDisconnected()
    {
        var service = _standIn.Service(Guid.NewGuid(), componentToken: "wrong");

        // The wrong token makes the sign-in fail with 401, which surfaces as an
        // HttpRequestException from ConnectAsync.
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => service.ConnectAsync());

        Assert.Contains("401", exception.Message);
        Assert.False(service.IsConnected);
    }
}
