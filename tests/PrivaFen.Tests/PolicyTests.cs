namespace PrivaFen.Tests;

public class PolicyTests {
    [Fact]
    public void VersionsCompareWithUnsetPartsAsZero() {
        Assert.True(ClientUpdatePolicy.IsNewer("1.0.1", new Version(1, 0, 0)));
        Assert.False(ClientUpdatePolicy.IsNewer("1.2", new Version(1, 2, 0, 0)));
        Assert.False(ClientUpdatePolicy.IsNewer("newest", new Version(1, 0)));
        Assert.True(ClientUpdatePolicy.NeedsInstalledCopy(null, new Version(1, 0, 0)));
        Assert.True(ClientUpdatePolicy.NeedsInstalledCopy("1.0.0.0", new Version(1, 1, 0)));
        Assert.False(ClientUpdatePolicy.NeedsInstalledCopy("1.1", new Version(1, 1, 0, 0)));
    }

    [Fact]
    public void AutoApplyNeedsEveryConditionAndThePassedRetryTime() {
        DateTime now = new(2026, 1, 1);
        Assert.True(ClientUpdatePolicy.CanAutoApply(true, true, true, false, false, false, now, now));
        bool[] ok = [true, true, true, false, false, false];
        for (int i = 0; i < ok.Length; i++) {
            bool[] f = (bool[])ok.Clone(); f[i] = !f[i];
            Assert.False(ClientUpdatePolicy.CanAutoApply(f[0], f[1], f[2], f[3], f[4], f[5], now, now));
        }
        Assert.False(ClientUpdatePolicy.CanAutoApply(true, true, true, false, false, false, now, now.AddSeconds(1)));
    }
}
