/*
 * Builds the report tables for a retail back office. Most public methods read entities from
 * EkoDbContext without tracking and filter them by period, status, product filter or free text.
 * Each turns the result into a DataTable with Turkish column headings plus label/value summary
 * pairs, wrapped in a ReportResult. Date-bounded reports use Range to turn the period into whole
 * days and InRange to test dates against an end that falls one day after the last date. Product
 * filters are either resolved once into an id set through MatchingIdsAsync or applied to the query
 * through ProductService.ApplyProductFilter. Money values pass through R2 before display.
 */
using EldaRen.Core;
using EldaRen.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EldaRen.Application;

/// <summary>
/// Raporlar. Tüm sorgular burada.
/// Satış raporları yalnız TAMAMLANMIŞ fişleri sayar; iptaller
/// ayrı satırda gösterilir, ciroya girmez.
/// </summary>
public sealed class ReportService
{
    /// <summary>
    /// The injected context is the only state the service holds. Every query here uses
    /// AsNoTracking, so loaded entities are not change-tracked and nothing is saved back.
    /// </summary>
    private readonly EkoDbContext db;
    public ReportService(EkoDbContext db) => this.db = db;

    /// <summary>
    /// A missing start defaults to 30 days before today and a missing end defaults to today. Both
    /// bounds are cut to midnight. For example, a start of day D at 14:30 with no end gives f = D
    /// 00:00 and t = today 00:00.
    /// </summary>
    private static (DateTime f, DateTime t) Range(DateTime? from, DateTime? to)
    {
        var f = (from ?? DateTime.Today.AddDays(-30)).Date;
        var t = (to ?? DateTime.Today).Date;
        // Reversed bounds are swapped rather than rejected, so a start of day 5 and an end of day
        // 2 become f = day 2 and t = day 5, and the report still returns data.
        if (t < f) (f, t) = (t, f);
        return (f, t);
    }

    /// <summary>
    /// The start is inclusive and the end is exclusive at midnight after t, so the whole last day
    /// counts. With f = t = D, 23:59 on D is inside but 00:00 on D+1 is not.
    /// </summary>
    private static bool InRange(DateTime d, DateTime f, DateTime t)
        => d >= f && d < t.AddDays(1);

    /// <summary>
    /// Ürün filtresi etkinse kriter özeti metni; değilse boş metin.
    /// </summary>
    private static string FilterNote(ProductFilter? filter)
        => filter is not null && !filter.IsEmpty ? $"Kriter: {filter.Summary()}" : string.Empty;

    /// <summary>
    /// Filtrenin eşleştirdiği ürün ID'leri — null dönerse ürüne kısıt yok.
    /// </summary>
    private async Task<HashSet<int>?> MatchingIdsAsync(ProductFilter? filter, CancellationToken ct)
    {
        // Null means "no product restriction", and callers test ids is null before Contains. A
        // null or empty filter therefore admits every product, while a non-empty filter that
        // matches nothing returns an empty set and excludes every line.
        if (filter is null || filter.IsEmpty) return null;
        // Only ids are fetched. A HashSet keeps the later in-memory Contains checks cheap when the
        // report filters thousands of lines.
        return (await ProductService.ApplyProductFilter(db.Products.AsNoTracking(), filter)
            .Select(p => p.Id)
            .ToListAsync(ct).ConfigureAwait(false))
            .ToHashSet();
    }

    /// <summary>Satış özeti — gün bazlı döküm + iptal sayacı.</summary>
    public async Task<ReportResult> SalesSummaryAsync(DateTime? from, DateTime? to, CancellationToken ct = default)
    {
        var (f, t) = Range(from, to);
        // All sales are loaded and split in memory. Completed sales count toward turnover;
        // cancelled sales are counted in the "İptal" line and returns in neither.
        var all = await db.Sales.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // Status is compared as exact strings. Both lists use the same period, so cancelled sales
        // outside the range do not appear in the "İptal" line either.
        var sales = all.Where(s => s.Status == "COMPLETED" && InRange(s.OccurredAt, f, t)).ToList();
        var voided = all.Where(s => s.Status == "CANCELLED" && InRange(s.OccurredAt, f, t)).ToList();

        // Rows.Add takes values by position, so each Rows.Add call below must list its values in
        // the same order as these columns.
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Tarih", typeof(string));
        dt.Columns.Add("Satış", typeof(int));
        dt.Columns.Add("Ciro", typeof(decimal));
        dt.Columns.Add("KDV", typeof(decimal));
        dt.Columns.Add("Ort. Sepet", typeof(decimal));

        // Grouping by OccurredAt.Date gives one row per calendar day that has completed sales, in
        // ascending order. Days without sales get no row at all.
        foreach (var g in sales.GroupBy(s => s.OccurredAt.Date).OrderBy(g => g.Key))
        {
            // The daily turnover is rounded first, and the average basket is derived from that
            // rounded figure. For example, 3 sales totalling 100.00 give an average of 33.33.
            var ciro = R2(g.Sum(s => s.GrandTotal));
            dt.Rows.Add(g.Key.ToString("dd.MM.yyyy"), g.Count(), ciro,
                R2(g.Sum(s => s.TaxTotal)),
                g.Count() > 0 ? R2(ciro / g.Count()) : 0m);
        }

        // Summary figures are summed over all sales in the period and rounded once. Because of
        // this, they can differ by a cent from the sum of the rounded daily rows.
        var total = R2(sales.Sum(s => s.GrandTotal));
        // "Net" is gross subtotal minus discount minus tax, summed over sales. For example, gross
        // 118, discount 0 and tax 18 give a net of 100. The "İptal" pair shows both the count and
        // the summed grand total of cancelled sales.
        return new ReportResult("Satış Raporu", dt, new (string, string)[]
        {
            ("Satış adedi", sales.Count.ToString()),
            ("Ciro", $"{total:N2} TL"),
            ("İskonto", $"{R2(sales.Sum(s => s.DiscountTotal)):N2} TL"),
            ("KDV", $"{R2(sales.Sum(s => s.TaxTotal)):N2} TL"),
            ("Net", $"{R2(sales.Sum(s => s.GrossSubtotal - s.DiscountTotal - s.TaxTotal)):N2} TL"),
            ("Ort. sepet", $"{(sales.Count > 0 ? R2(total / sales.Count) : 0m):N2} TL"),
            ("İptal", $"{voided.Count} adet / {R2(voided.Sum(s => s.GrandTotal)):N2} TL")
        });
    }

    /// <summary>
    /// Ürün satış raporu — ürün bazlı, satılan miktara göre sıralı.
    /// Ürün filtresi ve serbest metin aramasıyla daraltılabilir.
    /// </summary>
    public async Task<ReportResult> ProductSalesAsync(DateTime? from, DateTime? to, string? query, ProductFilter? filter = null, CancellationToken ct = default)
    {
        var (f, t) = Range(from, to);
        // The id set is resolved before the item query, so the product filter is applied in memory
        // together with the date test.
        var ids = await MatchingIdsAsync(filter, ct).ConfigureAwait(false);
        // Only items of COMPLETED sales that have a Sale are fetched, as a projection of the
        // needed fields. The period and product-id filters run in memory after the load.
        var rows = (await db.SaleItems.AsNoTracking()
            .Where(i => i.Sale != null && i.Sale.Status == "COMPLETED")
            .Select(i => new { i.ProductId, i.ProductName, i.Quantity, i.LineTotal, SaleDate = i.Sale!.OccurredAt })
            .ToListAsync(ct).ConfigureAwait(false))
            .Where(i => InRange(i.SaleDate, f, t)
                        && (ids is null || ids.Contains(i.ProductId)))
            .ToList();
        // Free text is trimmed and matched against the product name only, with an ordinal
        // case-insensitive test. A blank or whitespace-only query leaves the rows unchanged.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var q = query.Trim();
            rows = rows.Where(r => r.ProductName.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Main group and subgroup are loaded only for product ids that remain in rows. A product
        // missing from the table is shown with "-" in both columns.
        var products = await db.Products.AsNoTracking()
            .Where(p => rows.Select(r => r.ProductId).Distinct().Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.MainGroup, p.SubGroup }, ct).ConfigureAwait(false);
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Ürün", typeof(string));
        dt.Columns.Add("Ana Grup", typeof(string));
        dt.Columns.Add("Alt Grup", typeof(string));
        dt.Columns.Add("Miktar", typeof(decimal));
        dt.Columns.Add("Ciro", typeof(decimal));
        // Groups are keyed on both id and name, so one product sold under two different names
        // gives two rows. Groups are ordered by total quantity, highest first.
        foreach (var g in rows.GroupBy(r => new { r.ProductId, r.ProductName })
                              .OrderByDescending(g => g.Sum(x => x.Quantity)))
        {
            // When the id is not found, TryGetValue leaves p null, which drives the "-" fallbacks
            // on the next line.
            products.TryGetValue(g.Key.ProductId, out var p);
            dt.Rows.Add(g.Key.ProductName, p?.MainGroup ?? "-", p?.SubGroup ?? "-", R2(g.Sum(x => x.Quantity)),
                R2(g.Sum(x => x.LineTotal)));
        }
        // "Çeşit" counts table rows, meaning id/name pairs. The quantity and turnover totals are
        // summed from the unrounded item rows.
        var note = FilterNote(filter);
        return new ReportResult("Ürün Satış Raporu", dt, new (string, string)[]
        {
            ("Çeşit", dt.Rows.Count.ToString()),
            ("Toplam miktar", $"{R2(rows.Sum(r => r.Quantity)):N2}"),
            ("Toplam ciro", $"{R2(rows.Sum(r => r.LineTotal)):N2} TL"),
            ("Kriter", note.Length == 0 ? "-" : note)
        });
    }

    /// <summary>Stok raporu — güncel (point-in-time) durum.</summary>
    public async Task<ReportResult> StockReportAsync(string? query, bool onlyCritical, ProductFilter? filter = null, CancellationToken ct = default)
    {
        // Unlike ProductSalesAsync, the filter and the search are composed into the database
        // query. Here the search matches either the product code or the product name.
        var q = ProductService.ApplyProductFilter(db.Products.AsNoTracking().AsQueryable(), filter);
        if (!string.IsNullOrWhiteSpace(query))
        {
            var t = query.Trim();
            q = q.Where(p => p.Code.Contains(t) || p.Name.Contains(t));
        }
        // All matching products are loaded, ordered by name, with no row cap; StockOnHandAsync
        // caps at 5000.
        var products = await q.OrderBy(p => p.Name).ToListAsync(ct).ConfigureAwait(false);

        var dt = new System.Data.DataTable();
        dt.Columns.Add("Kod", typeof(string));
        dt.Columns.Add("Ürün", typeof(string));
        dt.Columns.Add("Ana Grup", typeof(string));
        dt.Columns.Add("Alt Grup", typeof(string));
        dt.Columns.Add("Özel Kod", typeof(string));
        dt.Columns.Add("Miktar", typeof(decimal));
        dt.Columns.Add("Min.", typeof(decimal));
        dt.Columns.Add("Birim Maliyet", typeof(decimal));
        dt.Columns.Add("Stok Değeri", typeof(decimal));
        dt.Columns.Add("Durum", typeof(string));

        // The totals are accumulated only for products kept in the table. With onlyCritical set,
        // the stock value and the negative count therefore cover critical products only.
        decimal stockValue = 0; int critical = 0, negative = 0;
        foreach (var p in products)
        {
            // When a minimum stock is set (above zero), a quantity at or below it is critical.
            // With no minimum, only negative stock is critical. Examples: Min 5 and quantity 5 is
            // critical; Min 0 and quantity 0 is not; Min 0 and quantity -1 is.
            var isCrit = p.MinStock > 0 ? p.StockQuantity <= p.MinStock : p.StockQuantity < 0;
            if (onlyCritical && !isCrit) continue;
            // Maliyet esası: ortalama maliyet varsa o, yoksa alış fiyatı.
            var cost = p.AverageCost > 0 ? p.AverageCost : p.BuyPrice;
            // Negative stock gives a negative value that lowers the total. For example, quantity
            // -2 at cost 10 adds -20.
            var value = R2(p.StockQuantity * cost);
            stockValue += value;
            if (isCrit) critical++;
            // Negative stock is counted separately from critical stock. A product with Min 5 and
            // quantity -1 is counted in both.
            if (p.StockQuantity < 0) negative++;
            // The special codes are joined with "/" and blank ones are skipped. An inactive
            // product is shown as "Pasif" even when it is critical, yet it is still counted as
            // critical. Unit cost is kept to four decimals.
            dt.Rows.Add(p.Code, p.Name, p.MainGroup ?? "-", p.SubGroup ?? "-",
                string.Join("/", new[] { p.SpecialCode1, p.SpecialCode2, p.SpecialCode3 }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
                R2(p.StockQuantity), R2(p.MinStock), R4(cost), value,
                !p.IsActive ? "Pasif" : isCrit ? "KRİTİK" : "Normal");
        }

        var note = FilterNote(filter);
        return new ReportResult("Stok Raporu", dt, new (string, string)[]
        {
            ("Çeşit", dt.Rows.Count.ToString()),
            ("Stok değeri", $"{R2(stockValue):N2} TL (maliyet üzerinden)"),
            ("Kritik", critical.ToString()),
            ("Negatif", negative.ToString()),
            ("Kriter", note.Length == 0 ? "-" : note)
        });
    }

    /// <summary>Cari raporu — bakiye durumu.</summary>
    public async Task<ReportResult> CustomerReportAsync(string? query, CancellationToken ct = default)
    {
        // Free text matches customer code or name inside the database query.
        var q = db.Customers.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(query))
        {
            var t = query.Trim();
            q = q.Where(c => c.Code.Contains(t) || c.Name.Contains(t));
        }
        var customers = await q.OrderBy(c => c.Name).ToListAsync(ct).ConfigureAwait(false);
        // Every customer transaction is loaded regardless of the search. Each customer below then
        // scans the whole list in memory for its own entries.
        var txs = await db.CustomerTransactions.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);

        var dt = new System.Data.DataTable();
        dt.Columns.Add("Kod", typeof(string));
        dt.Columns.Add("Cari", typeof(string));
        dt.Columns.Add("Telefon", typeof(string));
        dt.Columns.Add("Borç", typeof(decimal));
        dt.Columns.Add("Alacak", typeof(decimal));
        dt.Columns.Add("Bakiye", typeof(decimal));
        dt.Columns.Add("Limit", typeof(decimal));

        foreach (var c in customers)
        {
            // The debit and credit columns sum transactions whose Direction is "BORC" or "ALACAK";
            // any other direction is ignored. "Bakiye" shows the stored Balance field and is not
            // computed from these sums.
            var mine = txs.Where(m => m.CustomerId == c.Id);
            dt.Rows.Add(c.Code, c.Name, c.Phone ?? string.Empty,
                R2(mine.Where(m => m.Direction == "BORC").Sum(m => m.Amount)),
                R2(mine.Where(m => m.Direction == "ALACAK").Sum(m => m.Amount)),
                R2(c.Balance), R2(c.CreditLimit));
        }
        // The total balance is summed over the listed customers only, so a search narrows it too.
        return new ReportResult("Cari Raporu", dt, new (string, string)[]
        {
            ("Cari sayısı", dt.Rows.Count.ToString()),
            ("Toplam bakiye", $"{R2(customers.Sum(c => c.Balance)):N2} TL")
        });
    }

    /// <summary>
    /// Kasa raporu — tamamlanan ve iade fişlerinin tahsilat dökümü
    /// (<see cref="Payment"/>'tan), ödeme yöntemine göre.
    /// </summary>
    public async Task<ReportResult> CashReportAsync(DateTime? from, DateTime? to, CancellationToken ct = default)
    {
        var (f, t) = Range(from, to);
        // Only payments whose sale is COMPLETED or RETURN are loaded. The period is then tested in
        // memory against the payment's own OccurredAt, not the sale date.
        var all = await db.Payments.AsNoTracking()
            .Where(p => p.Sale != null && (p.Sale.Status == "COMPLETED" || p.Sale.Status == "RETURN"))
            .ToListAsync(ct).ConfigureAwait(false);
        var rows = all.Where(p => InRange(p.OccurredAt, f, t)).ToList();

        var dt = new System.Data.DataTable();
        dt.Columns.Add("Yöntem", typeof(string));
        dt.Columns.Add("Adet", typeof(int));
        dt.Columns.Add("Tutar", typeof(decimal));
        // There is one row per payment method, ordered by the raw amount sum, highest first. Known
        // codes are mapped to Turkish labels and unknown codes are shown as they are. The amount
        // column comes from DayEndService.NetPaymentTotal with a predicate that accepts every
        // payment.
        foreach (var g in rows.GroupBy(p => p.Method).OrderByDescending(g => g.Sum(x => x.Amount)))
            dt.Rows.Add(
                g.Key switch { "CASH" => "Nakit", "CARD" => "Kart", "LIMIT" => "Limit", "VERESIYE" => "Veresiye (tahsil yok)", _ => g.Key },
                g.Count(), DayEndService.NetPaymentTotal(g, _ => true));

        // "Tahsilat" excludes veresiye payments and refund payments, and refunds are summed
        // separately under "İade". For example, cash 100, card 50 and a refunded cash payment of
        // 20 give a tahsilat of 150 and an iade of 20. "Veresiye" sums every VERESIYE payment, and
        // "Para üstü" sums ChangeAmount over all rows.
        var tahsilat = R2(rows.Where(p => p.Method != "VERESIYE" && !p.IsRefund).Sum(p => p.Amount));
        var iade = R2(rows.Where(p => p.IsRefund).Sum(p => p.Amount));
        return new ReportResult("Kasa Raporu", dt, new (string, string)[]
        {
            ("Tahsilat", $"{tahsilat:N2} TL"),
            ("İade", $"{iade:N2} TL"),
            ("Veresiye", $"{R2(rows.Where(p => p.Method == "VERESIYE").Sum(p => p.Amount)):N2} TL"),
            ("Para üstü", $"{R2(rows.Sum(p => p.ChangeAmount)):N2} TL")
        });
    }

    /// <summary>
    /// Fiş raporu — dönem içindeki satış fişleri, fiş bazlı (en fazla 5000).
    /// </summary>
    /// <param name="status">"COMPLETED" / "CANCELLED" / "RETURN", null = tüm durumlar</param>
    /// <param name="method">"CASH"/"CARD"/"OTHER"/"VERESIYE"/"LIMIT" — o yöntemle tahsilatı olan fişler, null = tüm yöntemler</param>
    /// <param name="query">serbest metin — fiş no / müşteri</param>
    public async Task<ReportResult> SaleReceiptsAsync(DateTime? from, DateTime? to,
        string? method, string? status, string? query, CancellationToken ct = default)
    {
        var (f, t) = Range(from, to);
        // The exclusive end bound is midnight after the last day. Here the period test is
        // translated into the database query instead of running through InRange in memory.
        var end = t.AddDays(1);

        // Customer and Payments are included because the loop below reads customer names and
        // payment methods.
        var q = db.Sales.AsNoTracking()
            .Include(s => s.Customer)
            .Include(s => s.Payments)
            .Where(s => s.OccurredAt >= f && s.OccurredAt < end);
        // Only the three known status values narrow the query. Null or any other string lists
        // every status.
        if (status is "COMPLETED" or "CANCELLED" or "RETURN")
            q = q.Where(s => s.Status == status);
        // A receipt matches when any of its payments uses the method. A split cash-and-card
        // receipt therefore appears under both CASH and CARD, and an unknown method applies no
        // filter.
        if (method is "CASH" or "CARD" or "OTHER" or "VERESIYE" or "LIMIT")
            q = q.Where(s => s.Payments.Any(p => p.Method == method));
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Both the query and the compared columns are upper-cased, so "abc" finds receipt
            // "ABC-1". The match covers the receipt number or, when a customer is attached, the
            // customer name.
            var x = query.Trim().ToUpperInvariant();
            q = q.Where(s => s.ReceiptNumber.ToUpper().Contains(x)
                || (s.Customer != null && s.Customer.Name.ToUpper().Contains(x)));
        }

        // Receipts are ordered newest first, with Id as the tie-breaker. Only the newest 5000 are
        // loaded, and the summary counts only those.
        var rows = await q.OrderByDescending(s => s.OccurredAt).ThenByDescending(s => s.Id)
            .Take(5000).ToListAsync(ct).ConfigureAwait(false);

        var dt = new System.Data.DataTable();
        dt.Columns.Add("Fiş No", typeof(string));
        dt.Columns.Add("Tarih", typeof(string));
        dt.Columns.Add("Müşteri", typeof(string));
        dt.Columns.Add("Ödeme", typeof(string));
        dt.Columns.Add("Tutar", typeof(decimal));
        dt.Columns.Add("Belge No", typeof(string));
        dt.Columns.Add("Durum", typeof(string));
        foreach (var s in rows)
        {
            // Each method is listed once, joined with "+" in the order it first appears among the
            // payments. For example, cash, card, cash gives "Nakit+Kart".
            var pay = string.Join("+", s.Payments.GroupBy(p => p.Method)
                .Select(g => g.Key switch { "CASH" => "Nakit", "CARD" => "Kart", "OTHER" => "Diğer", "VERESIYE" => "Veresiye", "LIMIT" => "Limit", _ => g.Key }));
            dt.Rows.Add(s.ReceiptNumber, s.OccurredAt.ToString("dd.MM.yyyy HH:mm"),
                s.Customer?.Name ?? "-", pay, R2(s.GrandTotal), s.FiscalDocumentNo ?? "-",
                s.Status switch { "COMPLETED" => "Tamamlanan", "CANCELLED" => "İptal", "RETURN" => "İade", _ => s.Status });
        }
        // "İptal" is the remainder: every loaded row that is neither COMPLETED nor RETURN. For
        // example, 10 rows with 7 completed and 2 returned give 1.
        var completed = rows.Where(s => s.Status == "COMPLETED").ToList();
        var returned = rows.Where(s => s.Status == "RETURN").ToList();
        return new ReportResult("Satış Fişleri", dt, new (string, string)[]
        {
            ("Fiş adedi", rows.Count.ToString()),
            ("Satış toplam", $"{R2(completed.Sum(s => s.GrandTotal)):N2} TL"),
            ("İade", $"{returned.Count} adet / {R2(returned.Sum(s => s.GrandTotal)):N2} TL"),
            ("İptal", $"{rows.Count - completed.Count - returned.Count} adet")
        });
    }

    /// <summary>
    /// Fatura raporu — dönem içindeki faturalar (alış/satış), fatura bazlı.
    /// </summary>
    public async Task<ReportResult> InvoiceReportAsync(DateTime? from, DateTime? to, string? direction, CancellationToken ct = default)
    {
        var (f, t) = Range(from, to);
        // Customer is included so the table can show the customer name, with "-" when none is
        // attached.
        var q = db.Invoices.AsNoTracking().Include(i => i.Customer).AsQueryable();
        // Only "PURCHASE" or "SALES" narrows by direction; anything else lists both directions.
        // The period test runs in memory after the load.
        if (direction is "PURCHASE" or "SALES")
            q = q.Where(i => i.Direction == direction);
        var all = await q.ToListAsync(ct).ConfigureAwait(false);
        var rows = all.Where(i => InRange(i.OccurredAt, f, t)).OrderByDescending(i => i.OccurredAt).ToList();

        var dt = new System.Data.DataTable();
        dt.Columns.Add("Fatura No", typeof(string));
        dt.Columns.Add("Yön", typeof(string));
        dt.Columns.Add("Tarih", typeof(string));
        dt.Columns.Add("Müşteri", typeof(string));
        dt.Columns.Add("Tutar", typeof(decimal));
        dt.Columns.Add("Durum", typeof(string));
        // Any direction other than SALES is shown as "Alış", and any status other than OPEN is
        // shown as "İptal".
        foreach (var i in rows)
            dt.Rows.Add(i.InvoiceNumber, i.Direction == "SALES" ? "Satış" : "Alış",
                i.OccurredAt.ToString("dd.MM.yyyy"), i.Customer?.Name ?? "-",
                R2(i.GrandTotal), i.Status == "OPEN" ? "Açık" : "İptal");
        // The direction totals sum every listed invoice, whatever its status.
        return new ReportResult("Fatura Raporu", dt, new (string, string)[]
        {
            ("Fatura adedi", rows.Count.ToString()),
            ("Satış toplam", $"{R2(rows.Where(i => i.Direction == "SALES").Sum(i => i.GrandTotal)):N2} TL"),
            ("Alış toplam", $"{R2(rows.Where(i => i.Direction == "PURCHASE").Sum(i => i.GrandTotal)):N2} TL")
        });
    }

    /// <summary>
    /// Karlılık raporu — ürün bazında brüt kâr. Net satış (KDV hariç) − maliyet:
    ///   • Perakende kalemi: tamamlanmış satış fişlerinin kalemleri.
    ///   • Fatura kalemi: açık satış faturalarının kalemleri.
    /// Kalemde satış anı maliyeti (UnitCost) varsa o kullanılır; yoksa
    /// ürünün güncel ortalama maliyeti ya da alış fiyatıyla "Tahmini" hesaplanır.
    /// </summary>
    public async Task<ReportResult> ProfitReportAsync(DateTime? from, DateTime? to, string? channel, ProductFilter? filter = null, CancellationToken ct = default)
    {
        // Every product is loaded into a dictionary, independent of the filter, so Costed can look
        // up fallback costs for any line.
        var (f, t) = Range(from, to);
        var products = await db.Products.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, ct).ConfigureAwait(false);
        var ids = await MatchingIdsAsync(filter, ct).ConfigureAwait(false);

        // Retail lines come from COMPLETED sales and invoice lines from OPEN invoices with
        // direction SALES. Both are loaded in full and then filtered by period and product ids in
        // memory.
        var retail = await db.SaleItems.AsNoTracking()
            .Where(i => i.Sale != null && i.Sale.Status == "COMPLETED")
            .Select(i => new { i.ProductId, i.ProductName, i.Quantity, i.LineTotal, i.TaxAmount, i.UnitCost, Date = i.Sale!.OccurredAt })
            .ToListAsync(ct).ConfigureAwait(false);
        var invoiced = await db.InvoiceItems.AsNoTracking()
            .Where(i => i.Invoice != null && i.Invoice.Status == "OPEN" && i.Invoice.Direction == "SALES")
            .Select(i => new { i.ProductId, i.ProductName, i.Quantity, i.LineTotal, i.TaxAmount, i.UnitCost, Date = i.Invoice!.OccurredAt })
            .ToListAsync(ct).ConfigureAwait(false);

        var merged = new List<(int ProductId, string Name, decimal Quantity, decimal Net, decimal CostTotal, bool Estimated)>();
        // "INVOICE" leaves out retail lines and "RETAIL" leaves out invoice lines. Null or any
        // other value keeps both channels. Net is the line total less its tax, so 118 with 18 tax
        // gives 100.
        if (channel != "INVOICE")
            merged.AddRange(retail
                .Where(i => InRange(i.Date, f, t) && (ids is null || ids.Contains(i.ProductId)))
                .Select(i => Costed(i.ProductId, i.ProductName, i.Quantity, i.LineTotal - i.TaxAmount, i.UnitCost, products)));
        if (channel != "RETAIL")
            merged.AddRange(invoiced
                .Where(i => InRange(i.Date, f, t) && (ids is null || ids.Contains(i.ProductId)))
                .Select(i => Costed(i.ProductId, i.ProductName, i.Quantity, i.LineTotal - i.TaxAmount, i.UnitCost, products)));

        var dt = new System.Data.DataTable();
        dt.Columns.Add("Ürün", typeof(string));
        dt.Columns.Add("Miktar", typeof(decimal));
        dt.Columns.Add("Net Satış", typeof(decimal));
        dt.Columns.Add("Maliyet", typeof(decimal));
        dt.Columns.Add("Kâr", typeof(decimal));
        dt.Columns.Add("Marj %", typeof(decimal));
        dt.Columns.Add("Maliyet Kaynağı", typeof(string));

        // Lines are grouped by product id and name and ordered by unrounded profit, highest first.
        foreach (var g in merged.GroupBy(l => new { l.ProductId, l.Name })
                                .OrderByDescending(g => g.Sum(x => x.Net - x.CostTotal)))
        {
            decimal qty = R2(g.Sum(x => x.Quantity));
            // A group is labelled "Tahmini" if even one of its lines used an estimated cost.
            decimal net = R2(g.Sum(x => x.Net)), cost = R2(g.Sum(x => x.CostTotal));
            decimal profit = R2(net - cost);
            bool anyEst = g.Any(x => x.Estimated);
            // The margin is rounded to one decimal: net 200 with profit 50 gives 25.0. When net is
            // zero or negative, the margin is shown as 0.
            dt.Rows.Add(g.Key.Name, qty, net, cost, profit,
                net > 0m ? Math.Round(profit / net * 100m, 1) : 0m,
                anyEst ? "Tahmini" : "Gerçek");
        }

        // The totals are summed from the unrounded merged lines and rounded once, so they can
        // differ by a cent from the sum of the table rows.
        decimal totalNet = R2(merged.Sum(l => l.Net)), totalCost = R2(merged.Sum(l => l.CostTotal));
        decimal totalProfit = R2(totalNet - totalCost);
        var note = FilterNote(filter);
        return new ReportResult("Karlılık Raporu", dt, new (string, string)[]
        {
            ("Net satış", $"{totalNet:N2} TL (KDV hariç)"),
            ("Toplam maliyet", $"{totalCost:N2} TL (hareketli ortalama)"),
            ("Brüt kâr", $"{totalProfit:N2} TL"),
            ("Marj", $"%{(totalNet > 0m ? Math.Round(totalProfit / totalNet * 100m, 1) : 0m):N1}"),
            ("Satılan miktar", $"{R2(merged.Sum(l => l.Quantity)):N2}"),
            ("Kriter", note.Length == 0 ? "-" : note),
            ("Not", merged.Any(l => l.Estimated)
                ? "“Tahmini” satırlar: satış anı maliyeti yok, güncel alış fiyatıyla hesaplandı."
                : "Tüm satırlar satış anı maliyetiyle hesaplandı.")
        });
    }

    /// <summary>
    /// Kalem maliyeti: satış anı birim maliyeti varsa o (gerçek), yoksa ürünün
    /// ortalama maliyeti ya da alış fiyatı (tahmini); ürün bulunamazsa sıfır.
    /// </summary>
    private static (int ProductId, string Name, decimal Quantity, decimal Net, decimal CostTotal, bool Estimated) Costed(
        int productId, string name, decimal qty, decimal net, decimal unitCost, IReadOnlyDictionary<int, Product> products)
    {
        decimal cost;
        bool estimated;
        // A unit cost of zero or below counts as absent. The fallback is then the product's
        // average cost if it is positive, otherwise its buy price, marked as estimated. A product
        // that is not found costs zero and is also marked estimated.
        if (unitCost > 0m)
        {
            cost = unitCost;
            estimated = false;
        }
        else if (products.TryGetValue(productId, out var p))
        {
            cost = p.AverageCost > 0m ? p.AverageCost : p.BuyPrice;
            estimated = true;
        }
        else
        {
            cost = 0m;
            estimated = true;
        }
        // The cost total uses Math.Round's default to-even midpoint rule, not R2. For example,
        // quantity 3 at cost 1.255 gives 3.765, which rounds to 3.76.
        return (productId, name, qty, net, Math.Round(qty * cost, 2), estimated);
    }

    /// <summary>Gün sonu raporları (Z raporları) — arşiv listesi.</summary>
    public async Task<ReportResult> DayEndsAsync(CancellationToken ct = default)
    {
        // Only the 365 most recent day-end records by Day are listed.
        var rows = await db.DayEnds.AsNoTracking()
            .OrderByDescending(x => x.Day)
            .Take(365).ToListAsync(ct).ConfigureAwait(false);
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Tarih", typeof(string));
        dt.Columns.Add("Alınma", typeof(string));
        dt.Columns.Add("Satış", typeof(int));
        dt.Columns.Add("Ciro", typeof(decimal));
        dt.Columns.Add("Nakit", typeof(decimal));
        dt.Columns.Add("Kart", typeof(decimal));
        dt.Columns.Add("Z Durumu", typeof(string));
        // "Alınma" shows only the time of CreatedAt. An empty or null ZStatus is shown as "-".
        foreach (var r in rows)
            dt.Rows.Add(r.Id, r.Day.ToString("dd.MM.yyyy"), r.CreatedAt.ToString("HH:mm:ss"),
                r.SaleCount, R2(r.GrandTotal), R2(r.CashTotal), R2(r.CardTotal),
                string.IsNullOrEmpty(r.ZStatus) ? "-" : r.ZStatus);
        // The record count and turnover cover only the loaded records.
        return new ReportResult("Gün Sonu Raporları", dt, new (string, string)[]
        {
            ("Kayıt", rows.Count.ToString()),
            ("Toplam ciro", $"{R2(rows.Sum(r => r.GrandTotal)):N2} TL")
        });
    }

    /// <summary>Eldeki miktar raporu — stok anlık görünüm.</summary>
    public async Task<ReportResult> StockOnHandAsync(string? query, ProductFilter? filter = null, CancellationToken ct = default)
    {
        // The filter and search work as in StockReportAsync, but the list is capped at the first
        // 5000 products by name.
        var q = ProductService.ApplyProductFilter(db.Products.AsNoTracking().AsQueryable(), filter);
        if (!string.IsNullOrWhiteSpace(query))
        {
            var t = query.Trim();
            q = q.Where(p => p.Code.Contains(t) || p.Name.Contains(t));
        }
        var rows = await q.OrderBy(p => p.Name).Take(5000).ToListAsync(ct).ConfigureAwait(false);
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Kod", typeof(string));
        dt.Columns.Add("Ürün", typeof(string));
        dt.Columns.Add("Ana Grup", typeof(string));
        dt.Columns.Add("Alt Grup", typeof(string));
        dt.Columns.Add("Miktar", typeof(decimal));
        dt.Columns.Add("Alış", typeof(decimal));
        dt.Columns.Add("Satış", typeof(decimal));
        dt.Columns.Add("Değer (alış)", typeof(decimal));
        dt.Columns.Add("Değer (satış)", typeof(decimal));
        // The "Alış" column shows the raw BuyPrice, while the purchase value uses average cost
        // when it is positive. For example, quantity 10 with average cost 12 and buy price 10
        // shows Alış 10 but a value of 120.
        foreach (var p in rows)
            // Alış değeri maliyet esasıyla; satış değeri satış fiyatıyla.
            { var c = p.AverageCost > 0 ? p.AverageCost : p.BuyPrice; dt.Rows.Add(p.Code, p.Name, p.MainGroup ?? "-", p.SubGroup ?? "-",
                R2(p.StockQuantity), R2(p.BuyPrice), R2(p.SalePrice),
                R2(p.StockQuantity * c), R2(p.StockQuantity * p.SalePrice)); }
        var note = FilterNote(filter);
        // The summary values are recomputed from unrounded per-product products and rounded once.
        return new ReportResult("Eldeki Miktar Raporu", dt, new (string, string)[]
        {
            ("Çeşit", rows.Count.ToString()),
            ("Değer (alış)", $"{R2(rows.Sum(p => p.StockQuantity * (p.AverageCost > 0 ? p.AverageCost : p.BuyPrice))):N2} TL"),
            ("Değer (satış)", $"{R2(rows.Sum(p => p.StockQuantity * p.SalePrice)):N2} TL"),
            ("Kriter", note.Length == 0 ? "-" : note)
        });
    }

    /// <summary>
    /// Sayım Kesinleştirme Raporu — kesinleştirilmiş toplu sayım partisi.
    /// Her ürünün toplam sayım miktarı, alış ve satış değeriyle tablo halinde.
    /// </summary>
    public async Task<ReportResult> FinalizeBatchAsync(int batchId, CancellationToken ct = default)
    {
        // An unknown batch id returns the same columns with no rows and an empty summary.
        var batch = await db.StockCountBatches.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == batchId, ct).ConfigureAwait(false);
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Kod", typeof(string));
        dt.Columns.Add("Ürün", typeof(string));
        dt.Columns.Add("Toplam Sayım", typeof(decimal));
        dt.Columns.Add("Değer (alış)", typeof(decimal));
        dt.Columns.Add("Değer (satış)", typeof(decimal));
        var summary = new List<(string, string)>();
        if (batch is null)
            return new ReportResult("Sayım Kesinleştirme", dt, summary);

        // The batch's count ids are fetched first, and the items are then selected by those ids in
        // a second query.
        var countIds = await db.StockCounts.AsNoTracking()
            .Where(c => c.BatchId == batchId).Select(c => c.Id).ToListAsync(ct).ConfigureAwait(false);
        var items = await db.StockCountItems.AsNoTracking()
            .Where(i => countIds.Contains(i.CountId)).ToListAsync(ct).ConfigureAwait(false);
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        // Only the products referenced by the counted items are loaded.
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct).ConfigureAwait(false);

        // Quantities are summed across every count in the batch: 4 in one count and 6 in another
        // give 10. Code and name come from the first item of each group, and rows are ordered by
        // that name.
        foreach (var g in items.GroupBy(i => i.ProductId).OrderBy(g => g.First().ProductName))
        {
            decimal qty = R2(g.Sum(i => i.CountedQuantity));
            products.TryGetValue(g.Key, out var p);
            // A product missing from the table gets zero cost and a zero sale price, so both of
            // its values are shown as 0.
            decimal cost = p is null ? 0m : (p.AverageCost > 0 ? p.AverageCost : p.BuyPrice);
            var salePrice = p?.SalePrice ?? 0m;
            dt.Rows.Add(g.First().ProductCode, g.First().ProductName,
                qty, R2(qty * cost), R2(qty * salePrice));
        }

        // The summary is filled after the loop. "Toplam miktar" sums the already-rounded
        // quantities read back from the table.
        summary.Add(("Parti", $"{batch.BatchNumber} • {batch.FinalizedAt:dd.MM.yyyy HH:mm}"));
        summary.Add(("Dosyalar", batch.CountNumbers ?? "-"));
        summary.Add(("Çeşit", dt.Rows.Count.ToString()));
        summary.Add(("Toplam miktar", $"{dt.Rows.Cast<System.Data.DataRow>().Sum(r => (decimal)r["Toplam Sayım"]):N2}"));
        return new ReportResult("Sayım Kesinleştirme", dt, summary);
    }

    /// <summary>
    /// Sayım partileri seçim listesi — kesinleştirme tarihine göre en yeni 200 parti.
    /// </summary>
    public async Task<List<StockCountBatch>> FinalizeBatchesAsync(CancellationToken ct = default)
        => await db.StockCountBatches.AsNoTracking()
            .OrderByDescending(b => b.FinalizedAt).Take(200).ToListAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35. Costed and the
    /// margin calculations instead use Math.Round's default to-even rule.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Used for unit cost in the stock report: 1.23455 becomes 1.2346.
    /// </summary>
    private static decimal R4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);
}
