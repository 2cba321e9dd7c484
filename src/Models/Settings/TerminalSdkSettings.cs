/*
 * Plain settings with defaults. TerminalId starts as Guid.Empty, ComponentKey starts empty and
 * Server has a fixed address. Attributes and ComponentToken start as null.
 */
namespace Terminal.Sdk.Models;

public class TerminalSdkSettings
{
    public Dictionary<string, string>? Attributes { get; set; }
    public string? ComponentToken { get; set; }
    public bool UseDefaultAttributes { get; set; }
    public string Server { get; set; } = "https://terminals.plugins.braleria.example";
    public Guid TerminalId { get; set; } = Guid.Empty;
    public string ComponentKey { get; set; } = string.Empty;
}
