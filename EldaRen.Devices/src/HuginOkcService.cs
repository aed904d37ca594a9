/*
 * Prints fiscal sale receipts, Z reports and document cancellations on a Hugin device over HTTPS
 * with JSON bodies. A sale opens a document with POST documents, takes its id from the reply or
 * from the status endpoint, posts each card payment, then closes it with PUT documents/{id}
 * carrying items and payments. A failure after the document is open cancels it on the device. Each
 * public operation creates and disposes its own HttpClient, and every request gets the same
 * identity headers (software id, hardware id, serial number) from the settings.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EldaRen.Infrastructure;

namespace EldaRen.Devices;

/// <summary>
/// Hugin Eko-OKC güncel REST aili.
/// Cihazla HTTPS/JSON uzerinden konusur; belge baslat ->
/// kart odemelerini ekle -> belgeyi bitir (JSON + X-SoftwareId/X-HardwareId basligi).
/// Tutar alanlari metin, KDV yuzdelik tam sayi, kapatma odemelerinin toplami = belge toplami olmali.
/// </summary>
public sealed class HuginOkcService : IOkcService
{
    public string DriverName => "Hugin (REST)";

    public static string BuildEndpoint(OkcSettings settings, string endpoint)
    {
        var baseUrl = string.IsNullOrWhiteSpace(settings.ServiceUrl)
            ? $"https://{settings.PortOrIp}:{settings.BaudOrPort}"
            : settings.ServiceUrl.Trim().TrimEnd('/');
        return baseUrl + "/v1/" + endpoint.TrimStart('/');
    }

    /// <summary>
    /// Adds the same headers as BuildRequest. TestConnectionAsync checks this request for
    /// X-HardwareId before sending it.
    /// </summary>
    public static HttpRequestMessage BuildStatusRequest(OkcSettings settings)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, BuildEndpoint(settings, "status"));
        if (!string.IsNullOrWhiteSpace(settings.HuginOkcId))
            req.Headers.TryAddWithoutValidation("X-SoftwareId", settings.HuginOkcId.Trim());
        // Manuel girilen Hugin Token ID oncelikli; yoksa hedef cihaza giden ag kartinin MAC'i kullanilir
        var mac = MacAddressProvider.Normalize(settings.HuginTokenId);
        // The hardware id comes first from HuginTokenId after normalization. If that is empty, it
        // falls back to a lookup against ServiceUrl, or PortOrIp when ServiceUrl is blank. If both
        // are empty the header is left out.
        if (string.IsNullOrEmpty(mac))
            mac = MacAddressProvider.GetForTarget(string.IsNullOrWhiteSpace(settings.ServiceUrl) ? settings.PortOrIp : settings.ServiceUrl);
        if (!string.IsNullOrEmpty(mac))
            req.Headers.TryAddWithoutValidation("X-HardwareId", mac);
        if (!string.IsNullOrWhiteSpace(settings.SerialNo))
            req.Headers.TryAddWithoutValidation("X-SerialNo", settings.SerialNo.Trim());
        return req;
    }

    /// <summary>
    /// Reads an error body shaped like {"error":{"description":"..."}}. Any parse error, missing
    /// property or non-string value gives an empty string, so callers can use the result directly
    /// in a message.
    /// </summary>
    public static string ParseErrorDescription(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("description", out var desc))
                return desc.GetString() ?? string.Empty;
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// The default timeout is 8 seconds, which suits status and cancel calls. PrintReceiptAsync and
    /// PrintEndOfDayAsync raise it on their own client.
    /// </summary>
    private static HttpClient CreateClient(OkcSettings settings)
    {
        // Hugin cihazi kendi self-signed sertifikasini kullanir; yerel cihaz oldugu icin zincir dogrulanmaz
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
    }

    public async Task<OkcResult> TestConnectionAsync(OkcSettings settings, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient(settings);
            using var req = BuildStatusRequest(settings);
            // Stops before any network call when no hardware id could be found, and returns a
            // message telling the user how to supply one.
            if (!req.Headers.Contains("X-HardwareId"))
                return new OkcResult(false, "Donanım kimliği (MAC) bulunamadı. Fiziksel ağ kartını etkinleştirin veya Ayarlar'daki Donanım Kimliği alanına MAC adresini yazın.");
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A 2xx reply reports the status code plus the first 160 characters of the body.
            if (resp.IsSuccessStatusCode)
                return new OkcResult(true, $"Hugin yanıt verdi ({(int)resp.StatusCode}). {Snip(text)}");
            var huginErr = ParseErrorDescription(text);
            return new OkcResult(false, $"Hugin hata döndü: HTTP {(int)resp.StatusCode}{(string.IsNullOrEmpty(huginErr) ? "." : ": " + huginErr)}");
        }
        catch (TaskCanceledException)
        {
            return new OkcResult(false, "Hugin yanıt vermedi (zaman aşımı). IP/port ve cihazın ağda olduğunu kontrol edin.");
        }
        catch (Exception ex)
        {
            return new OkcResult(false, "Hugin bağlantısı kurulamadı: " + ex.Message);
        }
    }

    public async Task<OkcResult> PrintReceiptAsync(OkcSettings settings, OkcReceipt receipt, CancellationToken ct = default, Action<string>? progress = null)
    {
        // Exceptions thrown by the progress callback are swallowed so that a UI failure cannot
        // abort an open fiscal document.
        void Report(string s) { try { progress?.Invoke(s); } catch { } }
        try
        {
            using var client = CreateClient(settings);
            // The whole sale runs on this client, so the 90-second limit applies to every request
            // in the sequence.
            client.Timeout = TimeSpan.FromSeconds(90);
            var documentId = string.Empty;

            // Captures documentId by reference. It is only called after documentId has been
            // filled, so the cancel targets the document opened here.
            async Task<OkcResult> Cancel(string message)
            {
                await TryCancelDocumentAsync(client, settings, documentId);
                return new OkcResult(false, message);
            }

            Report("Belge açılıyor...");
            using var startReq = BuildRequest(settings, HttpMethod.Post, "documents");
            startReq.Content = new StringContent(BuildStartJson(settings), Encoding.UTF8, "application/json");
            using var startResp = await client.SendAsync(startReq, ct).ConfigureAwait(false);
            var startBody = await startResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Okc", "hugin-start", $"HTTP {(int)startResp.StatusCode} {Snip(startBody, 500)}");
            if (!startResp.IsSuccessStatusCode)
                return Fail("Belge açılamadı", startResp, startBody);

            // If the start reply carries no recognizable id, the status endpoint's active document
            // id is used instead. If both are empty the sale stops without a cancel.
            documentId = ExtractId(startBody);
            if (string.IsNullOrEmpty(documentId))
                documentId = await TryGetActiveDocumentIdAsync(client, settings, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(documentId))
                return new OkcResult(false, "Hugin belge no dönmedi. Cihaz ekranını kontrol edin.");

            // Spreads the receipt-level discount over the lines the same way BuildFinishJson does.
            // The payments are therefore checked against the same total that the finish request
            // will carry.
            var toplam = FiscalDiscount.Distribute(
                    receipt.Lines.Select(l => new FiscalDiscount.In(l.Name, l.Quantity, l.UnitPrice, l.TaxRate, l.LineTotal, 0m, l.Barcode, l.Section)),
                    receipt.GrandTotal)
                .Sum(l => l.LineTotal);
            var norm = FiscalPayments.Normalize(toplam, receipt.Payments.Select(p => new FiscalPayments.Pay(p.Method, p.Amount)));
            if (!norm.Ok) return await Cancel(norm.Message);

            // Only payments whose method is exactly "CARD" are sent here. Each one is posted on
            // its own as {"cardAmount":"12.35"}, a two-decimal string.
            var cardAmounts = norm.Payments.Where(p => MapPayment(p.Method) == "EFT_POS")
                .Select(p => Money(p.Amount)).ToList();
            foreach (var cardAmount in cardAmounts)
            {
                Report("Kart ödemesi yazılıyor...");
                using var payReq = BuildRequest(settings, HttpMethod.Post,
                    "documents/" + Uri.EscapeDataString(documentId) + "/payments/EFT_POS");
                payReq.Content = new StringContent(JsonSerializer.Serialize(new { cardAmount }), Encoding.UTF8, "application/json");
                using var payResp = await client.SendAsync(payReq, ct).ConfigureAwait(false);
                var payBody = await payResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The first card payment the device rejects cancels the document, and no further
                // payments or finish are sent.
                if (!payResp.IsSuccessStatusCode)
                    return await Cancel("Kart ödemesi cihaza yazılamadı (" + Describe(payResp, payBody) + "). Açık belge iptal edildi; sepet korunuyor, tekrar deneyebilirsiniz.");
            }

            using var finishReq = BuildRequest(settings, HttpMethod.Put, "documents/" + Uri.EscapeDataString(documentId));
            // A record copy of the receipt whose payments are replaced by the normalized ones. The
            // finish body then sends the adjusted amounts and not the caller's originals.
            var finishReceipt = receipt with
            {
                Payments = norm.Payments.Select(p => new OkcReceiptPayment(p.Method, p.Amount)).ToList()
            };
            finishReq.Content = new StringContent(BuildFinishJson(finishReceipt), Encoding.UTF8, "application/json");
            Report("Fiş kapatılıyor...");
            using var finishResp = await client.SendAsync(finishReq, ct).ConfigureAwait(false);
            var finishBody = await finishResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!finishResp.IsSuccessStatusCode)
                return await Cancel("Fiş tamamlanamadı (" + Describe(finishResp, finishBody) + "). Açık belge iptal edildi; sepet korunuyor, tekrar deneyebilirsiniz.");

            return new OkcResult(true, "Hugin mali fişi yazdırıldı.", documentId);
        }
        catch (TaskCanceledException)
        {
            return new OkcResult(false, "Hugin yanıt vermedi (zaman aşımı). Belge durumunu cihazdan kontrol edin.");
        }
        catch (Exception ex)
        {
            return new OkcResult(false, "Hugin fiş gönderilemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Posts reports/Z/print with a 60-second timeout and logs the status with up to 300 characters
    /// of the body. Any exception, including a timeout, becomes a failed result.
    /// </summary>
    public async Task<OkcResult> PrintEndOfDayAsync(OkcSettings settings, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient(settings);
            client.Timeout = TimeSpan.FromSeconds(60);
            using var req = BuildRequest(settings, HttpMethod.Post, "reports/Z/print");
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Okc", "hugin-z", $"HTTP {(int)resp.StatusCode} {Snip(text, 300)}");
            return resp.IsSuccessStatusCode
                ? new OkcResult(true, "Hugin Z raporu gönderildi.")
                : new OkcResult(false, "Z raporu alınamadı (" + Describe(resp, text) + ").");
        }
        catch (Exception ex)
        {
            return new OkcResult(false, "Z raporu gönderilemedi: " + ex.Message);
        }
    }

    /// <summary>Cihazdaki acik fisi bulup iptal eder.</summary>
    public async Task<OkcResult> HuginCancelAsync(OkcSettings settings, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient(settings);
            // This uses the swallowing lookup, so a failed status query reports the same "no open
            // receipt" message as a device with nothing open.
            var documentId = await TryGetActiveDocumentIdAsync(client, settings, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(documentId))
                return new OkcResult(false, "Cihazda açık fiş bulunamadı. İptal edilecek belge yok.");

            using var req = BuildRequest(settings, HttpMethod.Post, "documents/" + Uri.EscapeDataString(documentId) + "/cancel");
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Okc", "hugin-cancel", $"Belge={documentId} HTTP {(int)resp.StatusCode} {Snip(body, 200)}");
            return resp.IsSuccessStatusCode
                ? new OkcResult(true, "Cihazdaki açık fiş iptal edildi. Şimdi Tekrar Dene'ye basabilirsiniz.")
                : new OkcResult(false, "Fiş iptal edilemedi (" + Describe(resp, body) + ").");
        }
        catch (Exception ex)
        {
            return new OkcResult(false, "Fiş iptal komutu gönderilemedi: " + ex.Message);
        }
    }

    public Task<OkcResult> SetKeysAsync(OkcSettings settings, bool block, CancellationToken ct = default) =>
        Task.FromResult(new OkcResult(false, "Hugin cihazında tuş kilidi yok."));

    /// <summary>
    /// Uses the throwing lookup, so a failed query returns Ok=false while a confirmed empty device
    /// returns Ok=true. The open document id goes in the result's third field, or null when there
    /// is none.
    /// </summary>
    public async Task<OkcResult> HuginQueryActiveDocumentAsync(OkcSettings settings, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient(settings);
            var documentId = await GetActiveDocumentIdAsync(client, settings, ct).ConfigureAwait(false);
            var none = string.IsNullOrWhiteSpace(documentId);
            return new OkcResult(true,
                none ? "Cihazda açık belge yok; temiz yeniden gönderim yapılabilir." : "Cihazda açık belge var: " + documentId,
                none ? null : documentId);
        }
        catch (Exception ex)
        {
            return new OkcResult(false, "Cihaz durumu sorgulanamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a message such as "Belge açılamadı (HTTP 400: description)." from the action text and
    /// the device's error.
    /// </summary>
    private static OkcResult Fail(string action, HttpResponseMessage resp, string body) =>
        new(false, $"{action} ({Describe(resp, body)}).");

    /// <summary>
    /// Sends the cancel without the caller's cancellation token. It logs the outcome or exception
    /// and never throws, so the caller's own failure message is what gets returned.
    /// </summary>
    private static async Task TryCancelDocumentAsync(HttpClient client, OkcSettings settings, string documentId)
    {
        try
        {
            using var req = BuildRequest(settings, HttpMethod.Post, "documents/" + Uri.EscapeDataString(documentId) + "/cancel");
            using var resp = await client.SendAsync(req).ConfigureAwait(false);
            var b = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            FileLogger.Write("Okc", "hugin-cancel", $"Belge={documentId} HTTP {(int)resp.StatusCode} {Snip(b, 200)}");
        }
        catch (Exception ex) { FileLogger.Write("Okc", "hugin-cancel-error", ex.Message); }
    }

    /// <summary>
    /// Gives "HTTP 400: description" when the body has an error description, and "HTTP 400" when it
    /// does not.
    /// </summary>
    private static string Describe(HttpResponseMessage resp, string body)
    {
        var desc = ParseErrorDescription(body);
        return $"HTTP {(int)resp.StatusCode}" + (string.IsNullOrEmpty(desc) ? "" : ": " + desc);
    }

    private static StringContent JsonContent<T>(T value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// For any IntegrationType other than CLOUD_LINK (any case), cashierId and posNo are null and
    /// left out by WhenWritingNull, giving {"documentType":"SALE"}. For CLOUD_LINK, cashierId 1 is
    /// added, and posNo is KasaNo trimmed, or "1" when KasaNo is blank.
    /// </summary>
    public static string BuildStartJson(OkcSettings settings)
    {
        var isLocal = !string.Equals(settings.IntegrationType, "CLOUD_LINK", StringComparison.OrdinalIgnoreCase);
        var documentType = "SALE";
        int? cashierId = isLocal ? null : 1;
        var posNo = isLocal ? null : (string.IsNullOrWhiteSpace(settings.KasaNo) ? "1" : settings.KasaNo.Trim());
        return JsonSerializer.Serialize(
            new { documentType, cashierId, posNo },
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
    }

    /// <summary>
    /// Each item's price is the discounted line total, not the unit price. A receipt with no
    /// payments gets one CASH payment for GrandTotal, so the payment total still matches the
    /// document.
    /// </summary>
    public static string BuildFinishJson(OkcReceipt receipt)
    {
        var items = FiscalDiscount.Distribute(
                receipt.Lines.Select(l => new FiscalDiscount.In(l.Name, l.Quantity, l.UnitPrice, l.TaxRate, l.LineTotal, 0m, l.Barcode, l.Section)),
                receipt.GrandTotal)
            .Select(l => new { name = TrimText(l.Name, 32), price = Money(l.LineTotal), vatRate = Vat(l.TaxRate) })
            .ToList();
        var payments = receipt.Payments
            .Select(p => new { type = MapPayment(p.Method), amount = Money(p.Amount) })
            .ToList();
        if (payments.Count == 0)
            payments.Add(new { type = "CASH", amount = Money(receipt.GrandTotal) });
        return JsonSerializer.Serialize(new { receiptNo = receipt.ReceiptNumber, items, payments });
    }

    private static HttpRequestMessage BuildRequest(OkcSettings settings, HttpMethod method, string endpoint)
    {
        var req = new HttpRequestMessage(method, BuildEndpoint(settings, endpoint));
        if (!string.IsNullOrWhiteSpace(settings.HuginOkcId))
            req.Headers.TryAddWithoutValidation("X-SoftwareId", settings.HuginOkcId.Trim());
        var mac = MacAddressProvider.Normalize(settings.HuginTokenId);
        if (string.IsNullOrEmpty(mac))
            mac = MacAddressProvider.GetForTarget(string.IsNullOrWhiteSpace(settings.ServiceUrl) ? settings.PortOrIp : settings.ServiceUrl);
        if (!string.IsNullOrEmpty(mac))
            req.Headers.TryAddWithoutValidation("X-HardwareId", mac);
        if (!string.IsNullOrWhiteSpace(settings.SerialNo))
            req.Headers.TryAddWithoutValidation("X-SerialNo", settings.SerialNo.Trim());
        return req;
    }

    public static string ExtractId(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Keys are tried in this priority order, and each key is searched through the whole
            // reply before the next one is tried. A match holding an empty or blank string moves
            // on to the next key. A numeric id is returned as its raw JSON text, so 1042 becomes
            // "1042".
            foreach (var key in new[] { "documentId", "documentID", "docId", "documentNo", "docNumber", "receiptId", "fiscalId", "docRef", "id" })
            {
                if (FindProp(doc.RootElement, key, out var el))
                {
                    var value = el.ValueKind == JsonValueKind.Number ? el.GetRawText() : el.GetString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Turns every exception, including cancellation and non-2xx status, into an empty string. To a
    /// caller this looks the same as a device with no active document.
    /// </summary>
    public static async Task<string> TryGetActiveDocumentIdAsync(HttpClient client, OkcSettings settings, CancellationToken ct)
    {
        try
        {
            return await GetActiveDocumentIdAsync(client, settings, ct).ConfigureAwait(false);
        }
        catch { }
        return string.Empty;
    }

    private static async Task<string> GetActiveDocumentIdAsync(HttpClient client, OkcSettings settings, CancellationToken ct)
    {
        using var req = BuildStatusRequest(settings);
        using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
        // A non-2xx status throws here instead of being read as "no active document".
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Only data.activeDocument.documentId is read. A missing property at any level gives an
        // empty string.
        if (doc.RootElement.TryGetProperty("data", out var data)
            && data.TryGetProperty("activeDocument", out var active)
            && active.TryGetProperty("documentId", out var id))
        {
            return id.ValueKind == JsonValueKind.Number ? id.GetRawText() : id.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// A depth-first search that checks each property's name before looking inside its value. Names
    /// match without regard to case. It does not look inside arrays, because only object elements
    /// are enumerated.
    /// </summary>
    private static bool FindProp(JsonElement el, string name, out JsonElement found)
    {
        found = default;
        if (el.ValueKind != JsonValueKind.Object)
            return false;
        foreach (var prop in el.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                found = prop.Value;
                return true;
            }
            if (FindProp(prop.Value, name, out found))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the exact string "CARD" becomes EFT_POS. Any other value, including "card" in
    /// lowercase, is sent as CASH.
    /// </summary>
    private static string MapPayment(string method) => method == "CARD" ? "EFT_POS" : "CASH";

    /// <summary>
    /// Rounds half away from zero and formats with the invariant culture, so the separator is
    /// always a dot. For example, 12.345m gives "12.35" and 1234.5m gives "1234.50".
    /// </summary>
    private static string Money(decimal v) =>
        Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds the rate to a whole percent and clamps it to 0–99. For example, 18.5 gives 19, 100
    /// gives 99, and -1 gives 0.
    /// </summary>
    private static int Vat(decimal rate) =>
        (int)Math.Clamp(Math.Round(rate, 0, MidpointRounding.AwayFromZero), 0m, 99m);

    /// <summary>
    /// A blank name becomes "URUN". Other names are trimmed and cut to max characters, so a
    /// 40-character name keeps its first 32.
    /// </summary>
    private static string TrimText(string value, int max)
    {
        value = string.IsNullOrWhiteSpace(value) ? "URUN" : value.Trim();
        return value.Length > max ? value.Substring(0, max) : value;
    }

    /// <summary>
    /// Shortens text for log lines and messages. Blank input gives an empty string, and longer text
    /// is cut to max characters with an ellipsis added.
    /// </summary>
    private static string Snip(string s, int max = 160)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        return s.Length <= max ? s : s.Substring(0, max) + "…";
    }
}
