/*
 * Holds a task method, a relative expiration and an untyped payload under snake_case JSON names.
 * Payload accepts any object, including anonymous types.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class CreateTerminalTaskBody
{
    [JsonProperty("method")] 
    public string Method { get; set; } = null!;

    [JsonProperty("relative_expiration")]
    public int RelativeExpiration { get; set; }

    [JsonProperty("payload")] 
    public object Payload { get; set; } = null!;
}
