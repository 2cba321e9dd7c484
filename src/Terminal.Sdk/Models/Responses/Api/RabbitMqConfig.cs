/*
 * Message-broker connection details mapped from snake_case JSON. The string fields start empty and
 * Port starts at zero, so an absent field leaves those defaults rather than null.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class RabbitMqConfig
{
    [JsonProperty("port")] 
    public int Port { get; set; }

    [JsonProperty("user")] 
    public string User { get; set; } = string.Empty;

    [JsonProperty("password")] 
    public string Password { get; set; } = string.Empty;

    [JsonProperty("vhost")] 
    public string Vhost { get; set; } = string.Empty;

    [JsonProperty("host")] 
    public string Host { get; set; } = string.Empty;
}
