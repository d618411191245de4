// Stand-in for LibreHardwareMonitorLib, which the registry does not serve: only the members that
// PrivaFen's sensor report calls, reading this Linux machine's /proc and /sys for real.
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware;

public enum SensorType { Load, Data, Temperature }

public sealed class Sensor(string name, SensorType type) {
    public string Name { get; } = name;
    public SensorType SensorType { get; } = type;
    public float? Value { get; internal set; }
}

public sealed class Hardware(string name, Action<Hardware> update) {
    public string Name { get; } = name;
    public List<Sensor> Sensors { get; } = [];
    public void Update() => update(this);
    internal void Set(string sensor, SensorType type, float? value) {
        var s = Sensors.Find(x => x.Name == sensor);
        if (s is null) Sensors.Add(s = new(sensor, type));
        s.Value = value;
    }
}

public sealed class Computer {
    public bool IsCpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public List<Hardware> Hardware { get; } = [];

    public void Open() {
        if (IsCpuEnabled) Hardware.Add(new(CpuName(), UpdateCpu));
        if (IsMemoryEnabled) Hardware.Add(new("Generic Memory", UpdateMemory));
    }
    public void Close() => Hardware.Clear();

    static string CpuName() =>
        File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':')[1].Trim() ?? "CPU";

    // Total load is the busy share of the jiffies that pass between two reads of /proc/stat.
    static void UpdateCpu(Hardware h) {
        long[] a = CpuTimes(); Thread.Sleep(250); long[] b = CpuTimes();
        long total = b.Sum() - a.Sum(), idle = b[3] + b[4] - a[3] - a[4];
        h.Set("CPU Total", SensorType.Load, total > 0 ? 100f * (total - idle) / total : 0);
        foreach (string dir in Directory.Exists("/sys/class/hwmon") ? Directory.GetDirectories("/sys/class/hwmon") : [])
            foreach (string input in Directory.GetFiles(dir, "temp*_input")) {
                string label = input.Replace("_input", "_label"), name = Read(Path.Combine(dir, "name")) ?? Path.GetFileName(dir);
                if (long.TryParse(Read(input), out long milli))
                    h.Set(name + " " + (Read(label) ?? Path.GetFileName(input)), SensorType.Temperature, milli / 1000f);
            }
    }
    static long[] CpuTimes() => File.ReadLines("/proc/stat").First().Split((char[])[' '], StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
    static string? Read(string path) { try { return File.ReadAllText(path).Trim(); } catch (IOException) { return null; } }

    // /proc/meminfo counts kB; the sensors report GB as the real library does.
    static void UpdateMemory(Hardware h) {
        var kb = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture));
        long available = kb.TryGetValue("MemAvailable", out long a) ? a : kb["MemFree"];
        h.Set("Memory Used", SensorType.Data, (kb["MemTotal"] - available) / 1048576f);
        h.Set("Memory Available", SensorType.Data, available / 1048576f);
    }
}
