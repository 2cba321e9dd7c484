/*
 * Carries operating system fields as nullable strings. BuildNumber and Version are kept as text
 * and are never parsed into numbers here.
 */
namespace Terminal.Sdk.Models;

public class DeviceOperatingSystem
{
	public string? OperatingSystem { get; set; }
	public string? Organization { get; set; }
	public string? BuildNumber { get; set; }
	public string? RegisteredUser { get; set; }
	public string? SerialNumber { get; set; }
	public string? Version { get; set; }
}
