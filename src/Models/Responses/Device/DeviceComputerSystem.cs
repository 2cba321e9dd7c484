/*
 * Carries computer system fields as nullable strings. Even TotalPhysicalMemory stays text, so
 * callers must parse it before any arithmetic.
 */
namespace Terminal.Sdk.Models;

public class DeviceComputerSystem
{
	public string? Domain { get; set; }
	public string? Manufacturer { get; set; }
	public string? Model { get; set; }
	public string? Name { get; set; }
	public string? PrimaryOwnerName { get; set; }
	public string? TotalPhysicalMemory { get; set; }
}
