/*
 * Supplies the expiry warning decision, the warning message and the status badge text for two
 * modules. ShouldWarn is passed unchanged to OkcWarningPolicy. Both modules share
 * ModuleWarningText and differ only in the title and lowercase name they pass to it.
 */
using EldaRen.Core;

namespace EldaRen.Infrastructure;

/// <summary>Restoran (EkoRes) modülü süresi bitmeden 7 gün kala uyarı kuralı; ÖKC'ninkiyle aynıdır.</summary>
public static class EkoresWarningPolicy
{
    public static bool ShouldWarn(ModuleGrant module, string? lastShownDate, DateTime today)
        => OkcWarningPolicy.ShouldWarn(module, lastShownDate, today);

    public static string Message(ModuleGrant module) => ModuleWarningText.Message("Restoran", "restoran", module);

    public static string BadgeText(ModuleGrant module) => ModuleWarningText.BadgeText("Restoran", module);
}

/// <summary>Garson (EkoGarson) modülü süresi bitmeden 7 gün kala uyarı kuralı; ÖKC'ninkiyle aynıdır.</summary>
public static class EkogarsonWarningPolicy
{
    public static bool ShouldWarn(ModuleGrant module, string? lastShownDate, DateTime today)
        => OkcWarningPolicy.ShouldWarn(module, lastShownDate, today);

    public static string Message(ModuleGrant module) => ModuleWarningText.Message("Garson", "garson", module);

    public static string BadgeText(ModuleGrant module) => ModuleWarningText.BadgeText("Garson", module);
}

internal static class ModuleWarningText
{
    /// <summary>
    /// IsExpired, or a RemainingDays of zero or less, selects the expired text; otherwise the
    /// remaining day count is shown.
    /// </summary>
    public static string Message(string title, string name, ModuleGrant module)
        => module.IsExpired || module.RemainingDays is <= 0
            ? $"{title} lisans süresi dolmuş! Lütfen {name} lisansını yenileyin."
            : $"{title} lisansının bitmesine {module.RemainingDays} gün kaldı. Lütfen {name} lisansını yenileyin.";

    /// <summary>
    /// Checked in order: inactive, then no expiry date, then positive days left; anything else
    /// reads as expired. Example: an active module with an expiry date and 3 days left gives
    /// "Garson: 3 gün kaldı".
    /// </summary>
    public static string BadgeText(string title, ModuleGrant module)
        => !module.IsActive ? $"{title}: pasif"
         : module.ExpiresAt is null ? $"{title}: aktif"
         : module.RemainingDays is > 0 and var days ? $"{title}: {days} gün kaldı"
                                      : $"{title}: süresi dolmuş!";
}
