namespace EldaRen.Core;

/// <summary>
/// Lisans kontrolünün sonuç türü. Verified, sunucunun "geçerli" cevabının (Valid) ikinci adıdır;
/// KeyInvalid ve Inactive, "geçersiz" cevabının (Invalid).
/// </summary>
public enum LicenseCheckKind
{
    Valid,
    Verified = Valid,
    Invalid,
    KeyInvalid = Invalid,
    Inactive = Invalid,
    NetworkError,
    NotLicensed,
    Unknown
}
