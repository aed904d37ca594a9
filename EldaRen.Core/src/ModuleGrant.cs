namespace EldaRen.Core;

/// <summary>
/// /api/license/check cevabındaki `modules` listesinden bir modül grant'inin normalize edilmiş kaydı.
/// UI ve servis kodunun rahat kullanması için nullable alanları 0/false/empty string'e çevrilir.
/// </summary>
public sealed record ModuleGrant
{
    /// <summary>Bu modül grant'i sunucu tarafından aktif ve geçerli mi?</summary>
    public bool IsActive { get; init; }

    /// <summary>Grant'in bitiş tarihi (UTC). null = lifetime.</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Sunucu mesajı.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Kalan gün — null = lifetime grant.</summary>
    public int? RemainingDays => ExpiresAt is null
        ? null
        : (int)Math.Floor((ExpiresAt.Value.ToUniversalTime() - DateTime.UtcNow).TotalDays);

    /// <summary>Grant'in tarihi geçmiş mi?</summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value.ToUniversalTime() < DateTime.UtcNow;

    /// <summary>Grant lifetime mı? (ExpiresAt null = süresiz)</summary>
    public bool IsLifetime => IsActive && ExpiresAt is null;

    /// <summary>
    /// Builds a denied grant with no expiry date. IsExpired and IsLifetime are then both false and
    /// RemainingDays is null, so callers must check IsActive rather than the expiry fields.
    /// </summary>
    public static ModuleGrant Inactive(string message = "")
        => new() { IsActive = false, Message = message };
}
