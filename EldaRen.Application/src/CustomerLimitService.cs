/*
 * Records customer credit-limit top-up vouchers and lets callers page through and inspect them.
 * SearchAsync filters vouchers by a day range and optional text, and LinesAsync expands one
 * voucher into its customer lines. CreateAsync writes a voucher inside one transaction, numbering
 * it through NextVoucherNoAsync's stored counter, raising each customer's limit balance and credit
 * limit, and logging limit movements and an audit entry. All database work goes through the single
 * injected context.
 */
namespace EldaRen.Application;

using System.Linq;
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

public sealed class CustomerLimitService
{
    private readonly EkoDbContext db;
    public CustomerLimitService(EkoDbContext db) { this.db = db; }

    public sealed record VoucherRow(int Id, string VoucherNo, DateTime OccurredAt, string? Username, decimal TotalAmount, int LineCount);

    public async Task<PagedResult<VoucherRow>> SearchAsync(DateTime? from, DateTime? to, string? query, int page, int pageSize, CancellationToken ct = default)
    {
        // A page below 1 becomes 1, and the page size is clamped to 10..500, so 0 becomes 10 and
        // 1000 becomes 500.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 500);
        // Missing bounds default to the last 30 days up to today, and times are dropped so whole
        // days are compared.
        var end = (to ?? DateTime.Today).Date; var start = (from ?? DateTime.Today.AddDays(-30)).Date;
        if (end < start) { (start, end) = (end, start); }
        // The upper bound is the next midnight, so to = 5 Mar 14:00 covers everything before 6 Mar
        // 00:00, including all of the end day.
        var endExcl = end.AddDays(1);
        var q = db.CustomerLimitVouchers.AsNoTracking().Include(v => v.Items).Where(v => v.OccurredAt >= start && v.OccurredAt < endExcl);
        // Both sides are upper-cased so the match ignores case, and a voucher matches on its own
        // number or on any line's customer name.
        if (!string.IsNullOrWhiteSpace(query)) { var s = query.Trim().ToUpperInvariant(); q = q.Where(v => v.VoucherNo.ToUpper().Contains(s) || v.Items.Any(i => i.CustomerName.ToUpper().Contains(s))); }
        // The count is taken before paging, so the total covers every match and not just one page.
        var total = await q.CountAsync(ct).ConfigureAwait(false);
        // The Id tie-break keeps the order stable across pages, and page 3 with size 50 skips the
        // first 100 rows.
        var rows = await q.OrderByDescending(v => v.OccurredAt).ThenByDescending(v => v.Id).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct).ConfigureAwait(false);
        return new PagedResult<VoucherRow>(rows.Select(v => new VoucherRow(v.Id, v.VoucherNo, v.OccurredAt, v.Username, v.TotalAmount, v.Items.Count)).ToList(), total, page, pageSize);
    }

    public sealed record VoucherLineRow(int CustomerId, string CustomerCode, string CustomerName, decimal Amount);

    public async Task<List<VoucherLineRow>> LinesAsync(int voucherId, CancellationToken ct = default)
    {
        var items = await db.CustomerLimitItems.AsNoTracking().Where(i => i.VoucherId == voucherId).ToListAsync(ct).ConfigureAwait(false);
        var ids = items.Select(i => i.CustomerId).ToList();
        // Codes are read from the current customers, while names come from the stored lines, and a
        // customer that no longer exists shows "-".
        var codes = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Code, ct).ConfigureAwait(false);
        return items.Select(i => new VoucherLineRow(i.CustomerId, codes.TryGetValue(i.CustomerId, out var cd) ? cd : "-", i.CustomerName, i.Amount)).ToList();
    }

    public async Task<CustomerLimitVoucher> CreateAsync(IReadOnlyList<(int customerId, decimal amount)> lines, string? username, string? note = null, CancellationToken ct = default)
    {
        // These checks run before the transaction opens, so invalid input touches nothing.
        if (lines == null || lines.Count == 0) { throw new EkoValidationException("Fişte müşteri yok."); }
        if (lines.Count > 500) { throw new EkoValidationException("Tek fişte en fazla 500 satır olabilir."); }
        if (lines.Any(l => l.amount <= 0m)) { throw new EkoValidationException("Limit tutarı sıfırdan büyük olmalı."); }
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // The counter change is saved by the first SaveChanges below, inside the transaction,
            // so a rollback also returns the number.
            var voucherNo = await NextVoucherNoAsync(ct).ConfigureAwait(false);
            var now = DateTime.Now;
            var voucher = new CustomerLimitVoucher
            {
                VoucherNo = voucherNo,
                OccurredAt = now,
                Username = string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
                TotalAmount = MoneyCalculationService.Round(lines.Sum(l => l.amount)),
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
            };
            db.CustomerLimitVouchers.Add(voucher);
            // This first save runs so that voucher.Id holds the key that each line item below
            // refers to.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            foreach (var (customerId, amount) in lines)
            {
                // A missing or inactive customer aborts the whole voucher, and the transaction
                // discards everything written so far.
                var cust = await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct).ConfigureAwait(false) ?? throw new EkoValidationException("Müşteri bulunamadı.");
                if (!cust.IsActive) { throw new EkoValidationException("Müşteri pasif: " + cust.Name); }
                var a = MoneyCalculationService.Round(amount);
                db.CustomerLimitItems.Add(new CustomerLimitItem { VoucherId = voucher.Id, CustomerId = cust.Id, CustomerName = cust.Name, Amount = a });
                // Each line adds the same rounded amount to both the available balance and the
                // credit limit.
                cust.LimitBalance = MoneyCalculationService.Round(cust.LimitBalance + a);
                cust.CreditLimit = MoneyCalculationService.Round(cust.CreditLimit + a);
                cust.Version++;
                db.CustomerLimitMoves.Add(new CustomerLimitMove { CustomerId = cust.Id, OccurredAt = now, Kind = "YUKLEME", Amount = a, ReferenceType = "LIMIT_FIS", ReferenceNo = voucherNo, Description = "Limit yükleme " + voucherNo });
            }
            db.AuditLogs.Add(new AuditLog { OccurredAt = now, Category = "Limit", Action = "voucher", Detail = $"{voucherNo} {voucher.TotalAmount:N2}", Username = username });
            // The second save writes the items, the customer changes, the moves and the audit row
            // together, before the commit.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The file log is written only after the commit has succeeded.
            FileLogger.Write("Limit", "voucher", $"{voucherNo} kaydedildi ({voucher.TotalAmount:N2})");
            return voucher;
        }
        catch (EkoValidationException) { await tx.RollbackAsync(ct).ConfigureAwait(false); throw; }
        catch (Exception ex) { await tx.RollbackAsync(ct).ConfigureAwait(false); FileLogger.Write("Limit", "voucher-error", ex.ToString()); throw new InvalidOperationException("Limit fişi kaydedilemedi. İşlem veritabanına yazılmadı.", ex); }
    }

    private async Task<string> NextVoucherNoAsync(CancellationToken ct)
    {
        var s = await db.Settings.FindAsync(new object[] { "counter.limit" }, ct).ConfigureAwait(false);
        // A missing or non-numeric counter restarts from 0, so the first voucher becomes L000001.
        var n = s == null ? 0 : (int.TryParse(s.Value, out var v) ? v : 0);
        n++;
        if (s == null) { db.Settings.Add(new AppSetting { Key = "counter.limit", Value = n.ToString() }); } else { s.Value = n.ToString(); }
        // The number is zero-padded to six digits, so 42 gives L000042.
        return $"L{n:000000}";
    }
}
