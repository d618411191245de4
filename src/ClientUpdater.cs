/*
 * Check fetches client-release.json from the relay, rejects malformed data, and returns the
 * release only when it is newer than the running assembly. Download takes that release and streams
 * the executable over HTTPS into a uniquely named .part file, enforcing the declared size and
 * SHA-256 while reporting percent progress. The verified file is then renamed to .exe, and the
 * partial file is deleted on any failure. Launch starts the downloaded file with this process id.
 * The new process calls WaitForPrevious to wait up to 30 seconds for the old one to exit.
 */
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace PrivaFen;

/// <summary>
/// Size is the expected byte count, and Sha256 is the file digest as 64 hex characters.
/// </summary>
internal sealed record ClientRelease(string Version, string Sha256, long Size);

/// <summary>Checks for, downloads, verifies and launches client updates.</summary>
internal static class ClientUpdater {
    public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version!;
    /// <summary>
    /// Three components, such as 1.4.2 for assembly version 1.4.2.0.
    /// </summary>
    public static string VersionLabel => CurrentVersion.ToString(3);
    public static async Task<ClientRelease?> Check(string relay) {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        ClientRelease? release = await http.GetFromJsonAsync<ClientRelease>(relay + "/client-release.json");
        if (release is null || !Version.TryParse(release.Version, out _) || release.Sha256.Length != 64 ||
            !release.Sha256.All(Uri.IsHexDigit) || release.Size <= 0) throw new IOException("Invalid release information.");
        return ClientUpdatePolicy.IsNewer(release.Version, CurrentVersion) ? release : null;
    }

    public static async Task<string> Download(string relay, ClientRelease release, IProgress<int> progress, string? updateDirectory = null) {
        if (!Uri.TryCreate(relay, UriKind.Absolute, out Uri? relayUri) || relayUri.Scheme != "https")
            throw new IOException("Updates require HTTPS.");
        string root = updateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaTra", "Updates");
        Directory.CreateDirectory(root);
        // A fresh GUID per call keeps concurrent downloads apart, and CreateNew below fails rather
        // than overwriting.
        string target = Path.Combine(root, "PrivaFen-" + Guid.NewGuid().ToString("N") + ".exe"), partial = target + ".part";
        try {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // ResponseHeadersRead streams the body instead of buffering the whole file in memory.
            using var response = await http.GetAsync(relay + "/downloads/PrivaFen.exe", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            using (Stream input = await response.Content.ReadAsStreamAsync(timeout.Token))
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[65536];
                long total = 0;
                int previous = -1;
                while (true) {
                    int read = await input.ReadAsync(buffer, timeout.Token);
                    if (read == 0) break;
                    total += read;
                    // Stops as soon as the stream outgrows the declared size, instead of reading
                    // it all.
                    if (total > release.Size) throw new IOException("Release changed. Check for updates again.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    // For 3,000,000 of 12,000,000 bytes this gives 25. A percent is reported only
                    // when it changes.
                    int pct = (int)(100 * total / release.Size);
                    if (pct != previous) { progress.Report(pct); previous = pct; }
                }
                // A short stream fails here too, and the hex digest is compared ignoring case.
                if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Update verification failed. Check for updates again.");
            }
            // The rename happens only after the output stream is closed and the file is verified.
            File.Move(partial, target);
            return target;
        } catch {
            // The .exe name is never created on failure; only the .part file needs removing.
            try { File.Delete(partial); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The arguments become, for example, "--apply-update --wait-for 4321 --background".
    /// </summary>
    public static void Launch(string path, bool background = false) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path,
        "--apply-update --wait-for " + Environment.ProcessId + (background ? " --background" : ""))
    { UseShellExecute = false });

    public static void WaitForPrevious(string[] args) {
        int index = Array.IndexOf(args, "--wait-for");
        if ((!args.Contains("--apply-update") && !args.Contains("--elevation-user")) || index < 0 || index + 1 >= args.Length ||
            !int.TryParse(args[index + 1], out int pid) || pid == Environment.ProcessId) return;
        // ArgumentException means that process has already exited. After 30 seconds startup
        // continues even if it is still running.
        try { using var old = System.Diagnostics.Process.GetProcessById(pid); old.WaitForExit(30000); }
        catch (ArgumentException) { }
    }
}
