/*
 * Runs the startup license check. With no stored identity it answers NotLicensed at once.
 * Otherwise it builds a LicenseClient from the resolved signing secret and the optional server
 * address and returns the server's result, logging the settings used, the start and the elapsed
 * time. ResolveSigningSecret is also used by the license window, so both follow the same source
 * order.
 */
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public static class LicenseStartup
{
    public static async Task<LicenseInfo> CheckAsync(EkoDbContext db, CancellationToken ct = default)
    {
        string identity = db.Settings.Find("license.identity_no")?.Value?.Trim() ?? string.Empty;
        // Returns before any network call, still carrying the device id and name for display.
        if (string.IsNullOrWhiteSpace(identity))
            return new LicenseInfo
            {
                Kind = LicenseCheckKind.NotLicensed,
                Message = "Lisans kimliği girilmedi. Aşağıya T.C./Vergi No yazıp Doğrula'ya basın.",
                DeviceId = HardwareId.Get(),
                DeviceName = HardwareId.DeviceName
            };

        var signingSecret = ResolveSigningSecret(db);
        // A blank server setting is passed on as is, and the log records a placeholder instead of
        // an address.
        string? server = db.Settings.Find("license.server_url")?.Value;
        FileLogger.Write("License", "verify-config", $"adres={(string.IsNullOrWhiteSpace(server) ? "(varsayılan)" : server)} kimlik-girildi={!string.IsNullOrWhiteSpace(identity)}");

        var client = new LicenseClient(signingSecret, serverBaseUrl: server);
        FileLogger.Write("License", "verify-start", "Kimlik ile doğrulama başlatıldı (ürün=eldaren).");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var info = await client.VerifyByIdentityAsync(identity, ct).ConfigureAwait(false);
        sw.Stop();
        // The elapsed time is logged in whole seconds.
        FileLogger.Write("License", "verify-end", $"Sonuç={info.Kind}, sunucu={(info.ServerReachable ? "ulaşılabilir" : "ulaşılamaz")}, süre={sw.Elapsed.TotalSeconds:0}s");
        return info;
    }

    /// <summary>
    /// The secret comes from LicenseSigningSecret in eko-settings.json beside the executable, then
    /// from the license.signing_secret setting, then from a built-in constant. A blank value at any
    /// step is skipped.
    /// </summary>
    internal static string ResolveSigningSecret(EkoDbContext db)
    {
        try
        {
            string startupPath = Path.Combine(AppContext.BaseDirectory, "eko-settings.json");
            if (File.Exists(startupPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(startupPath));
                if (doc.RootElement.TryGetProperty("LicenseSigningSecret", out var prop) && !string.IsNullOrWhiteSpace(prop.GetString()))
                    return prop.GetString()!;
            }
        }
        catch (Exception ex) { FileLogger.Write("License", "settings-read-error", ex.Message); }

        string? stored = db.Settings.Find("license.signing_secret")?.Value;
        if (!string.IsNullOrWhiteSpace(stored)) return stored!;
        return "CHANGE_ME_VERIFY_SECRET";
    }
}
