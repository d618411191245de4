/*
 * Compares version strings with the running version and decides whether every condition for
 * applying an automatic update holds.
 */
namespace PrivaFen;

/// <summary>Decides whether an automatic client update may replace this process.</summary>
internal static class ClientUpdatePolicy {
    public static bool IsNewer(string candidate, Version current) =>
        Version.TryParse(candidate, out Version? version) && Normalize(version) > Normalize(current);

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// An absent or unparsable installed version counts as needing a copy.
    /// </summary>
    public static bool NeedsInstalledCopy(string? installed, Version running) =>
        !Version.TryParse(installed, out Version? version) || Normalize(version) < Normalize(running);

    public static bool CanAutoApply(bool installed, bool elevated, bool available, bool busy, bool updating, bool exiting,
        DateTime now, DateTime retryAt) =>
        installed && elevated && available && !busy && !updating && !exiting && now >= retryAt;
}
