/*
 * Checks TrialPolicy's fifteen-day trial. The trial is worked out from stored start and last-seen
 * day stamps, detects a clock moved back, and does not apply when a licence cache exists. It also
 * checks the once-per-day warnings for the trial and for module expiry; three module policies are
 * run through one shared test.
 */
using EldaRen.Core;
using EldaRen.Infrastructure;
using Xunit;

namespace EldaRen.Infrastructure.Tests;

public class TrialAndWarningPolicyTests
{
    /// <summary>
    /// A fixed local day keeps the day stamps and remaining days deterministic.
    /// </summary>
    private static readonly DateTime Today = new(2026, 3, 20);

    [Theory]
    [InlineData(null, null, false, true, 15, true)]                 // ilk açılış
    [InlineData("2026-03-10", "2026-03-19", false, true, 5, false)]  // 10. gün
    [InlineData("2026-03-05", "2026-03-19", false, false, 0, false)] // 15 gün doldu
    [InlineData("2026-03-10", "2026-03-25", false, false, 0, false)] // saat geri alınmış
    [InlineData("2026-03-10", null, true, false, 0, false)]          // lisans önbelleği var
    public void TrialRunsFifteenDaysAndDetectsRollback(string? started, string? lastSeen, bool hasCache, bool active, int remaining, bool stamp)
    {
        // With no start stamp, a trial starts with 15 days and asks to stamp today. A start 10
        // days back leaves 5 days, and a start 15 days back has run out. A last-seen day later
        // than today ends the trial as a rollback.
        var e = TrialPolicy.Evaluate(started, lastSeen, hasCache, Today);

        Assert.Equal(active, e.State.IsActive);
        Assert.Equal(remaining, e.State.RemainingDays);
        Assert.Equal(stamp, e.ShouldStampStart);
        Assert.Equal("2026-03-20", e.TodayStamp);
    }

    [Fact]
    public void TrialWarnsInTheLastThreeDaysOncePerDay()
    {
        var ending = new TrialState(true, 3, Today.AddDays(-12));

        // A warning is given when 3 or fewer days remain and the last warning stamp is not today.
        // Four days remaining gives no warning.
        Assert.True(TrialPolicy.ShouldWarn(ending, "2026-03-19", Today));
        Assert.False(TrialPolicy.ShouldWarn(ending, "2026-03-20", Today));
        Assert.False(TrialPolicy.ShouldWarn(ending with { RemainingDays = 4 }, null, Today));
    }

    /// <summary>
    /// Pairs each module's warning and badge functions with its title, so one test covers all three
    /// modules.
    /// </summary>
    public static TheoryData<Func<ModuleGrant, string?, DateTime, bool>, Func<ModuleGrant, string>, string> Policies => new()
    {
        { OkcWarningPolicy.ShouldWarn, OkcWarningPolicy.BadgeText, "ÖKC" },
        { EkoresWarningPolicy.ShouldWarn, EkoresWarningPolicy.BadgeText, "Restoran" },
        { EkogarsonWarningPolicy.ShouldWarn, EkogarsonWarningPolicy.BadgeText, "Garson" },
    };

    [Theory]
    [MemberData(nameof(Policies))]
    public void ModuleWarnsWithinSevenDaysOncePerDay(Func<ModuleGrant, string?, DateTime, bool> shouldWarn, Func<ModuleGrant, string> badge, string title)
    {
        var today = DateTime.Today;
        // Expiry 5.5 days ahead falls inside the seven-day window, and the badge shows it as 5
        // days.
        var ending = new ModuleGrant { IsActive = true, ExpiresAt = DateTime.UtcNow.AddDays(5.5) };

        Assert.True(shouldWarn(ending, null, today));
        // A warning already stamped today, an expiry 30 days out, no expiry at all, or an inactive
        // grant all give no warning.
        Assert.False(shouldWarn(ending, today.ToString("yyyy-MM-dd"), today));
        Assert.False(shouldWarn(ending with { ExpiresAt = DateTime.UtcNow.AddDays(30) }, null, today));
        Assert.False(shouldWarn(ending with { ExpiresAt = null }, null, today));
        Assert.False(shouldWarn(ending with { IsActive = false }, null, today));

        Assert.Equal($"{title}: 5 gün kaldı", badge(ending));
        Assert.Equal($"{title}: aktif", badge(ending with { ExpiresAt = null }));
        Assert.Equal($"{title}: pasif", badge(ModuleGrant.Inactive()));
    }
}
