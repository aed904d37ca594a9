/*
 * Builds the license payment page address and opens it in the default browser. BuildUrl either
 * returns a given payment address as is or adds program codes, the optional identity number and
 * the hardware id to the normalized server base. Open launches only absolute http or https
 * addresses.
 */
using System;
using System.Diagnostics;

namespace EldaRen.Infrastructure;

/// <summary>
/// Lisans satış/ödeme ekranı: sunucudaki license-payment.html sayfasına açılır;
/// cihaz kimliği + kimlik no da parametre olarak geçirilir.
/// </summary>
public static class LicensePurchase
{
    public const string ServerUrlKey = "license.server_url";

    /// <summary>
    /// Trims whitespace and trailing slashes so that appending a path that starts with '/' gives no
    /// double slash; a blank setting falls back to the built-in address.
    /// </summary>
    public static string ServerBase(string? configured)
        => !string.IsNullOrWhiteSpace(configured) ? configured.Trim().TrimEnd('/') : "http://203.0.113.10:8020";

    public static string BuildUrl(string serverBaseUrl, string? identityNo, string? serverPaymentUrl = null, string? targetModule = null)
    {
        // An explicit payment address wins outright, so no identity or hardware parameters are
        // added to it.
        if (!string.IsNullOrWhiteSpace(serverPaymentUrl)) return serverPaymentUrl.Trim();
        var url = ServerBase(serverBaseUrl) + "/license-payment.html?single=1&source=eldaren";
        url += "&program_code=" + Uri.EscapeDataString("eldaren");
        url += "&target_program_code=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(targetModule) ? "eldaren_okc" : targetModule.Trim());
        if (!string.IsNullOrWhiteSpace(identityNo)) url += "&identity=" + Uri.EscapeDataString(identityNo.Trim());
        var hw = HardwareId.Get();
        url += "&machine_id=" + Uri.EscapeDataString(hw);
        url += "&device_fingerprint=" + Uri.EscapeDataString(hw);
        return url;
    }

    /// <summary>Varsayılan tarayıcıda ödeme sayfasını açar.</summary>
    public static void Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
