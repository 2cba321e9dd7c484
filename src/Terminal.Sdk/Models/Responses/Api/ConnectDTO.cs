/*
 * Holds the id, message-queue credentials, tasks and config from a connect response. Tasks starts
 * empty, so an absent field yields an empty array, but an explicit null still sets null.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models;

public class ConnectDTO
{
    [JsonProperty("id")] 
    public Guid Id { get; set; }

    [JsonProperty("rabbit_mq_config")] 
    public RabbitMqConfig RabbitMqConfig { get; set; } = null!;

    [JsonProperty("tasks")]
    public TerminalTask[] Tasks { get; set; } = Array.Empty<TerminalTask>();

    [JsonProperty("config")] 
    public ComponentConfig Config { get; set; } = null!;
}
