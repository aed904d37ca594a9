/*
 * Closes a restaurant order, first printing a fiscal receipt for any payments that still lack one
 * when the receipt type is not SALE and a HUGIN or INPOS register is enabled. The order must exist
 * and be fully paid. The unfiscalized payment total is spread over order items, taxed and sent to
 * the device. Only after a successful print are items and payments marked and saved, and then the
 * service closes the order. All failures come back as a CloseResult instead of an exception.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Adisyonu kapatır, Ayarlar'daki ayara göre:
/// - restaurant.receipt_type SALE değil (+ Ayarlar'da ÖKC bağlı) → önce fişlenmemiş ödemeler için ÖKC fişi yazılır,
///   fiş alınmadan satış KAYDEDİLMEZ.
/// - receipt_type = SALE veya ÖKC kapalı → yalnızca satış kaydı (adisyon + payment).</summary>
public static class ResFiscalCloser
{
    /// <summary>
    /// Closed is true on success and for an order that is already closed; Error holds the
    /// user-facing message when Closed is false.
    /// </summary>
    public sealed record CloseResult(bool Closed, string? Error);

    public static bool IsFiscalized(ResPayment payment) => ResPayments.IsFiscalized(payment);

    public static async Task<CloseResult> CloseAsync(EkoDbContext db, RestaurantService service, int orderId, string? username)
    {
        try
        {
            var order = await service.GetOrderAsync(orderId);
            if (order == null) return new CloseResult(false, "Adisyon bulunamadı.");
            // Calling again on a closed order reports success without printing again.
            if (order.Status == "CLOSED") return new CloseResult(true, null);
            // The 0.01 tolerance absorbs rounding, so a remaining amount of 0.01 or less still
            // closes.
            if (RestaurantService.Remaining(order) > 0.01m) return new CloseResult(false, "Kalan borç varken kapatılamaz.");

            var okc = OkcSettingsStore.Load();
            string? fiscalDocNo = null;
            // A missing setting defaults to FISCAL, so the device path is taken unless SALE is set
            // explicitly.
            var receiptType = db.Settings.Find("restaurant.receipt_type")?.Value ?? "FISCAL";
            if (receiptType != "SALE" && okc.Enabled && (okc.Brand == "HUGIN" || okc.Brand == "INPOS"))
            {
                // Distinct document numbers of fiscalized payments, e.g. two payments on "A1" and
                // one on "B2" yield "A1+B2" below.
                var already = order.Payments.Where(IsFiscalized).Select(p => p.FiscalDocNo!).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().ToList();
                var pending = order.Payments.Where(p => !IsFiscalized(p)).ToList();
                // With nothing pending no receipt is printed, and a placeholder is recorded when
                // no document numbers exist.
                if (pending.Count == 0)
                    fiscalDocNo = already.Count > 0 ? string.Join("+", already) : "(önceden fişlendi)";
                else
                {
                    // Ödenebilir toplam: fişlenmemiş ödeme kalemlerinin toplamı
                    var pendingTotal = Math.Round(pending.Sum(p => p.Amount), 2);
                    // Pairs order items with the quantities needed to cover pendingTotal; each
                    // covered line is priced at the item's unit price.
                    var distribution = RestaurantService.DistributeUnfiscalized(order, pendingTotal);
                    var covered = distribution.Select(x =>
                        new ResFiscalSender.PayLine(x.Item1.ProductName, x.Item2, x.Item1.UnitPrice, x.Item1.ProductId, x.Item1.Note)).ToList();
                    var coveredTotal = Math.Round(covered.Sum(l => l.Qty * l.Price), 2);
                    // Aborts before printing if the matched lines fall short by more than 0.01,
                    // e.g. pending 100.00 but covered 90.00.
                    if (covered.Count == 0 || coveredTotal + 0.01m < pendingTotal)
                        return new CloseResult(false, "Fişlenecek kalem eşleşmedi. Cihazdan durumu kontrol edin; tekrar denemeyin.");

                    var taxes = await ResFiscalSender.TaxRatesAsync(db, covered);
                    // The tax rate comes from the product's rate, or 20 when the line has no
                    // product id or no rate was found; line totals are rounded to 2 places.
                    var receipt = new OkcReceipt(order.OrderNo, DateTime.Now,
                        covered.Select(l => new OkcReceiptLine(l.Name, l.Qty, l.Price, l.ProductId is int pid && taxes.TryGetValue(pid, out var r) ? r : 20m, Math.Round(l.Qty * l.Price, 2))).ToList(),
                        pending.Select(p => new OkcReceiptPayment(p.Method, p.Amount)).ToList(), coveredTotal, order.WaiterName);
                    // Only HUGIN and INPOS pass the check above, so anything not HUGIN here is
                    // INPOS.
                    IOkcService okcSvc = okc.Brand == "HUGIN" ? new HuginOkcService() : new InposOkcService();
                    var res = await okcSvc.PrintReceiptAsync(okc, receipt);
                    // Returning here happens before any marking or saving, so the order stays open
                    // and the payments stay unfiscalized.
                    if (!res.Ok) return new CloseResult(false, res.Message + "\nSatış kaydedilmedi, adisyon açık.");
                    fiscalDocNo = res.DocumentNo;
                    RestaurantService.MarkFiscalized(distribution.Select(x => (x.Item1, x.Item2)));
                    foreach (var p in pending) p.FiscalDocNo = res.DocumentNo;
                    // Saved before closing, so the fiscal marks persist even if CloseOrderAsync
                    // then throws.
                    await db.SaveChangesAsync();
                    FileLogger.Write("Restaurant", "fiscal", "Tamamlama fişi yazıldı: " + fiscalDocNo);
                }
            }

            // fiscalDocNo is null when the device path was skipped.
            await service.CloseOrderAsync(orderId, username, fiscalDocNo);
            return new CloseResult(true, null);
        }
        catch (EkoValidationException vex)
        {
            // Validation messages are shown as they are, while other exceptions are logged in full
            // behind a generic message.
            return new CloseResult(false, vex.Message);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "close-error", ex.ToString());
            return new CloseResult(false, "Adisyon kapatılamadı.");
        }
    }
}
