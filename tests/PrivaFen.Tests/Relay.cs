using System.Collections.Concurrent;
using System.Diagnostics;

namespace PrivaFen.Tests;

/// <summary>Runs the relay stand-in offering the 1.1.0 build that test.sh makes, as the technician's console.</summary>
public sealed class Relay : IDisposable {
    public const string Address = "https://localhost:8443";
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    public static readonly string Offered = Path.Combine(Root, "src/bin/Release/net48/PrivaFen.exe");
    readonly Process process;
    readonly BlockingCollection<string> lines = [], events = [];

    public Relay() {
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Root}/stubs/Relay/bin/Debug/net10.0/Relay.dll\" \"{Offered}\"") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) events.Add(e.Data); };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        Expect("relay on");
    }

    /// <summary>Waits for the relay's own line that starts with text, such as "client connected".</summary>
    public void Expect(string text) {
        while (events.TryTake(out string? e, 30_000)) if (e.StartsWith(text)) return;
        throw new TimeoutException(text);
    }
    public void Forget() { while (events.TryTake(out _)) { } }
    public void Type(string line) { process.StandardInput.WriteLine(line.Replace('\'', '"')); process.StandardInput.Flush(); }
    public JsonElement Next() => lines.TryTake(out string? l, 30_000) ? JsonDocument.Parse(l).RootElement : throw new TimeoutException();
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } }
}
