namespace EldaRen.Core;

/// <summary>Sunucudaki modül kodları.</summary>
public static class LicenseProgramModules
{
    public const string Okc = "eldaren_okc";
}
