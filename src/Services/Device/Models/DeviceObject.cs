/*
 * Wraps a WMI ManagementObject and reads properties by name. A read that throws is logged with its
 * key and becomes an empty string instead of an exception.
 */
using System.Management;
using Serilog;

namespace Terminal.Sdk.Models;

public class DeviceObject
{
	public ManagementObject ManagementObject { get; set; } = null!;

	public string TryGetValue(string key, ILogger logger)
	{
		try
		{
			// A property whose value is null returns null here. The ! only silences the nullable
			// warning.
			return ManagementObject[key]?.ToString()!;
		}
		catch (Exception ex)
		{
			logger.Error("[DeviceObject] {Message}. Key:{Key}", ex.Message, key);
			return string.Empty;
		}
	}
}
