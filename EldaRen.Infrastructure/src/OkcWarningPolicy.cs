/*
 * Decides when to show the ÖKC expiry warning and what its text and badge say. ShouldWarn limits
 * the warning to once a day by comparing a stored yyyy-MM-dd stamp with today.
 */
using EldaRen.Core;

namespace EldaRen.Infrastructure;

/// <summary>
/// ÖKC süresi bitmeden 7 gün kala uyarı gösterme kuralı.
/// </summary>
public static class OkcWarningPolicy
{
    public const int WarnWithinDays = 7;
    public const string LastShownKey = "okc.warning_last_shown";

    public static bool ShouldWarn(ModuleGrant module, string? lastShownDate, DateTime today)
    {
        if (!module.IsActive) return false;
        if (module.RemainingDays is null) return false;
        if (module.RemainingDays.Value > WarnWithinDays) return false;
        // At 7 days or fewer, zero and negative included: with 3 days left and yesterday's stamp
        // this returns true, and it returns false once today's stamp is stored.
        return lastShownDate != today.ToString("yyyy-MM-dd");
    }

    public static string Message(ModuleGrant module)
        => module.IsExpired || module.RemainingDays is <= 0
            ? "ÖKC lisans süresi dolmuş! Lütfen ÖKC lisansını yenileyin."
            : $"ÖKC lisansının bitmesine {module.RemainingDays} gün kaldı. Lütfen ÖKC lisansını yenileyin.";

    /// <summary>
    /// A grant with no expiry date reads as active, and 0 or fewer days left reads as expired.
    /// </summary>
    public static string BadgeText(ModuleGrant module)
        => !module.IsActive ? "ÖKC: pasif"
         : module.ExpiresAt is null ? "ÖKC: aktif"
         : module.RemainingDays is > 0 and var days ? $"ÖKC: {days} gün kaldı"
                                      : "ÖKC: süresi dolmuş!";
}
