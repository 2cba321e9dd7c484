/*
 * Carries processor fields as nullable strings. MaxClockSpeed stays text, so any comparison or
 * arithmetic needs parsing first.
 */
namespace Terminal.Sdk.Models;

public class DeviceProcessor
{
	public string? Caption { get; set; }
	public string? DeviceID { get; set; }
	public string? Manufacturer { get; set; }
	public string? MaxClockSpeed { get; set; }
	public string? Name { get; set; }
	public string? SocketDesignation { get; set; }
}
