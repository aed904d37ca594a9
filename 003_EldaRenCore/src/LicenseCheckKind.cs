namespace EldaRen.Core;

/// <summary>
/// Lisans kontrolünün sonuç türü.
/// </summary>
public enum LicenseCheckKind
{
    Valid,
    Invalid,
    NetworkError
}
