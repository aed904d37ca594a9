/*
 * Works out the 15-day offline trial from the stored start and last-seen dates, without writing
 * anything itself. Evaluate returns the state, a flag asking the caller to store a new start date,
 * and today's yyyy-MM-dd stamp. A cached license turns the trial off, and a clock earlier than the
 * last-seen day ends the trial.
 */
namespace EldaRen.Infrastructure;

/// <summary>Ücretsiz 15 günlük deneme — çevrimdışı çalışır, geri sarma (tarih manipülasyonu) tespit edilir.</summary>
public sealed record TrialState(bool IsActive, int RemainingDays, DateTime StartedAt);

public static class TrialPolicy
{
    public const string StartedKey = "trial.started_at";
    public const string LastSeenKey = "trial.last_seen";
    public const string WarnKey = "trial.warning_last_shown";
    public const int WarnWithinDays = 3;

    public sealed record Evaluation(TrialState State, bool ShouldStampStart, string TodayStamp);

    public static Evaluation Evaluate(string? startedAt, string? lastSeen, bool hasLicenseCache, DateTime today)
    {
        var now = today.Date;
        var stamp = now.ToString("yyyy-MM-dd");
        if (hasLicenseCache) return new Evaluation(new TrialState(false, 0, now), false, stamp);

        if (string.IsNullOrWhiteSpace(startedAt) || !DateTime.TryParse(startedAt, out var started))
            return new Evaluation(new TrialState(true, 15, now), true, stamp); // ilk açılış

        started = started.Date;
        // A missing or unreadable last-seen value skips the rollback check.
        if (DateTime.TryParse(lastSeen, out var seen) && now < seen.Date)
            return new Evaluation(new TrialState(false, 0, started), false, stamp); // tarih geri sarılmış

        // A start date in the future gives the full 15 days rather than more.
        if (now < started) return new Evaluation(new TrialState(true, 15, started), false, stamp);
        // Started 10 days ago gives 15 - 10 = 5 days left; on day 15 the result is 0, so the trial
        // is inactive.
        var remaining = 15 - (now - started).Days;
        return remaining <= 0
            ? new Evaluation(new TrialState(false, 0, started), false, stamp)
            : new Evaluation(new TrialState(true, remaining, started), false, stamp);
    }

    public static bool ShouldWarn(TrialState trial, string? lastShownDate, DateTime today)
        => trial.IsActive && trial.RemainingDays <= WarnWithinDays && lastShownDate != today.Date.ToString("yyyy-MM-dd");

    public static string BadgeText(TrialState trial) => $"Deneme: {trial.RemainingDays} gün kaldı";
}
