// Hugin ÖKC yerine geçen yerel deneme sunucusu (stand-in) — gerçek cihaz değildir, mali hafızası yoktur.
// HuginOkcService'in çağırdığı /v1 uçlarını (durum, belge aç / kart ödemesi / bitir / iptal, Z raporu)
// yalnız 127.0.0.1 üzerinde JSON ile karşılar. Başlatma:
//   dotnet run --project stubs/HuginOkc -- --urls http://127.0.0.1:5080
// ÖKC ayarında ServiceUrl = http://127.0.0.1:5080 verilir.
using System.Globalization;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
var device = new Device();

// Cihaz, donanım kimliği (MAC) başlığı olmadan hiçbir isteğe cevap vermez.
app.Use(async (ctx, next) =>
{
    if (string.IsNullOrWhiteSpace(ctx.Request.Headers["X-HardwareId"]))
    {
        await Device.Error("X-HardwareId başlığı eksik.", 401).ExecuteAsync(ctx);
        return;
    }
    await next(ctx);
});

app.MapGet("/v1/status", () => device.Status());
app.MapPost("/v1/documents", (StartBody? body) => device.Start(body?.DocumentType));
app.MapPost("/v1/documents/{id}/payments/{type}", (string id, string type, CardBody body) => device.AddPayment(id, type, body.CardAmount));
app.MapPut("/v1/documents/{id}", (string id, FinishBody body) => device.Finish(id, body));
app.MapPost("/v1/documents/{id}/cancel", (string id) => device.Cancel(id));
app.MapPost("/v1/reports/Z/print", () => device.ZReport());
app.Start();
Console.WriteLine("Hugin ÖKC stand-in dinliyor: " + string.Join(", ", app.Urls));
app.WaitForShutdown();

sealed record StartBody(string? DocumentType, int? CashierId, string? PosNo);
sealed record CardBody(string? CardAmount);
sealed record FinishItem(string? Name, string? Price, int VatRate);
sealed record FinishPayment(string? Type, string? Amount);
sealed record FinishBody(string? ReceiptNo, List<FinishItem>? Items, List<FinishPayment>? Payments);

/// <summary>Tek açık belgeli cihaz durumu: belge numarası, günlük toplamlar ve Z sayacı.</summary>
sealed class Device
{
    private readonly Lock _lock = new();
    private int _lastDocumentNo;
    private int _zNo;
    private int _dailyCount;
    private decimal _dailyTotal;
    private string? _activeId;
    private decimal _activeCard;

    public static IResult Error(string description, int status) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["description"] = description } }, statusCode: status);

    private static IResult Data(JsonObject data) => Results.Json(new JsonObject { ["data"] = data });

    private static string Money(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    private static bool TryMoney(string? text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value > 0m;

    public IResult Status()
    {
        lock (_lock)
        {
            var data = new JsonObject { ["zNo"] = _zNo + 1, ["documentCount"] = _dailyCount, ["dailyTotal"] = Money(_dailyTotal) };
            if (_activeId is not null)
                data["activeDocument"] = new JsonObject { ["documentId"] = _activeId, ["paid"] = Money(_activeCard) };
            return Data(data);
        }
    }

    public IResult Start(string? documentType)
    {
        lock (_lock)
        {
            if (documentType != "SALE") return Error("Belge tipi desteklenmiyor: " + documentType, 400);
            if (_activeId is not null) return Error("Cihazda açık belge var: " + _activeId, 409);
            _activeId = (++_lastDocumentNo).ToString(CultureInfo.InvariantCulture);
            _activeCard = 0m;
            return Data(new JsonObject { ["documentId"] = _activeId });
        }
    }

    public IResult AddPayment(string id, string type, string? amount)
    {
        lock (_lock)
        {
            if (id != _activeId) return Error("Açık belge bulunamadı: " + id, 404);
            if (type != "EFT_POS") return Error("Ödeme tipi desteklenmiyor: " + type, 400);
            if (!TryMoney(amount, out var value)) return Error("Geçersiz kart tutarı: " + amount, 400);
            _activeCard += value;
            return Data(new JsonObject { ["documentId"] = id, ["paid"] = Money(_activeCard) });
        }
    }

    public IResult Finish(string id, FinishBody body)
    {
        lock (_lock)
        {
            if (id != _activeId) return Error("Açık belge bulunamadı: " + id, 404);
            if (body.Items is not { Count: > 0 }) return Error("Belgede satır yok.", 400);
            decimal total = 0m, paid = 0m, card = 0m;
            foreach (var item in body.Items)
            {
                if (!TryMoney(item.Price, out var price) || item.VatRate is < 0 or > 99)
                    return Error($"Geçersiz satır: {item.Name} {item.Price} KDV %{item.VatRate}", 400);
                total += price;
            }
            foreach (var pay in body.Payments ?? [])
            {
                if (!TryMoney(pay.Amount, out var amount) || pay.Type is not ("CASH" or "EFT_POS"))
                    return Error($"Geçersiz ödeme: {pay.Type} {pay.Amount}", 400);
                paid += amount;
                if (pay.Type == "EFT_POS") card += amount;
            }
            if (paid != total)
                return Error($"Ödeme toplamı ({Money(paid)}) belge toplamına ({Money(total)}) eşit değil.", 422);
            if (card != _activeCard)
                return Error($"Kart ödemesi ({Money(card)}) cihazdaki kart tahsilatına ({Money(_activeCard)}) eşit değil.", 422);
            _activeId = null;
            _dailyCount++;
            _dailyTotal += total;
            return Data(new JsonObject { ["documentId"] = id, ["receiptNo"] = body.ReceiptNo, ["total"] = Money(total) });
        }
    }

    public IResult Cancel(string id)
    {
        lock (_lock)
        {
            if (id != _activeId) return Error("Açık belge bulunamadı: " + id, 404);
            _activeId = null;
            return Data(new JsonObject { ["documentId"] = id, ["cancelled"] = true });
        }
    }

    public IResult ZReport()
    {
        lock (_lock)
        {
            if (_activeId is not null) return Error("Açık belge varken Z raporu alınamaz.", 409);
            var data = new JsonObject { ["zNo"] = ++_zNo, ["documentCount"] = _dailyCount, ["total"] = Money(_dailyTotal) };
            _dailyCount = 0;
            _dailyTotal = 0m;
            return Data(data);
        }
    }
}
