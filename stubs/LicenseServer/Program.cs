// Satıcının lisans ve güncelleme sunucusunun yerine geçen yerel sunucu; yalnızca 127.0.0.1'de çalıştırılır.
// - POST /api/verify-by-identity ve /api/v1/license/verify-by-identity (LicenseClient): her zaman reddeder (valid=false).
// - GET /license-payment.html (LicensePurchase): ödeme almayan bir sayfa.
// - --root ile verilen klasörün dosyaları (UpdateService): version.json ve onun adını verdiği kurulum dosyası.
// Başlatma: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5290 --root <klasör>
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapPost("/api/verify-by-identity", Refuse);
app.MapPost("/api/v1/license/verify-by-identity", Refuse);
app.MapGet("/license-payment.html", (HttpRequest request) => Results.Content(PaymentPage(request.Query), "text/html; charset=utf-8"));

if (builder.Configuration["root"] is { Length: > 0 } root)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(root)),
        ServeUnknownFileTypes = true,
    });

app.Run();

// İmza başlıkları olan, okunabilir her sorguya "geçersiz" cevabı döner; lisans veren bir yol yoktur.
static async Task<IResult> Refuse(HttpRequest request)
{
    if (string.IsNullOrEmpty(request.Headers["X-Timestamp"]) || string.IsNullOrEmpty(request.Headers["X-Signature"]))
        return Refusal("unsigned", "İstek imzasız.", StatusCodes.Status401Unauthorized);

    JsonElement body;
    try { body = (await JsonDocument.ParseAsync(request.Body)).RootElement; }
    catch (JsonException) { return Refusal("bad_request", "İstek gövdesi okunamadı.", StatusCodes.Status400BadRequest); }

    if (!body.TryGetProperty("identityNo", out var identity) || string.IsNullOrWhiteSpace(identity.GetString()))
        return Refusal("no_identity", "T.C. veya Vergi No girilmedi.");

    var module = body.TryGetProperty("module", out var m) ? m.GetString() : null;
    return Refusal("not_found", $"Bu kimlik numarasına ait etkin {module} lisansı bulunamadı.");
}

static IResult Refusal(string status, string message, int statusCode = StatusCodes.Status200OK) =>
    Results.Json(new { valid = false, status, message }, statusCode: statusCode);

static string PaymentPage(IQueryCollection query) =>
    "<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>Lisans satın alma</title></head><body>"
    + "<h1>Lisans satın alma</h1><p>Bu yerel sunucu ödeme almaz ve lisans vermez.</p>"
    + $"<p>İstenen modül: {WebUtility.HtmlEncode(query["target_program_code"].ToString())}<br>"
    + $"Cihaz: {WebUtility.HtmlEncode(query["machine_id"].ToString())}</p></body></html>";
