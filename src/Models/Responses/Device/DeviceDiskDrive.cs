/*
 * Carries disk drive fields as nullable strings. Partitions and Size are text rather than numbers,
 * so callers parse them.
 */
namespace Terminal.Sdk.Models;

public class DeviceDiskDrive
{
	public string? Partitions { get; set; }
	public string? DeviceID { get; set; }
	public string? Model { get; set; }
	public string? Size { get; set; }
	public string? Caption { get; set; }
	public string? SerialNumber { get; set; }
}
