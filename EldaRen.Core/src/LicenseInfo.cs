/*
 * Holds a license check result reduced for the UI, as an immutable record whose properties are set
 * through init. Without initializers it reads as a failed network check with all three module
 * grants inactive and the current UTC time as the check time. IsLifetime, RemainingDays and
 * IsExpired are recomputed from ExpiresAt against the current UTC clock on every read.
 */
namespace EldaRen.Core;

/// <summary>
/// Litsenziya tekshiruvi natijasining UI uchun soddalashtirilgan ko'rinishi.
/// </summary>
public sealed record LicenseInfo
{
    public string ProductName { get; init; } = "QuaveVel Eko";

    public string ProgramCode { get; init; } = "eldaren";

    public string ModuleCode { get; init; } = LicenseProgramModules.Okc;

    /// <summary>
    /// The default means a record built without setting Kind reports a network error, not a valid
    /// license.
    /// </summary>
    public LicenseCheckKind Kind { get; init; } = LicenseCheckKind.NetworkError;

    public string Status { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string LicenseType { get; init; } = string.Empty;

    public DateTime? StartsAt { get; init; }

    public DateTime? ExpiresAt { get; init; }

    public string CustomerName { get; init; } = string.Empty;

    public string LicenseKey { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;

    public string DeviceName { get; init; } = string.Empty;

    /// <summary>Server ulanadimi (offline/grace differensiatsiyasi uchun).</summary>
    public bool ServerReachable { get; init; }

    /// <summary>Tekshiruv vaqti (UTC).</summary>
    public DateTime CheckedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Server bergan OKC moduli grant'i.</summary>
    public ModuleGrant OkcModule { get; init; } = ModuleGrant.Inactive();

    /// <summary>EkoRes moduli grant'i.</summary>
    public ModuleGrant EkoresModule { get; init; } = ModuleGrant.Inactive();

    /// <summary>EkoGarson moduli grant'i.</summary>
    public ModuleGrant EkogarsonModule { get; init; } = ModuleGrant.Inactive();

    public string PaymentUrl { get; init; } = string.Empty;

    public string RegisterUrl { get; init; } = string.Empty;

    /// <summary>Litsenziya muddatsiz (muddat yo'q) va amal qilsa true.</summary>
    public bool IsLifetime => ExpiresAt is null && Kind == LicenseCheckKind.Valid;

    /// <summary>Qolgan kalendar kunlar (muddat bo'lmasa null).</summary>
    public int? RemainingDays
    {
        get
        {
            if (ExpiresAt is null)
            {
                return null;
            }

            // ToUniversalTime converts the expiry so it can be compared with UtcNow; a value of
            // Unspecified kind is treated as local time.
            var diff = ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow;
            // Flooring then clamping counts whole days and never goes negative: 2.7 days left
            // gives 2, 0.4 gives 0, and an expiry passed by half a day floors to -1 and clamps to
            // 0.
            return (int)Math.Max(0, Math.Floor(diff.TotalDays));
        }
    }

    /// <summary>
    /// The strict comparison means a license expiring later today still has IsExpired false while
    /// RemainingDays is already 0.
    /// </summary>
    public bool IsExpired => ExpiresAt is not null && ExpiresAt.Value.ToUniversalTime() < DateTime.UtcNow;
}
