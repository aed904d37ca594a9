/*
 * Decides whether a cached license entry allows the waiter app, returning the message of the first
 * failing check or null when all pass; Status turns that result into an active or passive pair.
 */
using EldaRen.Core;

namespace EldaRen.GarsonApi;

public static class GarsonLicenseGate
{
    public static string? DenyReason(LicenseCacheEntry? cached, DateTime utcNow)
    {
        if (cached == null)
        {
            return "Kasa lisansı doğrulanamadı. Kasada lisans doğrulaması yapın.";
        }
        if (!string.Equals(cached.ProgramCode, "eldaren", StringComparison.OrdinalIgnoreCase))
        {
            return "Kayıtlı lisans bu ürüne ait değil.";
        }
        if (!cached.GarsonActive)
        {
            return "Android Garson lisansı pasif. Kasadan lisans alın.";
        }
        // A missing expiry never denies; the stored time is converted to UTC before the
        // comparison.
        if (cached.GarsonExpiresAt is { } exp && exp.ToUniversalTime() < utcNow)
        {
            return "Android Garson lisans süresi dolmuş. Lisansı yenileyin.";
        }
        // Nine days since the last verification denies, while exactly seven days still passes.
        if ((utcNow - cached.LastVerifiedAtUtc).TotalDays > 7)
        {
            return "Lisans doğrulaması eski. Kasayı internete bağlayıp doğrulayın.";
        }

        return null;
    }

    public static (string LicenseStatus, string LicenseMessage) Status(LicenseCacheEntry? cached, DateTime utcNow)
    {
        var deny = DenyReason(cached, utcNow);
        return deny == null
            ? ("active", "Android Garson lisansı aktif.")
            : ("passive", deny);
    }
}
