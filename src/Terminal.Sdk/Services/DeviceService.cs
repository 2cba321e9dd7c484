/*
 * Collects hardware and identity data for the machine it runs on. Each Get method runs a WMI query
 * through TryGetDevice, maps the first returned instance into a model and caches it in an instance
 * field. A failed query yields an empty model, which is cached the same way. A device GUID is kept
 * as 16 raw bytes in a file under the common application data folder. GetOrCreateDeviceKey reads
 * that file through ReadContextWithRetry and ReadContext, or creates it through SaveContext, which
 * writes a temp file and then renames it, and caches the result in _context. The public Try and
 * Check methods catch errors, log them and return Guid.Empty, an empty string or false instead of
 * throwing.
 */
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Terminal.Sdk.Extensions;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Services
{
    /// <summary>
    /// Class Device Service.
    /// </summary>
    /// <seealso cref="IDeviceService" />
    public class DeviceService
        :IDeviceService
    {
        /// <summary>
        /// Number of bytes of a device GUID in the context file.
        /// </summary>
        private const int DeviceGuidByteCount = 16;

        /// <summary>
        /// Read attempts on the context file before giving up.
        /// </summary>
        private const int ContextReadMaxAttempts = 5;

        /// <summary>
        /// Initial delay between retries; doubles on each attempt.
        /// </summary>
        private static readonly TimeSpan ContextReadRetryDelay = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The device bios.
        /// </summary>
        private DeviceBIOS _deviceBIOS;

        /// <summary>
        /// The device disk drive.
        /// </summary>
        private DeviceDiskDrive _deviceDiskDrive;

        /// <summary>
        /// The device operating system.
        /// </summary>
        private DeviceOperatingSystem _deviceOperatingSystem;

        /// <summary>
        /// The device computer system.
        /// </summary>
        private DeviceComputerSystem _deviceComputerSystem;

        /// <summary>
        /// The device system enclosure.
        /// </summary>
        private DeviceSystemEnclosure _deviceSystemEnclosure;

        /// <summary>
        /// The device processor.
        /// </summary>
        private DeviceProcessor _deviceProcessor;

        /// <summary>
        /// The device context with the device guid.
        /// </summary>
        private DeviceContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceService" /> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        public DeviceService(ILogger logger)
        {
            // The logger receives every error and warning in this class and is also passed to
            // TryGetValue for each WMI property read.
            _logger = logger;
        }

        /// <summary>
        /// Data storage path.
        /// </summary>
        /// <value>The data storage path.</value>
        private string DataStoragePath
        {
            get
            {
                // Rebuilt on each access from the machine-wide common application data folder, so
                // the context file is shared by all users of the machine.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"VersionControl", "data");
            }
        }

        /// <summary>
        /// The context file.
        /// </summary>
        /// <value>The context file.</value>
        private string ContextFile
        {
            get
            {
                // The file holds only the 16 raw GUID bytes, with no header and no text encoding.
                return Path.Combine(DataStoragePath, "context");
            }
        }

        /// <summary>
        /// Tries the get device unique identifier.
        /// </summary>
        /// <returns>Device GUID.</returns>
        public Guid TryGetDeviceGuid()
        {
            try
            {
                // Captured before the call, because GetOrCreateDeviceKey sets _context; the GUID
                // is logged only on calls that found no cached context, so normally once per
                // instance.
                var needsLog = _context == null;
                var deviceGuid = GetOrCreateDeviceKey();
                if (needsLog)
                {
                    _logger.Information("[DeviceService]: DeviceGuid: {DeviceGuid}", deviceGuid);
                }
                return deviceGuid;
            }
            catch (Exception exception)
            {
                // Read failures end here as Guid.Empty, for example an IOException after all
                // retries or an InvalidDataException for a short file; _context stays null, so the
                // next call tries the file again.
                _logger.Error(exception, "[DeviceService]: {Message}", exception.Message);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Tries the get MAC address.
        /// </summary>
        /// <returns>Mac address string.</returns>
        public string TryGetMacAddress()
        {
            try
            {
                // Keeps interfaces that are up and not loopback, turns each physical address into
                // uppercase two-digit hex pairs joined by colons (bytes 00 1A 2B 3C 4D 5E give
                // 00:1A:2B:3C:4D:5E), and takes the greatest string so the choice doesn't depend
                // on enumeration order. An interface without a physical address gives an empty
                // string, which sorts last; with no matching interface the result is null, not
                // empty.
                return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(item => item.GetPhysicalAddress().GetAddressBytes().Select(address => address.ToString("X2")).ToArray()).Select(item => string.Join(":", item)).OrderByDescending(item => item).FirstOrDefault();
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[DeviceService]: {Message}", exception.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the device processor.
        /// </summary>
        /// <returns>The device processor model.</returns>
        public DeviceProcessor GetDeviceProcessor()
        {
            // TryGetDevice returns an empty model rather than null on failure, so a failed query
            // is cached too and isn't repeated for this instance; the other Get methods follow the
            // same pattern.
            if (_deviceProcessor == null)
            {
                _deviceProcessor = TryGetDevice<DeviceProcessor>("Win32_Processor", device => new DeviceProcessor { Caption = device.TryGetValue(nameof(DeviceProcessor.Caption), _logger), DeviceID = device.TryGetValue(nameof(DeviceProcessor.DeviceID), _logger), Manufacturer = device.TryGetValue(nameof(DeviceProcessor.Manufacturer), _logger), MaxClockSpeed = device.TryGetValue(nameof(DeviceProcessor.MaxClockSpeed), _logger), Name = device.TryGetValue(nameof(DeviceProcessor.Name), _logger), SocketDesignation = device.TryGetValue(nameof(DeviceProcessor.SocketDesignation), _logger) });
            }
            return _deviceProcessor;
        }

        /// <summary>
        /// Gets the device system enclosure.
        /// </summary>
        /// <returns>The device system enclosure model.</returns>
        public DeviceSystemEnclosure GetDeviceSystemEnclosure()
        {
            if (_deviceSystemEnclosure == null)
            {
                _deviceSystemEnclosure = TryGetDevice<DeviceSystemEnclosure>("Win32_SystemEnclosure", device => new DeviceSystemEnclosure { Manufacturer = device.TryGetValue(nameof(DeviceSystemEnclosure.Manufacturer), _logger), Model = device.TryGetValue(nameof(DeviceSystemEnclosure.Model), _logger), LockPresent = device.TryGetValue(nameof(DeviceSystemEnclosure.LockPresent), _logger), SerialNumber = device.TryGetValue(nameof(DeviceSystemEnclosure.SerialNumber), _logger), SMBIOSAssetTag = device.TryGetValue(nameof(DeviceSystemEnclosure.SMBIOSAssetTag), _logger), SecurityStatus = device.TryGetValue(nameof(DeviceSystemEnclosure.SecurityStatus), _logger) });
            }
            return _deviceSystemEnclosure;
        }

        /// <summary>
        /// Gets the device computer system.
        /// </summary>
        /// <returns>The device computer system model.</returns>
        public DeviceComputerSystem GetDeviceComputerSystem()
        {
            if (_deviceComputerSystem == null)
            {
                _deviceComputerSystem = TryGetDevice<DeviceComputerSystem>("Win32_ComputerSystem", device => new DeviceComputerSystem { Domain = device.TryGetValue(nameof(DeviceComputerSystem.Domain), _logger), Manufacturer = device.TryGetValue(nameof(DeviceComputerSystem.Manufacturer), _logger), Model = device.TryGetValue(nameof(DeviceComputerSystem.Model), _logger), Name = device.TryGetValue(nameof(DeviceComputerSystem.Name), _logger), PrimaryOwnerName = device.TryGetValue(nameof(DeviceComputerSystem.PrimaryOwnerName), _logger), TotalPhysicalMemory = device.TryGetValue(nameof(DeviceComputerSystem.TotalPhysicalMemory), _logger) });
            }
            return _deviceComputerSystem;
        }

        /// <summary>
        /// Gets the device operating system.
        /// </summary>
        /// <returns>The device operating system model.</returns>
        public DeviceOperatingSystem GetDeviceOperatingSystem()
        {
            if (_deviceOperatingSystem == null)
            {
                // The model's OperatingSystem value is read from the WMI Caption property, since
                // here the model name and the WMI name differ.
                _deviceOperatingSystem = TryGetDevice<DeviceOperatingSystem>("Win32_OperatingSystem", device => new DeviceOperatingSystem { OperatingSystem = device.TryGetValue("Caption", _logger), Organization = device.TryGetValue(nameof(DeviceOperatingSystem.Organization), _logger), BuildNumber = device.TryGetValue(nameof(DeviceOperatingSystem.BuildNumber), _logger), RegisteredUser = device.TryGetValue(nameof(DeviceOperatingSystem.RegisteredUser), _logger), SerialNumber = device.TryGetValue(nameof(DeviceOperatingSystem.SerialNumber), _logger), Version = device.TryGetValue(nameof(DeviceOperatingSystem.Version), _logger) });
            }
            return _deviceOperatingSystem;
        }

        /// <summary>
        /// Gets the device disk drive.
        /// </summary>
        /// <returns>The device disk drive model.</returns>
        public DeviceDiskDrive GetDeviceDiskDrive()
        {
            if (_deviceDiskDrive == null)
            {
                _deviceDiskDrive = TryGetDevice<DeviceDiskDrive>("Win32_DiskDrive", device => new DeviceDiskDrive { Partitions = device.TryGetValue(nameof(DeviceDiskDrive.Partitions), _logger), DeviceID = device.TryGetValue(nameof(DeviceDiskDrive.DeviceID), _logger), Model = device.TryGetValue(nameof(DeviceDiskDrive.Model), _logger), Size = device.TryGetValue(nameof(DeviceDiskDrive.Size), _logger), Caption = device.TryGetValue(nameof(DeviceDiskDrive.Caption), _logger), SerialNumber = device.TryGetValue(nameof(DeviceDiskDrive.SerialNumber), _logger) });
            }
            return _deviceDiskDrive;
        }

        /// <summary>
        /// Gets the device Bios.
        /// </summary>
        /// <returns>The device BIOS model.</returns>
        public DeviceBIOS GetDeviceBIOS()
        {
            if (_deviceBIOS == null)
            {
                _deviceBIOS = TryGetDevice<DeviceBIOS>("Win32_BIOS", device => new DeviceBIOS { SMBIOSBIOSVersion = device.TryGetValue(nameof(DeviceBIOS.SMBIOSBIOSVersion), _logger), Manufacturer = device.TryGetValue(nameof(DeviceBIOS.Manufacturer), _logger), Name = device.TryGetValue(nameof(DeviceBIOS.Name), _logger), SerialNumber = device.TryGetValue(nameof(DeviceBIOS.SerialNumber), _logger), Version = device.TryGetValue(nameof(DeviceBIOS.Version), _logger) });
            }
            return _deviceBIOS;
        }

        /// <summary>
        /// Checks the access win32_ process instances.
        /// </summary>
        /// <returns>True if there is access.</returns>
        public bool CheckAccessWin32ProcessInstances()
        {
            try
            {
                const string className = "Win32_Process";
                // GetInstances lists the Win32_Process instances visible to the caller; the result
                // is used only to decide whether any is visible.
                var collection = new ManagementClass(className).GetInstances();
                
                if (collection == null)
                {
                    return false;
                }

                // Count enumerates the collection, so an access failure surfaces here inside the
                // try; zero instances also counts as no access.
                if (collection.Count <= 0)
                {
                    return false;
                }

                return true;
            }
            catch (ManagementException)
            {
                // A WMI error is treated as plain lack of access and returned as false without
                // logging; any other exception is logged first.
                return false;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[DeviceService]: {Message}.\n Class: Win32_Process", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries the get device.
        /// </summary>
        /// <typeparam name="TResult">The type of the t result.</typeparam>
        /// <param name="className">Name of the class.</param>
        /// <param name="func">The func delegate.</param>
        /// <returns>The object.</returns>
        private TResult TryGetDevice<TResult>(string className, Func<DeviceObject, TResult> func)
            where TResult : class, new()
        {
            // Selects every instance of the class, but only the first one is used; on a machine
            // with two disk drives, for example, GetDeviceDiskDrive describes only whichever drive
            // WMI lists first.
            var query = "SELECT * FROM " + className;
            try
            {
                // The searcher and the chosen ManagementObject are both disposed when this block
                // ends, so the model built by func has to hold values read out of the device, not
                // the DeviceObject wrapper itself.
                using (var searcher = new ManagementObjectSearcher(query))
                using (var device = searcher.Get().OfType<ManagementObject>().FirstOrDefault())
                {
                    if (device != null)
                    {
                        var response = func.Invoke(new DeviceObject { ManagementObject = device });

                        // The {@Device} token makes Serilog serialize the model's properties into
                        // the log event instead of calling ToString.
                        _logger.Information("[Debug] Device found: {@Device}.\n  Query used for search: {Query}", response, query);

                        return response;
                    }
                    else
                    {
                        // A missing instance is thrown as an error so it takes the same logging
                        // and empty-model path as a failed query.
                        throw new Exception("Query: " + query);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "[DeviceService]: {Message}.\n  Query used for search: {Query}", exception.Message, query);
                // The new() constraint allows this fallback; callers get a model whose properties
                // are at their defaults instead of null.
                return new TResult();
            }
        }

        /// <summary>
        /// Tries the get device unique identifier.
        /// </summary>
        /// <returns>Device GUID.</returns>
        private Guid GetOrCreateDeviceKey()
        {
            // Once any path below sets _context, every later call returns that GUID without
            // touching the disk.
            if (_context != null)
            {
                return _context.DeviceId;
            }

            // The folder must exist before the file checks and the save; the helper creates it
            // only when it is missing.
            EnsureDataStoragePath();
            if (File.Exists(ContextFile))
            {
                // An existing file is preferred over a new GUID, so the identifier stays the same
                // across runs and processes; read errors propagate to TryGetDeviceGuid.
                _context = ReadContextWithRetry();
                return _context.DeviceId;
            }

            // Reached only when no context file exists yet.
            var context = new DeviceContext { DeviceId = Guid.NewGuid() };
            _context = SaveContext(context);
            if (_context != null)
            {
                return _context.DeviceId;
            }

            // Save failed; use the context file if one exists.
            if (File.Exists(ContextFile))
            {
                // If the save failed but a context file now exists, for example one written
                // meanwhile by another process, its GUID wins over the unsaved new one.
                _context = ReadContextWithRetry();
                return _context.DeviceId;
            }

            // When the GUID was neither saved nor read back, Guid.Empty is returned and _context
            // stays null, so the next call starts over and generates a different GUID.
            return Guid.Empty;
        }

        /// <summary>
        /// Retries only on IOException, such as a sharing violation while another handle holds the
        /// file. Up to five attempts are made, with waits of 50, 100, 200 and 400 ms between them,
        /// so about 750 ms of waiting at most.
        /// </summary>
        private DeviceContext ReadContextWithRetry()
        {
            var delay = ContextReadRetryDelay;
            for (var attempt = 1; attempt <= ContextReadMaxAttempts; attempt++)
            {
                try
                {
                    return ReadContext();
                }
                catch (IOException exception) when (attempt < ContextReadMaxAttempts)
                {
                    // The filter lets the fifth IOException pass uncaught, so the caller sees that
                    // original exception; an InvalidDataException isn't an IOException and is
                    // never retried.
                    _logger.Warning("[DeviceService] context temporarily unavailable ({Reason}), retry {Attempt}/{MaxAttempts} in {DelayMs} ms",
                        exception.Message, attempt, ContextReadMaxAttempts, (int)delay.TotalMilliseconds);
                    Thread.Sleep(delay);
                    delay += delay;
                }
            }

            throw new IOException($"Failed to read context after {ContextReadMaxAttempts} attempts.");
        }

        private DeviceContext ReadContext()
        {
            // FileShare.ReadWrite lets this open succeed while other handles have the file open
            // for reading or writing, which avoids sharing violations that would otherwise need a
            // retry.
            using (var stream = File.Open(ContextFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, false))
            {
                // ReadBytes returns fewer bytes at end of file instead of throwing, so the length
                // check catches an empty or truncated file; bytes after the first 16 are ignored.
                var guidBytes = reader.ReadBytes(DeviceGuidByteCount);
                if (guidBytes.Length != DeviceGuidByteCount)
                {
                    throw new InvalidDataException($"Device context file must contain {DeviceGuidByteCount} bytes, got {guidBytes.Length}.");
                }
                // The Guid(byte[]) constructor takes the same byte layout that Guid.ToByteArray
                // writes in SaveContext, so a saved GUID reads back unchanged.
                return new DeviceContext { DeviceId = new Guid(guidBytes) };
            }
        }

        /// <summary>
        /// Saves the context data based on <paramref name="context"/>.
        /// </summary>
        /// <param name="context">The context data.</param>
        /// <returns>The saved context data.</returns>
        private DeviceContext SaveContext(DeviceContext context)
        {
            EnsureDataStoragePath();
            // The GUID is written to a temp file in the same folder first, so the context file
            // itself never holds a partial write.
            var tempFile = Path.Combine(DataStoragePath, "context.tmp");
            try
            {
                var guidBytes = context.DeviceId.ToByteArray();
                // FileMode.Create truncates any temp file left behind by an earlier failed save.
                using (var stream = File.Open(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, false))
                {
                    writer.Write(guidBytes);
                    // Flush(true) also flushes the operating system's buffers to disk, so the
                    // bytes are stored before the file is renamed into place.
                    stream.Flush(true);
                }

                // File.Move fails when the destination exists, so an existing context file is
                // swapped with File.Replace, here without a backup copy.
                if (File.Exists(ContextFile))
                {
                    File.Replace(tempFile, ContextFile, null);
                    return context;
                }

                File.Move(tempFile, ContextFile);
                return context;
            }
            catch (Exception exception)
            {
                // On any failure the temp file is removed, and null tells GetOrCreateDeviceKey
                // that nothing was saved.
                TryDeleteFile(tempFile);
                _logger.Error(exception, exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Used only on SaveContext's failure path; a delete error is swallowed so it can't hide
        /// the save error being logged.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore cleanup errors; the original save failure is what matters.
            }
        }

        /// <summary>
        /// Called before both reading and writing the context file; the existence check means the
        /// helper runs only when the folder is missing.
        /// </summary>
        private void EnsureDataStoragePath()
        {
            if (!Directory.Exists(DataStoragePath))
            {
                DirectoryHelper.TryCreateDirectoryWithFullAccess(DataStoragePath, _logger);
            }
        }

        /// <summary>
        /// Class Device Context.
        /// </summary>
        private class DeviceContext
        {
            /// <summary>
            /// Gets or sets the device GUID.
            /// </summary>
            /// <value>The device identifier.</value>
            public Guid DeviceId { get; set; }
        }
    }
}
