/*
 * Declares device queries: a MAC address, a device Guid, one model per hardware area, and a yes/no
 * check of access to Win32 process instances.
 */
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Interfaces;

public interface IDeviceService
{
    string TryGetMacAddress();
    Guid TryGetDeviceGuid();
    DeviceProcessor GetDeviceProcessor();
    DeviceSystemEnclosure GetDeviceSystemEnclosure();
    DeviceComputerSystem GetDeviceComputerSystem();
    DeviceOperatingSystem GetDeviceOperatingSystem();
    DeviceDiskDrive GetDeviceDiskDrive();
    DeviceBIOS GetDeviceBIOS();
    bool CheckAccessWin32ProcessInstances();
}
