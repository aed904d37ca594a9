/*
 * Checks a license by identity or tax number against a remote service and turns the replies into a
 * LicenseInfo with separate grants for the main and per-module products. VerifyByIdentityAsync
 * starts one main query and two module queries at the same time. Each query goes through
 * PostSignedWithFallbackAsync, which sends an HMAC-signed JSON POST to the configured URLs in
 * order and moves to the next URL only on certain HTTP statuses. A module's grant comes from its
 * own reply when there is one; otherwise it comes from the module dictionary in the main reply,
 * matched by FindModule in two passes. Every instance shares one static HttpClient, and failures
 * after the device id is read become a NetworkError result instead of propagating.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EldaRen.Core;

namespace EldaRen.Infrastructure;

/// <summary>
/// Kimlik/vergi numarasıyla lisans doğrulayan istemci.
/// - okc / ekores / ekogarson ayrı modüller olarak değerlendirilir.
/// Desteklenen endpointler:
///   POST /api/verify-by-identity
///   POST /api/v1/license/verify-by-identity
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// One client for all instances and calls, so pooled connections are reused instead of opened
    /// per request.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>
    /// Used only in FindModule's second pass, when no entry contains the exact module code after
    /// normalization.
    /// </summary>
    private static readonly string[] EkoresTokens =
    [
        "ekores", "res", "restoran", "restaurant", "cafe", "kafe", "adisyon", "masa",
    ];
    private static readonly string[] EkogarsonTokens =
    [
        "ekogarson", "garson", "android", "waiter",
    ];

    /// <summary>
    /// The HMAC key for every request signature; the constructor rejects null.
    /// </summary>
    private readonly string _signingSecret;
    /// <summary>
    /// Tried in array order for each query; the first URL that answers with a non-fallback status
    /// decides the result.
    /// </summary>
    private readonly string[] _urls;

    public LicenseClient(string signingSecret, string[]? urls = null, string? serverBaseUrl = null)
    {
        _signingSecret = signingSecret ?? throw new ArgumentNullException(nameof(signingSecret));

        // A non-empty caller list is used as given and serverBaseUrl is ignored; a null or empty
        // list falls through to the two default endpoints.
        if (urls is { Length: > 0 })
        {
            _urls = urls;
            return;
        }

        var baseUrl = string.IsNullOrWhiteSpace(serverBaseUrl)
            ? "http://203.0.113.10:8020"
            : serverBaseUrl.Trim().TrimEnd('/');

        _urls =
        [
            baseUrl + "/api/verify-by-identity",
            baseUrl + "/api/v1/license/verify-by-identity",
        ];
    }

    public async Task<LicenseInfo> VerifyByIdentityAsync(string identityNo, CancellationToken ct = default)
    {
        // Read before the try so every catch can report the device id; an exception here reaches
        // the caller unchanged.
        var deviceId = HardwareId.Get();

        try
        {
            // Blank input returns a NetworkError result without any request being sent.
            if (string.IsNullOrWhiteSpace(identityNo))
            {
                return NetworkResult(deviceId, "Lisans sorgusu için T.C. veya Vergi No girilmedi.");
            }

            var trimmed = identityNo.Trim();

            // 1) Ana sorgu tüm modülleri ve okc yanıtını taşır.
            var mainTask = PostSignedWithFallbackAsync(new
            {
                identityNo = trimmed,
                deviceId = deviceId,
                deviceName = HardwareId.DeviceName,
                product = "eldaren",
                module = "eldaren",
                moduleKey = "eldaren_okc",
                productKey = "eldaren_okc",
                version = "eldaren-1.0",
            }, ct);

            // 2) Restoran + garson modülleri: paralel tek sorgular.
            var ekoresTask = PostSignedWithFallbackAsync(ModuleBody(trimmed, deviceId, "ekores"), ct);
            var garsonTask = PostSignedWithFallbackAsync(ModuleBody(trimmed, deviceId, "ekogarson"), ct);

            var payload = await mainTask.ConfigureAwait(false);
            // Null means every URL answered with a fallback status, or the body deserialized to
            // null. The module tasks are awaited first so their exceptions are observed rather
            // than left unobserved.
            if (payload is null)
            {
                // Yan sorgular tamamlanana kadar beklenir; hataları yutulur.
                foreach (var t in new[] { ekoresTask, garsonTask })
                {
                    try { await t.ConfigureAwait(false); } catch { /* yutulur */ }
                }

                return NetworkResult(deviceId, "Lisans servisinden yanıt alınamadı.");
            }

            // A module reply that fails or comes back empty falls back to the strict mapping of
            // the main payload.
            var ekores = await ResolveModuleAsync(ekoresTask, payload, "ekores", EkoresTokens,
                MapEkoresModule, "ekores", ct).ConfigureAwait(false);
            var garson = await ResolveModuleAsync(garsonTask, payload, "ekogarson", EkogarsonTokens,
                MapEkogarsonModule, "ekogarson", ct).ConfigureAwait(false);

            // Kind depends only on the main payload's Valid flag; module grants are reported
            // separately and do not change it.
            return new LicenseInfo
            {
                Kind = payload.Valid ? LicenseCheckKind.Valid : LicenseCheckKind.Inactive,
                Status = payload.Status ?? string.Empty,
                Message = payload.Message ?? string.Empty,
                LicenseType = payload.LicenseType,
                StartsAt = payload.StartsAt,
                ExpiresAt = payload.ExpiresAt,
                CustomerName = payload.CustomerName,
                LicenseKey = payload.LicenseKey,
                DeviceId = deviceId,
                DeviceName = HardwareId.DeviceName,
                ServerReachable = true,
                OkcModule = MapOkcModule(payload),
                EkoresModule = ekores,
                EkogarsonModule = garson,
                PaymentUrl = payload.PaymentUrl,
                RegisterUrl = payload.RegisterUrl,
            };
        }
        catch (TaskCanceledException ex)
        {
            // The client's 30-second timeout surfaces as TaskCanceledException and is reported as
            // a timeout.
            FileLogger.Write("License", "timeout", "Lisans isteği zaman aşımı: " + ex.Message);
            return NetworkResult(deviceId, "Lisans servisine erişim zaman aşımına uğradı.");
        }
        catch (HttpRequestException ex)
        {
            // Non-fallback HTTP statuses from PostSignedAsync land here, with the status code and
            // response body in the message.
            FileLogger.Write("License", "network-error", "Sunucuya ulaşılamadı: " + ex.Message);
            return NetworkResult(deviceId, "Lisans sunucusuna bağlanılamadı: " + ex.Message);
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "error", $"Doğrulama hatası: {ex}");
            return NetworkResult(deviceId, "Lisans kontrol hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// The module code fills all four product and module fields, so the server can recognize it by
    /// any of them.
    /// </summary>
    private static object ModuleBody(string identityNo, string deviceId, string moduleCode) => new
    {
        identityNo = identityNo,
        deviceId = deviceId,
        deviceName = HardwareId.DeviceName,
        product = moduleCode,
        module = moduleCode,
        moduleKey = moduleCode,
        productKey = moduleCode,
        version = "eldaren-1.0",
    };

    /// <summary>
    /// A dedicated reply goes through the lenient MapModule: if it has no matching entry, it uses
    /// that reply's own validity. A null or failed reply uses strictFromMain on the main payload
    /// instead, which returns inactive when nothing matches. The filter lets exceptions caused by
    /// cancelling the token escape to the caller's catch blocks.
    /// </summary>
    private async Task<ModuleGrant> ResolveModuleAsync(
        Task<LicenseServerResponse?> queryTask,
        LicenseServerResponse mainPayload,
        string exactKey,
        string[] tokens,
        Func<LicenseServerResponse, ModuleGrant> strictFromMain,
        string logPrefix,
        CancellationToken ct)
    {
        try
        {
            var response = await queryTask.ConfigureAwait(false);
            if (response is not null)
            {
                return MapModule(response, exactKey, tokens);
            }

            FileLogger.Write("License", logPrefix + "-fallback", "Modül sorgusu yanıtsız; ana yanıttaki açık kayıt kullanılacak.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FileLogger.Write("License", logPrefix + "-error", "Modül sorgusu başarısız: " + ex.GetBaseException().Message);
        }

        return strictFromMain(mainPayload);
    }

    /// <summary>
    /// Only the kind, message and device fields are set; all license fields keep their defaults.
    /// </summary>
    private LicenseInfo NetworkResult(string deviceId, string message) => new()
    {
        Kind = LicenseCheckKind.NetworkError,
        Message = message,
        DeviceId = deviceId,
        DeviceName = HardwareId.DeviceName,
        ServerReachable = false,
    };

    private async Task<LicenseServerResponse?> PostSignedWithFallbackAsync(object body, CancellationToken ct)
    {
        // Blank URLs are skipped, and URLs that differ only in letter case are tried once. Only an
        // HttpRequestException naming 404, 405, 307 or 308 moves on to the next URL; any other
        // exception propagates at once.
        foreach (var url in _urls.Where(static u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                return await PostSignedAsync(url, body, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (IsFallbackStatus(ex.Message))
            {
            }
        }

        return null;
    }

    private async Task<LicenseServerResponse?> PostSignedAsync(string url, object body, CancellationToken ct)
    {
        // The body is serialized once, so the bytes that are signed are exactly the bytes that are
        // sent.
        var json = JsonSerializer.Serialize(body);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_signingSecret));
        // The signed text is "<unix seconds>.<json>", and the header carries the 32-byte hash as
        // 64 lower-case hex characters.
        var signature = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "." + json))).ToLowerInvariant();

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Signature", signature);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so it can be put into the exception text.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The "HTTP <code>:" prefix is the format IsFallbackStatus looks for.
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {text}");
        }

        // Returns null when the body is the JSON literal null.
        return JsonSerializer.Deserialize(text, EkoJsonContext.Default.LicenseServerResponse);
    }

    /// <summary>
    /// A plain substring test, so the status text can match anywhere in the message, including the
    /// response body that follows it.
    /// </summary>
    private static bool IsFallbackStatus(string message) =>
        message.Contains("HTTP 404", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("HTTP 405", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("HTTP 307", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("HTTP 308", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ana yanıttaki modül listesinden ÖKC modülü.</summary>
    public static ModuleGrant MapOkcModule(LicenseServerResponse payload) =>
        MapModule(payload, "eldarenokc", ["okc", "inpos", "yazarkasa"]);

    /// <summary>Ekores modülü — eşleşen modül kaydı yoksa pasif döner.</summary>
    public static ModuleGrant MapEkoresModule(LicenseServerResponse payload)
    {
        // Unlike MapModule, this gives no fallback to the main license: with no matching entry,
        // the module is inactive.
        if (FindModule(payload.Modules, "ekores", EkoresTokens) is null)
        {
            return ModuleGrant.Inactive(payload.Message ?? string.Empty);
        }

        return MapModule(payload, "ekores", EkoresTokens);
    }

    /// <summary>Ekogarson modülü — eşleşen modül kaydı yoksa pasif döner.</summary>
    public static ModuleGrant MapEkogarsonModule(LicenseServerResponse payload)
    {
        if (FindModule(payload.Modules, "ekogarson", EkogarsonTokens) is null)
        {
            return ModuleGrant.Inactive(payload.Message ?? string.Empty);
        }

        return MapModule(payload, "ekogarson", EkogarsonTokens);
    }

    /// <summary>
    /// Verilen anahtar/token ile eşleşen modül kaydından yetki üretir;
    /// kayıt yoksa ana lisansın geçerliliği kullanılır.
    /// </summary>
    public static ModuleGrant MapModule(
        LicenseServerResponse payload,
        string exactKey,
        string[] fallbackTokens)
    {
        var module = FindModule(payload.Modules, exactKey, fallbackTokens);
        if (module is not null)
        {
            // Any explicit true flag activates the module. Otherwise an unexpired ExpiresAt is
            // enough if neither Valid nor Enabled is explicitly false: Valid null, Enabled null,
            // Active false and expiry tomorrow gives active.
            var isActive = module.Valid == true
                || module.Enabled == true
                || module.Active == true
                || (module.ExpiresAt?.ToUniversalTime() > DateTime.UtcNow && module.Valid is not false && module.Enabled is not false);

            return new ModuleGrant
            {
                IsActive = isActive && payload.Valid,
                ExpiresAt = module.ExpiresAt,
                Message = module.Message ?? string.Empty,
            };
        }

        // With no matching entry, the grant copies the overall license's state and expiry.
        if (!payload.Valid)
        {
            return ModuleGrant.Inactive(payload.Message ?? string.Empty);
        }

        return new ModuleGrant
        {
            IsActive = true,
            ExpiresAt = payload.ExpiresAt,
            Message = payload.Message ?? string.Empty,
        };
    }

    private static LicenseModuleGrantResponse? FindModule(
        Dictionary<string, LicenseModuleGrantResponse>? modules,
        string exactKey,
        string[] fallbackTokens)
    {
        // A null or empty dictionary means no match, which sends each caller to its fallback
        // branch.
        if (modules is null || modules.Count == 0)
        {
            return null;
        }

        // Önce tam anahtar, sonra token eşleşmesi.
        foreach (var strict in new[] { true, false })
        {
            foreach (var (key, value) in modules)
            {
                var comparison = NormalizeModuleKey(key) + "|" +
                                 NormalizeModuleKey(value.ProductCode) + "|" +
                                 NormalizeModuleKey(value.ProductName);

                if (strict)
                {
                    if (!comparison.Contains(exactKey, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    return value;
                }

                if (fallbackTokens.Any(t => HasToken(comparison, t)))
                {
                    return value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Each part is compared on its own, so a token can match a whole part, a prefix or a suffix.
    /// For example, "android" matches "androidpos" and "garson" matches "ekogarson".
    /// </summary>
    private static bool HasToken(string normalized, string token) =>
        normalized.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(
            part => part == token || part.StartsWith(token, StringComparison.Ordinal) ||
                    part.EndsWith(token, StringComparison.Ordinal));

    /// <summary>
    /// Turkish letters are folded and separators removed, so "EkoGarson_Android" becomes
    /// "ekogarsonandroid"; null becomes an empty string.
    /// </summary>
    private static string NormalizeModuleKey(string? value) =>
        (value ?? string.Empty).Trim().ToLowerInvariant()
            .Replace("ı", "i", StringComparison.Ordinal)
            .Replace("ğ", "g", StringComparison.Ordinal)
            .Replace("ü", "u", StringComparison.Ordinal)
            .Replace("ş", "s", StringComparison.Ordinal)
            .Replace("ö", "o", StringComparison.Ordinal)
            .Replace("ç", "c", StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 4,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            // This limit applies to each URL attempt separately, not to the whole fallback
            // sequence.
            Timeout = TimeSpan.FromSeconds(30),
        };

        return client;
    }
}
