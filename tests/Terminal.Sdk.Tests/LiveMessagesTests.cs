/*
 * Integration tests of ConnectWithMqAsync: one service from _standIn listens, and a second service
 * for the same terminal id creates tasks and puts configs over HTTP, which reach the listener
 * through the terminal's fanout exchange. Arrivals are caught in TaskCompletionSources with
 * RunContinuationsAsynchronously, so the test does not continue on the RabbitMQ consumer thread
 * inside a handler. Within waits at most 10 seconds for each arrival.
 */
using Serilog.Events;
using Terminal.Sdk.Models;
using Xunit;

namespace Terminal.Sdk.Tests;

// ConnectWithMqAsync against the stand-in server and the RabbitMQ server that .ci/run starts.
public class LiveMessagesTests : IDisposable
{
    private readonly StandIn _standIn = new();
    private readonly Guid _terminalId = Guid.NewGuid();

    public void Dispose() => _standIn.Dispose();

    private static async Task<T> Within<T>(TaskCompletionSource<T> arrival)
    {
        // Assert.Same fails when the delay wins; after that, Result is already complete and does
        // not block.
        Assert.Same(arrival.Task, await Task.WhenAny(arrival.Task, Task.Delay(TimeSpan.FromSeconds(10))));
        return arrival.Task.Result;
    }

    [Fact]
    public async Task TasksAndConfigsThatAnotherServicePuts_ReachTheHandlers()
    {
        var listener = _standIn.Service(_terminalId);
        var task = new TaskCompletionSource<TerminalTask<Dictionary<string, string>>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var config = new TaskCompletionSource<Dictionary<string, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.OnTaskCreated<Dictionary<string, string>>("print", t => task.TrySetResult(t));
        listener.OnConfigUpdated<Dictionary<string, string>>(c => config.TrySetResult(c));
        // Connects before anything is published, since the queue only receives messages sent after
        // it is bound.
        await listener.ConnectWithMqAsync();

        // Same terminal id, so its tasks and configs are published on the listener's exchange.
        var other = _standIn.Service(_terminalId);
        var created = await other.CreateTaskAsync("print", new Dictionary<string, string> { ["text"] = "hello" });
        await other.UpdateConfigAsync(new Dictionary<string, string> { ["volume"] = "7" });

        var received = await Within(task);
        Assert.Equal(created.Id, received.Id);
        Assert.Equal("hello", received.Payload["text"]);
        Assert.Equal("7", (await Within(config))["volume"]);
        listener.Disconnect();
    }

    [Fact]
    public async Task UnhandledAndFailingMessages_AreLogged_AndNothingArrivesAfterDisconnect()
    {
        var listener = _standIn.Service(_terminalId);
        var next = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The throw is evaluated as the argument, so for "fail" TrySetResult is never reached and
        // the exception goes to Handle's log.
        listener.OnTaskCreated<Dictionary<string, string>>("print", t =>
            next.TrySetResult(t.Payload["text"] == "fail" ? throw new InvalidOperationException("paper out") : t.Payload["text"]));
        await listener.ConnectWithMqAsync();

        var other = _standIn.Service(_terminalId);
        // "scan" has no handler, so only a warning is logged; Serilog renders the method string in
        // quotes.
        await other.CreateTaskAsync("scan");
        await other.CreateTaskAsync("print", new Dictionary<string, string> { ["text"] = "fail" });
        await other.CreateTaskAsync("print", new Dictionary<string, string> { ["text"] = "next" });

        // "next" arriving shows that the consumer kept working after the failing handler.
        Assert.Equal("next", await Within(next));
        Assert.Contains(_standIn.Log.Events, e => e.Level == LogEventLevel.Warning && e.RenderMessage().Contains("\"scan\""));
        Assert.Contains(_standIn.Log.Events, e => e.Level == LogEventLevel.Error && e.Exception?.Message == "paper out");

        listener.Disconnect();
        var calls = 0;
        // Re-registering replaces the "print" handler, so any late delivery would be counted.
        listener.OnTaskCreated<Dictionary<string, string>>("print", _ => calls++);
        await other.CreateTaskAsync("print", new Dictionary<string, string> { ["text"] = "late" });
        // A fixed wait, because the absence of a message cannot be awaited.
        await Task.Delay(500);

        Assert.False(listener.IsConnected);
        Assert.Equal(0, calls);
    }
}
