using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;

namespace PrivaFen;

internal static class Program {
    public static string Relay => Environment.GetEnvironmentVariable("FENTATRA_RELAY") ?? "https://localhost:8443";
    /// <summary>Beside the Updates folder that ClientUpdater downloads into.</summary>
    public static string InstalledCopy => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaTra", "PrivaFen.exe");
    /// <summary>The entry assembly, not ProcessPath: under Mono that is the runtime.</summary>
    public static string Self => Assembly.GetEntryAssembly()!.Location;
    public static bool IsInstalledCopy => string.Equals(Path.GetFullPath(Self), Path.GetFullPath(InstalledCopy), StringComparison.OrdinalIgnoreCase);

    [STAThread]
    private static int Main(string[] args) {
        // SensorReader's child: the report goes to standard output and no window opens.
        if (args.Contains("--read-sensors")) { Console.Out.Write(ReadSensors()); return 0; }
        ClientUpdater.WaitForPrevious(args);
        RefreshInstalledCopy();
        Application.EnableVisualStyles();
        Application.Run(new MainForm(Relay, args.Contains("--background")));
        return 0;
    }

    private static void RefreshInstalledCopy() {
        string target = InstalledCopy;
        if (IsInstalledCopy || !ClientUpdatePolicy.NeedsInstalledCopy(File.Exists(target) ? FileVersionInfo.GetVersionInfo(target).FileVersion : null, ClientUpdater.CurrentVersion)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A running installed copy holds the file; the next start tries again.
        try { File.Copy(Self, target, true); } catch (IOException) { }
    }

    private static string ReadSensors() {
        var computer = new Computer { IsCpuEnabled = true, IsMemoryEnabled = true };
        computer.Open();
        var rows = new List<object>();
        foreach (var hardware in computer.Hardware) {
            hardware.Update();
            foreach (var sensor in hardware.Sensors)
                if (sensor.Value is float value) rows.Add(new { hardware = hardware.Name, sensor = sensor.Name, type = sensor.SensorType.ToString(), value });
        }
        computer.Close();
        return JsonSerializer.Serialize(new { rows });
    }
}
