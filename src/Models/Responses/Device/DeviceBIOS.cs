/*
 * Carries BIOS identification fields as nullable strings, with no parsing or validation.
 */
namespace Terminal.Sdk.Models;

public class DeviceBIOS
{
	public string? SMBIOSBIOSVersion { get; set; }
	public string? Manufacturer { get; set; }
	public string? Name { get; set; }
	public string? SerialNumber { get; set; }
	public string? Version { get; set; }
}
