/*
 * Config record with an optional terminal id, key, untyped data and update time. Every field is
 * nullable, so an absent JSON field leaves null, and Data receives whatever Json.NET builds for an
 * object target.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class ComponentConfig
{
    [JsonProperty("terminal_id")]
    public Guid? TerminalId { get; set; }

    [JsonProperty("key")] 
    public string? Key { get; set; }

    [JsonProperty("data")]
    public object? Data { get; set; } 
    
    [JsonProperty("updated_at")] 
    public DateTimeOffset? UpdatedAt { get; set; }
}
