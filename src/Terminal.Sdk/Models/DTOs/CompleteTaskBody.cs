/*
 * Serializes a task status and a typed result under the JSON names status and result.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class CompleteTaskBody<TResult> where TResult : class
{
    [JsonProperty("status")] 
    public TerminalTaskStatus Status { get; set; }
    
    [JsonProperty("result")] 
    public TResult Result { get; set; } = null!;
}
