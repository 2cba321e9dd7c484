/*
 * TerminalTask carries the fields every task shares, and TerminalTask<TPayload> adds a typed
 * payload. The same JSON can therefore be read untyped or with its payload bound.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class TerminalTask
{
    [JsonProperty("id")] 
    public Guid Id { get; set; }

    [JsonProperty("method")] 
    public string Method { get; set; } = string.Empty;

    /// <summary>
    /// A status missing from the JSON keeps this initializer, so the task reads as Success.
    /// </summary>
    [JsonProperty("status")] 
    public TerminalTaskStatus Status { get; set; } = TerminalTaskStatus.Success;

    [JsonProperty("result")] 
    public object? Result { get; set; }

    [JsonProperty("created_at")] 
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Defaults to 3600 seconds, which is one hour converted through TimeSpan.
    /// </summary>
    [JsonProperty("relative_expiration")]
    public int RelativeExpiration { get; set; } = (int)TimeSpan.FromHours(1).TotalSeconds;
}

public class TerminalTask<TPayload>
    : TerminalTask where TPayload : class
{
    [JsonProperty("payload")] 
    public TPayload Payload { get; set; } = null!;
}
