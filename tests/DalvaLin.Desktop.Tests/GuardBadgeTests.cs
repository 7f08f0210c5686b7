/*
 * One table drives ProtectionStatus and MemoryProtectionStatus with the same inputs, so their
 * labels and tamper flags must stay in step, differing only in the prefix.
 */
using DalvaLin.Desktop.Ui;

namespace DalvaLin.Desktop.Tests;

public class GuardBadgeTests
{
    /// <summary>Both guards pick their badge in the same priority order; a disabled guard is never tamper.</summary>
    [Theory]
    [InlineData(false, true, "tamper", 0, 0, 3, "status unknown", false)]
    [InlineData(true, false, "tamper", 0, 0, 3, "off", false)]
    [InlineData(true, true, "disabled", 0, 0, 0, "off", false)]
    [InlineData(true, true, "protected", 5, 0, 1, "tamper detected", true)]
    [InlineData(true, true, "tamper", 5, 0, 0, "tamper detected", true)]
    [InlineData(true, true, "attention", 5, 2, 0, "2 change(s) to review", false)]
    [InlineData(true, true, "attention", 5, 0, 0, "changes to review", false)]
    [InlineData(true, true, "stale", 5, 2, 0, "re-checking...", false)]
    [InlineData(true, true, "protected", 5, 0, 0, "protected (5 watched)", false)]
    [InlineData(true, true, "weird", 5, 0, 0, "status unknown", false)]
    [InlineData(true, true, "", 5, 0, 0, "status unknown", false)]
    public void BadgeFollowsPriorityOrder(bool present, bool enabled, string status, int files, int drift, int critical, string badge, bool tamper)
    {
        // The rows trace this order: not present gives unknown, and not enabled or disabled gives
        // off. Any critical count or tamper gives tamper. Attention shows a non-zero drift count,
        // stale gives re-checking and protected shows the file count; anything else is unknown.
        var config = new ProtectionStatus(present, enabled, status, files, drift, critical);
        var memory = new MemoryProtectionStatus(present, enabled, status, files, drift, critical);
        Assert.Equal("Config Guard: " + badge, config.BadgeLabel());
        Assert.Equal("Memory Guard: " + badge, memory.BadgeLabel());
        Assert.Equal(tamper, config.IsTamper);
        Assert.Equal(tamper, memory.IsTamper);
    }
}
