using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EldaRen.App;

/// <summary>
/// QuaveVel Eko: Adisyon ödendiğinde mali ÖKC'ye (Hugin/INPOS) satış fişi yazar.
/// Ürünün KDV oranı bulunamazsa %20 kullanılır.
/// </summary>
public static class ResFiscalSender
{
    public sealed record PayLine(
        string Name,
        decimal Qty,
        decimal Price,
        int? ProductId,
        string? Note
    );

    public sealed record SendResult(bool Ok, string? DocumentNo, string? Error);

    /// <summary>
    /// Mali fiş çıkarılacak mı? Restoran fiş tipi "SALE" değilse ve ÖKC
    /// açık, markası Hugin ya da INPOS ise evet.
    /// </summary>
    public static bool UseFiscal(EkoDbContext db, out OkcSettings okc)
    {
        okc = OkcSettingsStore.Load();
        // A missing setting counts as "FISCAL", and only the exact value "SALE" turns fiscal
        // receipts off.
        var receiptType = db.Settings.Find("restaurant.receipt_type")?.Value ?? "FISCAL";
        return receiptType != "SALE"
            && okc.Enabled
            && (okc.Brand == "HUGIN" || okc.Brand == "INPOS");
    }

    /// <summary>VAT rate of each product on the lines, inactive products included.</summary>
    internal static Task<Dictionary<int, decimal>> TaxRatesAsync(EkoDbContext db, IEnumerable<PayLine> lines)
    {
        var ids = lines.Select(l => l.ProductId).OfType<int>().Distinct().ToList();
        return db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.TaxRate);
    }

    /// <summary>
    /// Bir adisyonun ödemesi için ÖKC'ye SATIŞ fişi gönderir. Mali fiş
    /// kapalıysa başarılı sayılır; hata olursa istisna fırlatmaz, sonucu
    /// SendResult ile döner.
    /// </summary>
    public static async Task<SendResult> SendAsync(
        EkoDbContext db,
        string orderNo,
        string waiter,
        IReadOnlyList<PayLine> lines,
        string method,
        decimal amount,
        Action<string>? progress = null
    )
    {
        try
        {
            if (!UseFiscal(db, out var okc))
            {
                // Fiscal printing being off counts as success with no document number, so callers
                // can close the bill either way.
                return new SendResult(true, null, null);
            }

            // An unknown or null ProductId line falls back to the 20% rate.
            var taxes = await TaxRatesAsync(db, lines);
            // Each line total is rounded on its own, but the receipt total rounds the unrounded
            // sum. They can differ: two lines of 0.335 give 0.34 + 0.34 = 0.68 for the lines, but
            // a total of 0.67.
            var receipt = new OkcReceipt(
                orderNo,
                DateTime.Now,
                lines
                    .Select(l => new OkcReceiptLine(
                        l.Name,
                        l.Qty,
                        l.Price,
                        (l.ProductId.HasValue && taxes.TryGetValue(l.ProductId.Value, out var t))
                            ? t
                            : 20m,
                        Math.Round(l.Qty * l.Price, 2),
                        string.Empty,
                        null
                    ))
                    .ToList(),
                new[] { new OkcReceiptPayment(method, amount) },
                Math.Round(lines.Sum(l => l.Qty * l.Price), 2),
                waiter
            );

            // Any brand other than HUGIN goes to INPOS. This relies on UseFiscal having let only
            // those two brands through.
            IOkcService service = okc.Brand == "HUGIN" ? new HuginOkcService() : new InposOkcService();
            var result = await service.PrintReceiptAsync(okc, receipt, progress: progress);
            if (!result.Ok)
            {
                return new SendResult(false, null, result.Message);
            }

            FileLogger.Write("Restaurant", "fiscal", $"Mali fiş yazıldı: {result.DocumentNo}");
            return new SendResult(true, result.DocumentNo, null);
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log. The caller always gets the same generic
            // message.
            FileLogger.Write("Restaurant", "fiscal-error", ex.ToString());
            return new SendResult(false, null, "Mali fiş yazılamadı.");
        }
    }
}
