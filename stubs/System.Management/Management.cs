// Stand-in for the Windows WMI service (System.Management), which these machines lack; on Windows
// the real System.Management package is referenced instead. It holds only what ThisPC calls, and
// answers from this machine: the processor from /proc/cpuinfo, the system volume from
// /etc/machine-id.
namespace System.Management;

public class ManagementObject
{
    private readonly Dictionary<string, object?> properties = new(StringComparer.OrdinalIgnoreCase);
    private readonly string path;

    public ManagementObject(string path) => this.path = path;

    internal ManagementObject(Dictionary<string, object?> values) : this(string.Empty) => properties = values;

    public object? this[string propertyName] => properties.GetValueOrDefault(propertyName);

    public PropertyDataCollection Properties => new(properties);

    /// <summary>Binds a win32_logicaldisk path; only the system drive c: has a volume here.</summary>
    public void Get()
    {
        if (path.Equals("win32_logicaldisk.deviceid=\"c:\"", StringComparison.OrdinalIgnoreCase) && File.Exists("/etc/machine-id"))
            properties["VolumeSerialNumber"] = File.ReadAllText("/etc/machine-id").Trim()[..8].ToUpperInvariant();
    }
}

public class ManagementClass(string path)
{
    /// <summary>Win32_Processor: one instance a physical processor listed in /proc/cpuinfo.</summary>
    public IEnumerable<ManagementObject> GetInstances()
    {
        if (!path.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase) || !File.Exists("/proc/cpuinfo")) yield break;
        var seen = new HashSet<string>();
        foreach (var block in File.ReadAllText("/proc/cpuinfo").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = block.Split('\n').Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].Trim()).ToDictionary(group => group.Key, group => group.First()[1].Trim());
            string Number(string name) => int.TryParse(fields.GetValueOrDefault(name), out var value) ? value.ToString("X2") : "00";
            var id = fields.GetValueOrDefault("vendor_id", "") + Number("cpu family") + Number("model") + Number("stepping");
            if (seen.Add(fields.GetValueOrDefault("physical id", "0")))
                yield return new ManagementObject(new Dictionary<string, object?> { ["ProcessorId"] = id });
        }
    }
}

public class PropertyDataCollection(Dictionary<string, object?> values)
{
    public PropertyData this[string propertyName] => new(values.GetValueOrDefault(propertyName));
}

public class PropertyData(object? value)
{
    public object? Value => value;
}
