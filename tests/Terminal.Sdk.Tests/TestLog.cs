using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Terminal.Sdk.Tests;

// Keeps what the code under test logs, so that a test can read it.
internal sealed class TestLog : ILogEventSink
{
    public TestLog()
    {
        Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
    }

    public ILogger Logger { get; }

    public List<LogEvent> Events { get; } = new();

    public void Emit(LogEvent logEvent)
    {
        lock (Events)
        {
            Events.Add(logEvent);
        }
    }
}
