/*
 * Decides whether the program may run from a fresh server check and a locally stored license
 * snapshot, and reads and writes that snapshot. A server-verified result is accepted, and an
 * invalid key is refused. Any other result falls back to the cached entry, which must carry the
 * "eldaren" program code that ToCache writes, must not be expired, and must have been verified
 * within seven days. The cache is stored as JSON through a source-generated context, and read or
 * write errors are logged and swallowed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EldaRen.Core;

namespace EldaRen.Infrastructure;

/// <summary>
/// VPS'ten gelen taze cevabı, 7 günlük doğrulanmış önbellekle birleştirip nihai kararı verir.
/// </summary>
public static class LicensePolicy
{
    /// <summary>
    /// On a refusal EffectiveLicense is the unchanged fresh result. On offline success it is the
    /// fresh result rebuilt from cached fields.
    /// </summary>
    public sealed record Decision(bool Allowed, string Reason, LicenseInfo EffectiveLicense);

    public static Decision Evaluate(LicenseInfo fresh, LicenseCacheEntry? cached)
    {
        if (fresh.Kind == LicenseCheckKind.Verified)
            return new Decision(true, "Lisans sunucu tarafından doğrulandı.", fresh);

        if (fresh.Kind == LicenseCheckKind.KeyInvalid)
            return new Decision(false, string.IsNullOrWhiteSpace(fresh.Message) ? "Lisans geçersiz." : fresh.Message, fresh);

        // network_error -> önbelleğe düş
        if (cached is null)
            return new Decision(false,
                "Lisans sunucusuna ulaşılamadı ve kayıtlı lisans bulunamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.", fresh);

        // A cache entry from another program is rejected, compared case-insensitively.
        if (!string.Equals(cached.ProgramCode, "eldaren", StringComparison.OrdinalIgnoreCase))
            return new Decision(false, "Kayıtlı lisans bu ürüne ait değil.", fresh);

        // An entry without ExpiresAt passes this check. The expiry is converted to UTC so it
        // compares correctly with UtcNow.
        if (cached.ExpiresAt.HasValue && cached.ExpiresAt.Value.ToUniversalTime() < DateTime.UtcNow)
            return new Decision(false, "Lisans süresi dolmuş. Yenilemek için internet bağlantısı gerekli.", fresh);

        var inactiveFor = DateTime.UtcNow - cached.LastVerifiedAtUtc;
        // Example: last verified 8 days ago gives TotalDays 8, which is over 7, so the license is
        // refused. Exactly 7.0 days still passes.
        if (inactiveFor.TotalDays > 7)
            return new Decision(false,
                $"Son doğrulamanın üzerinden {7} günden fazla geçti. Devam etmek için internet bağlantısı gerekli.", fresh);

        // The with-expression copies fresh and overrides the license fields with cached values.
        // Fields not listed here, such as DeviceId and Message, keep the fresh values. Kind is
        // forced to Verified so callers treat the license as valid.
        var effective = fresh with
        {
            Kind = LicenseCheckKind.Verified,
            Status = cached.Status,
            LicenseType = cached.LicenseType,
            StartsAt = cached.StartsAt,
            ExpiresAt = cached.ExpiresAt,
            CustomerName = cached.CustomerName,
            LicenseKey = cached.LicenseKey,
            OkcModule = new ModuleGrant { IsActive = cached.OkcActive, ExpiresAt = cached.OkcExpiresAt, Message = "Önbellekten alındı." },
            EkoresModule = new ModuleGrant { IsActive = cached.EkoresActive, ExpiresAt = cached.EkoresExpiresAt, Message = "Önbellekten alındı." },
            EkogarsonModule = new ModuleGrant { IsActive = cached.GarsonActive, ExpiresAt = cached.GarsonExpiresAt, Message = "Önbellekten alındı." },
        };

        return new Decision(true,
            $"Çevrimdışı mod: lisans önbellekten doğrulandı (son kontrol: {cached.LastVerifiedAtUtc:dd.MM.yyyy HH:mm}).",
            effective);
    }

    /// <summary>
    /// LastVerifiedAtUtc is taken at call time. Evaluate's seven-day window is measured from this
    /// moment.
    /// </summary>
    public static LicenseCacheEntry ToCache(LicenseInfo info) => new()
    {
        ProgramCode = "eldaren",
        ModuleCode = "eldaren_okc",
        Status = info.Status,
        LicenseType = info.LicenseType,
        StartsAt = info.StartsAt,
        ExpiresAt = info.ExpiresAt,
        CustomerName = info.CustomerName,
        LicenseKey = info.LicenseKey,
        DeviceId = info.DeviceId,
        LastVerifiedAtUtc = DateTime.UtcNow,
        OkcActive = info.OkcModule.IsActive,
        OkcExpiresAt = info.OkcModule.ExpiresAt,
        EkoresActive = info.EkoresModule.IsActive,
        EkoresExpiresAt = info.EkoresModule.ExpiresAt,
        GarsonActive = info.EkogarsonModule.IsActive,
        GarsonExpiresAt = info.EkogarsonModule.ExpiresAt,
    };

    /// <summary>
    /// A missing file or any read or parse failure returns null, which Evaluate treats as having no
    /// cached license.
    /// </summary>
    public static LicenseCacheEntry? LoadCache()
    {
        try
        {
            var path = AppPaths.LicenseCacheFile;
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize(json, CacheJsonContext.Default.LicenseCacheEntry);
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "cache-read-error", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Errors are only logged, so the caller is not told when the cache was not written.
    /// </summary>
    public static void SaveCache(LicenseCacheEntry entry)
    {
        try
        {
            AppPaths.EnsureDirectories();
            var json = JsonSerializer.Serialize(entry, CacheJsonContext.Default.LicenseCacheEntry);
            File.WriteAllText(AppPaths.LicenseCacheFile, json);
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "cache-write-error", ex.Message);
        }
    }
}
