using System.Diagnostics;

namespace PrivaFen.Tests;

/// <summary>Runs the built PrivaFen.exe as a user does, against the relay stand-in, with LocalAppData in a fresh folder.</summary>
public class RelayTests(Relay relay) : IClassFixture<Relay> {
    readonly string home = Path.Combine(Path.GetTempPath(), "privafen-" + Guid.NewGuid().ToString("N"));

    Process Start(string exe) {
        string work = Path.Combine(home, "work");
        Directory.CreateDirectory(Path.Combine(work, "C:", "box"));
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = work };
        start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        relay.Forget();
        return Process.Start(start)!;
    }
    static string Type(JsonElement m) => m.GetProperty("type").GetString()!;

    [Fact]
    public void ClientCarriesFileTransfersAndSensorReportsThroughTheRelay() {
        using var client = Start(Path.Combine(Relay.Root, "src/bin/Debug/net48/PrivaFen.exe"));
        try {
            relay.Expect("client connected");
            File.WriteAllText(Path.Combine(home, "work/C:/box/a.txt"), "hello");
            relay.Type("{'type':'fsList','requestId':'r','path':'C:\\\\box','offset':0}");
            JsonElement listing = relay.Next();
            Assert.Equal("fsListing", Type(listing));
            Assert.Equal("a.txt", listing.GetProperty("entries")[0].GetProperty("name").GetString());
            relay.Type("{'type':'fsUpload','transferId':'u','path':'C:\\\\box\\\\up.txt','size':6}");
            Assert.Equal("fsReady", Type(relay.Next()));
            relay.Type("{'type':'fsChunk','transferId':'u','offset':0,'data':'YWJj'}");
            relay.Type("{'type':'fsChunk','transferId':'u','offset':3,'data':'ZGVm'}");
            relay.Type("{'type':'fsFinish','transferId':'u'}");
            Assert.Equal(["fsAck", "fsAck", "fsDone"], new[] { relay.Next(), relay.Next(), relay.Next() }.Select(Type));
            Assert.Equal("abcdef", File.ReadAllText(Path.Combine(home, "work/C:/box/up.txt")));
            relay.Type("{'type':'fsDownload','transferId':'d','path':'C:\\\\box\\\\a.txt'}");
            Assert.Equal(5, relay.Next().GetProperty("size").GetInt64());
            relay.Type("{'type':'fsPull','transferId':'d'}");
            Assert.Equal("aGVsbG8=", relay.Next().GetProperty("data").GetString());
            relay.Type("{'type':'readSensors'}");
            JsonElement sensors = relay.Next();
            Assert.Equal("sensors", Type(sensors));
            var rows = JsonDocument.Parse(sensors.GetProperty("report").GetString()!).RootElement.GetProperty("rows").EnumerateArray();
            Assert.Contains(rows, r => r.GetProperty("sensor").GetString() == "CPU Total" && r.GetProperty("type").GetString() == "Load");
            Assert.Contains(rows, r => r.GetProperty("sensor").GetString() == "Memory Available" && r.GetProperty("value").GetSingle() > 0);
        } finally { client.Kill(); }
    }

    sealed class Percent : IProgress<int> { public int Last = -1; public void Report(int value) => Last = value; }

    [Fact]
    public async Task UpdaterFindsDownloadsAndVerifiesTheOfferedRelease() {
        ClientRelease release = (await ClientUpdater.Check(Relay.Address))!;
        Assert.Equal("1.1.0", release.Version);
        var progress = new Percent();
        string path = await ClientUpdater.Download(Relay.Address, release, progress, home);
        Assert.Equal(100, progress.Last);
        Assert.Equal(File.ReadAllBytes(Relay.Offered), File.ReadAllBytes(path));
        var forged = release with { Sha256 = new string('0', 64) };
        Assert.StartsWith("Update verification failed", (await Assert.ThrowsAsync<IOException>(() => ClientUpdater.Download(Relay.Address, forged, progress, home))).Message);
        Assert.Equal([path], Directory.GetFiles(home));
        Assert.Equal("Updates require HTTPS.", (await Assert.ThrowsAsync<IOException>(() => ClientUpdater.Download("http://localhost:8443", release, progress, home))).Message);
    }

    [Fact]
    public void InstalledCopyAppliesTheNewerReleaseByItself() {
        string installed = Path.Combine(home, "FentaTra", "PrivaFen.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        File.Copy(Path.Combine(Relay.Root, "src/bin/Debug/net48/PrivaFen.exe"), installed);
        using var client = Start(installed);
        try {
            // The old copy downloads the release, starts it and exits; the new one refreshes the installed copy.
            Assert.True(client.WaitForExit(60_000));
            for (int i = 0; i < 300 && FileVersionInfo.GetVersionInfo(installed).FileVersion != "1.1.0.0"; i++) Thread.Sleep(100);
            Assert.Equal("1.1.0.0", FileVersionInfo.GetVersionInfo(installed).FileVersion);
        } finally { Process.Start("pkill", "-f " + home)!.WaitForExit(); }
    }
}
