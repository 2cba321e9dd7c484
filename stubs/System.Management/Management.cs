// Stand-in for Windows' WMI (System.Management), used where the build is not on Windows.
// Only what DeviceService and DeviceObject call; it answers from the JSON file named by the
// environment variable WMI_DATA: {"Win32_Processor": [{"Name": "...", ...}], ...}.
using System.Collections;
using Newtonsoft.Json.Linq;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

public class ManagementObject : IDisposable
{
    private readonly JObject _properties;

    internal ManagementObject(JObject properties)
    {
        _properties = properties;
    }

    public object? this[string propertyName] =>
        _properties.TryGetValue(propertyName, out var value) ? (value as JValue)?.Value : throw new ManagementException("Not found");

    public void Dispose()
    {
    }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> _objects;

    internal ManagementObjectCollection(string className)
    {
        var path = Environment.GetEnvironmentVariable("WMI_DATA");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            throw new ManagementException("Invalid namespace");
        }

        var instances = JObject.Parse(File.ReadAllText(path))[className] as JArray ?? new JArray();
        _objects = instances.OfType<JObject>().Select(instance => new ManagementObject(instance)).ToList();
    }

    public int Count => _objects.Count;

    public IEnumerator GetEnumerator() => _objects.GetEnumerator();

    public void Dispose()
    {
    }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _className;

    public ManagementObjectSearcher(string queryString)
    {
        // Only the query's last space-separated word is kept as the class name, so a WHERE clause
        // or a property list is not applied, unlike WMI, which runs the whole WQL query.
        _className = queryString.Split(' ').Last();
    }

    public ManagementObjectCollection Get() => new(_className);

    public void Dispose()
    {
    }
}

public class ManagementClass
{
    private readonly string _className;

    public ManagementClass(string path)
    {
        _className = path;
    }

    public ManagementObjectCollection GetInstances() => new(_className);
}
