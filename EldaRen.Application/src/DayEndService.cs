/*
 * Builds a summary record for one calendar day from the stored sales and payments and saves it
 * inside a transaction. TakeAsync reads the day's sales and payments without tracking, sorts sales
 * by status, totals them and writes the figures into the existing DayEnd row for that day or a new
 * one, so taking the same day again overwrites its figures. ListAsync and GetAsync read stored
 * summaries, and MarkZAsync stamps a status and time on one.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

public sealed class DayEndService
{
    private readonly EkoDbContext _db;

    public DayEndService(EkoDbContext db) => _db = db;

    public async Task<DayEnd> TakeAsync(DateTime day, string username, CancellationToken ct = default)
    {
        var d = day.Date;
        var takenAt = DateTime.Now;
        // The window runs from midnight of the given day up to now or the day's own end,
        // whichever comes first.
        var end = takenAt < d.AddDays(1) ? takenAt : d.AddDays(1); // sadece şu ana kadar olanlar

        var sales = await _db.Sales.AsNoTracking()
            .Where(s => s.OccurredAt >= d && s.OccurredAt < end).ToListAsync(ct).ConfigureAwait(false);

        var done = sales.Where(s => s.Status == "COMPLETED").ToList();
        var returns = sales.Where(s => s.Status == "RETURN").ToList();
        // Any status other than COMPLETED or RETURN counts as cancelled, whatever its value.
        var cancelled = sales.Where(s => s.Status != "COMPLETED" && s.Status != "RETURN").ToList();

        // Payments are windowed by their own OccurredAt, not their sale's, and only those tied to
        // completed or returned sales are loaded.
        var payments = await _db.Payments.AsNoTracking()
            .Where(p => p.Sale != null && (p.Sale.Status == "COMPLETED" || p.Sale.Status == "RETURN")
                     && p.OccurredAt >= d && p.OccurredAt < end)
            .ToListAsync(ct).ConfigureAwait(false);

        await using var tx = await _db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // Looking up by day makes a retake update the same row instead of adding a second one.
            var entity = await _db.DayEnds.FirstOrDefaultAsync(x => x.Day == d, ct).ConfigureAwait(false);
            if (entity is null)
            {
                entity = new DayEnd { Day = d };
                _db.DayEnds.Add(entity);
            }

            entity.CreatedAt = takenAt;
            entity.CreatedBy = username;
            entity.SaleCount = done.Count;
            entity.CancelledCount = cancelled.Count;
            entity.ReturnCount = returns.Count;

            // Return sales are added to completed sales here, not subtracted.
            entity.GrossTotal = R2(done.Sum(s => s.GrossSubtotal) + returns.Sum(s => s.GrossSubtotal));
            entity.DiscountTotal = R2(done.Sum(s => s.DiscountTotal) + returns.Sum(s => s.DiscountTotal));
            entity.TaxTotal = R2(done.Sum(s => s.TaxTotal) + returns.Sum(s => s.TaxTotal));
            entity.GrandTotal = R2(done.Sum(s => s.GrandTotal) + returns.Sum(s => s.GrandTotal));
            entity.ReturnTotal = R2(returns.Sum(s => s.GrandTotal));

            entity.CashTotal = NetPaymentTotal(payments, p => p.Method == "CASH");
            entity.CardTotal = NetPaymentTotal(payments, p => p.Method == "CARD");
            entity.OtherTotal = NetPaymentTotal(payments, p => p.Method != "CASH" && p.Method != "CARD" && p.Method != "VERESIYE");
            // Credit nets refunds against it, like the other methods.
            entity.CreditTotal = NetPaymentTotal(payments, p => p.Method == "VERESIYE");
            // Change is summed over every loaded payment, refunds included, with no method filter.
            entity.ChangeTotal = R2(payments.Sum(p => p.ChangeAmount));
            entity.CancelledTotal = R2(cancelled.Sum(s => s.GrandTotal));

            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Report", "dayend", $"Gün sonu paketlendi: {d:dd.MM.yyyy} 00:00:00–{takenAt:HH:mm:ss} ({entity.GrandTotal:N2} TL).");
            return entity;
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner exception of the one rethrown.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Report", "dayend-error", ex.ToString());
            throw new InvalidOperationException("Gün sonu alınamadı.", ex);
        }
    }

    /// <summary>
    /// Newest day first, capped at 365 rows.
    /// </summary>
    public Task<List<DayEnd>> ListAsync(CancellationToken ct = default) =>
        _db.DayEnds.AsNoTracking().OrderByDescending(x => x.Day).Take(365).ToListAsync(ct);

    /// <summary>
    /// Unlike ListAsync this query is tracked, so changes to the result can be saved through the
    /// same context.
    /// </summary>
    public Task<DayEnd?> GetAsync(int id, CancellationToken ct = default) =>
        _db.DayEnds.FirstOrDefaultAsync(x => x.Id == id, ct);

    public async Task MarkZAsync(int id, string status, CancellationToken ct = default)
    {
        var e = await _db.DayEnds.FindAsync(new object[] { id }, ct).ConfigureAwait(false);
        // An unknown id is ignored without error.
        if (e is null) return;
        e.ZStatus = status;
        e.ZTakenAt = DateTime.Now;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal R2(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Refunds are subtracted from non-refund payments of the same method: payments of 100 and
    /// 20.50 with a refund of 30 give 90.50.
    /// </summary>
    internal static decimal NetPaymentTotal(IEnumerable<Payment> ps, Func<Payment, bool> match) =>
        R2(ps.Where(p => match(p) && !p.IsRefund).Sum(p => p.Amount)
         - ps.Where(p => match(p) && p.IsRefund).Sum(p => p.Amount));
}
