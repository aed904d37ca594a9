namespace EldaRen.Core;

/// <summary>
/// EldaRen — Kassa &amp; OKC: ürün kimliği, programCode/moduleCode, sunucu sabitleri.
/// Sunucu URL'leri ve OfflineGraceDays değerleri KOD-SABİT'tir.
/// </summary>
public static class ProductIdentity
{
    /// <summary>
    /// These values are const, so assemblies that reference them copy them in at compile time and
    /// must be rebuilt to see a change.
    /// </summary>
    public const string ProductName = "QuaveVel Eko";

    /// <summary>Sunucudaki programCode.</summary>
    public const string ProgramCode = "eldaren";

    /// <summary>Sunucudaki moduleCode.</summary>
    public const string ModuleCode = "eldaren_okc";

    public const string ModuleCodeEkores = "ekores";

    public const string ModuleCodeEkogarson = "ekogarson";

    public const string AppVersion = "eldaren-1.0";

    public const string BuildStamp = "1.0.127";

    /// <summary>
    /// Length of the trial period, in whole days.
    /// </summary>
    public const int TrialDays = 15;

    /// <summary>Lisans sorgularının adreslendiği sunucu ana URL'i.</summary>
    public const string LicenseServerBaseUrl = "http://203.0.113.10:8020";

    /// <summary>İnternet yokken çevrimdışı geçerlilik süresi (gün).</summary>
    public const int OfflineGraceDays = 7;

    /// <summary>
    /// verify-by-identity için POST URL'leri.
    /// </summary>
    public static readonly string[] VerifyByIdentityUrls =
    [
        $"{LicenseServerBaseUrl}/api/verify-by-identity",
        $"{LicenseServerBaseUrl}/api/v1/license/verify-by-identity"
    ];
}
