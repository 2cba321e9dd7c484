// The library's example: a component connects to its terminal server, syncs its config, and creates a task
// that its own handler completes with a result made from the task's payload.
// dotnet run --project examples/Terminal.Sdk.Example -- <server url> <component key> <component token> <text>
using Newtonsoft.Json;
using Serilog;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;

var logger = new LoggerConfiguration().CreateLogger();
var settings = new TerminalSdkSettings { Server = args[0], ComponentKey = args[1], ComponentToken = args[2], UseDefaultAttributes = true };
var terminalService = new TerminalService(settings, new DeviceService(logger), logger);

// Handlers go in before connecting, so the config and tasks that arrive with the connect reach
// them.
terminalService.OnConfigUpdated<Dictionary<string, string>>(config =>
    Console.WriteLine($"Config received: {JsonConvert.SerializeObject(config)}"));
terminalService.OnTaskCreated<EchoPayload>("echo", task =>
{
    Console.WriteLine($"Task received: {task.Id} {task.Method} {JsonConvert.SerializeObject(task.Payload)}");
    // Wait() because the handler is a synchronous Action; a failure is logged by the service, not
    // thrown here.
    terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Success, new { echo = task.Payload.Text.ToUpperInvariant() }).Wait();
});

Console.WriteLine("Attributes sent:");
foreach (var attribute in terminalService.GetAttributes())
{
    Console.WriteLine($"  {attribute.Key} = {attribute.Value}");
}

await terminalService.ConnectWithMqAsync();
Console.WriteLine($"Connected: {terminalService.IsConnected}");
await terminalService.UpdateConfigAsync(new Dictionary<string, string> { ["greeting"] = args[3] });
var task = await terminalService.CreateTaskAsync("echo", new EchoPayload { Text = args[3] });
Console.WriteLine($"Task created: {task.Id} {task.Status}");
// Polls at most 50 × 200 ms, about 10 s, while the task is InProcess, so the final status may
// still be InProcess.
for (var attempt = 0; attempt < 50 && task.Status == TerminalTaskStatus.InProcess; attempt++)
{
    await Task.Delay(200);
    task = await terminalService.GetTaskAsync(task.Id);
}

Console.WriteLine($"Final task: {task.Id} {task.Status} {JsonConvert.SerializeObject(task.Result)}");
terminalService.Disconnect();
Console.WriteLine($"Connected: {terminalService.IsConnected}");

internal class EchoPayload
{
    public string Text { get; set; } = string.Empty;
}
