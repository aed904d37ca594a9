/*
 * Manages sales and purchase invoices through one EF Core context: paged search, loading with
 * lines, saving and cancelling. Saving and cancelling each run in a database transaction. Each one
 * adjusts product stock, writes stock movements, and posts a customer ledger row while changing
 * the customer's balance; purchases at a new price also add price history. An edit first undoes
 * the earlier stock effects and ledger rows through the private helpers, then rebuilds the invoice
 * from the submitted lines. Validation failures roll back and are rethrown unchanged; other
 * failures roll back, are written to the file log and are wrapped.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

/// <summary>Sales/purchase invoices. Saving an invoice moves stock, the customer ledger and the customer balance.</summary>
public sealed class InvoiceService
{
    /// <summary>
    /// All queries and changes here go through this one tracked context, so one SaveChangesAsync
    /// writes every entity it has tracked so far, including products and customers found through
    /// it.
    /// </summary>
    private readonly EkoDbContext _db;
    private readonly CustomerService _customers;

    public InvoiceService(EkoDbContext db, CustomerService customers)
    {
        _db = db;
        _customers = customers;
    }

    public async Task<PagedResult<InvoiceRow>> SearchAsync(string? query, string? direction, int page, int pageSize, CancellationToken ct = default)
    {
        // Out-of-range paging is clamped, not rejected: page 0 becomes 1, a pageSize of 5 becomes
        // 10 and 2000 becomes 500.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 500);
        IQueryable<Invoice> q = _db.Invoices.AsNoTracking().AsQueryable();
        // Any other direction value, including null, leaves the query unfiltered.
        if (direction is "PURCHASE" or "SALES") q = q.Where(i => i.Direction == direction);
        if (!string.IsNullOrWhiteSpace(query))
        {
            string term = query.Trim();
            q = q.Where(i => i.InvoiceNumber.Contains(term) || (i.Customer != null && i.Customer.Name.Contains(term)));
        }
        // The total is counted on the filtered query before paging, so it covers all matches; with
        // page 3 and pageSize 20 the rows start after Skip(40).
        int total = await q.CountAsync(ct).ConfigureAwait(false);
        // Id breaks ties between invoices with the same OccurredAt, so the order between pages
        // stays stable.
        List<InvoiceRow> rows = await q.OrderByDescending(i => i.OccurredAt).ThenByDescending(i => i.Id)
                                       .Skip((page - 1) * pageSize).Take(pageSize)
                                       .Select(i => new InvoiceRow(i.Id, i.InvoiceNumber, i.Direction, i.OccurredAt, i.Customer != null ? i.Customer.Name : null, i.GrandTotal, i.Status))
                                       .ToListAsync(ct).ConfigureAwait(false);
        return new PagedResult<InvoiceRow>(rows, total, page, pageSize);
    }

    /// <summary>
    /// The invoice comes back tracked with its lines and customer, or null when no invoice has that
    /// id.
    /// </summary>
    public Task<Invoice?> GetWithDetailsAsync(int id, CancellationToken ct = default) =>
        _db.Invoices.Include(i => i.Items).Include(i => i.Customer).FirstOrDefaultAsync(i => i.Id == id, ct);

    /// <summary>Creates or updates an invoice; all stock and balance effects apply in one transaction.</summary>
    public async Task<Invoice> SaveAsync(InvoiceSaveModel m, string username, CancellationToken ct = default)
    {
        if (m.Direction is not ("PURCHASE" or "SALES")) throw new EkoValidationException("Fatura yönü hatalı.");
        // The number is normalised before the emptiness and uniqueness checks, so " ab-12 " is
        // stored and compared as "AB-12".
        m = m with { InvoiceNumber = (m.InvoiceNumber ?? string.Empty).Trim().ToUpperInvariant() };
        if (m.InvoiceNumber.Length == 0) throw new EkoValidationException("Fatura numarası zorunludur.");
        if (m.Lines == null || m.Lines.Count == 0) throw new EkoValidationException("Faturada satır yok.");
        if (m.Lines.Count > 500) throw new EkoValidationException("Tek faturada en fazla 500 satır olabilir.");

        Customer? customer = await _customers.GetAsync(m.CustomerId, ct).ConfigureAwait(false);
        if (customer == null) throw new EkoValidationException("Müşteri seçilmedi.");
        if (!customer.IsActive) throw new EkoValidationException("Müşteri pasif.");

        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx =
            await _db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // For a new invoice m.Id is 0, so every stored invoice is compared; for an edit the
            // invoice itself is excluded.
            if (await _db.Invoices.AnyAsync(i => i.Id != m.Id && i.InvoiceNumber == m.InvoiceNumber, ct).ConfigureAwait(false))
                throw new EkoValidationException("Bu fatura numarası zaten kullanılıyor: " + m.InvoiceNumber);

            Invoice invoice;
            if (m.Id == 0)
            {
                invoice = new Invoice { Status = "OPEN" };
                _db.Invoices.Add(invoice);
            }
            else
            {
                invoice = await _db.Invoices.Include(i => i.Items).FirstOrDefaultAsync(i => i.Id == m.Id, ct).ConfigureAwait(false)
                          ?? throw new EkoValidationException("Fatura bulunamadı.");
                // Only OPEN invoices can be edited, and the reversal runs before any new line is
                // applied, so stock and balance start from their state without this invoice.
                if (invoice.Status != "OPEN") throw new EkoValidationException("İptal edilmiş fatura düzenlenemez.");
                await ReverseStockAsync(invoice, "Düzeltme", ct).ConfigureAwait(false);
                // This must run before InvoiceNumber is overwritten below, because it finds the
                // old ledger rows by the invoice's current number.
                RemoveInvoiceTransactions(invoice);
                _db.InvoiceItems.RemoveRange(invoice.Items);
            }

            var cartLines = new List<CartLine>();
            var products = new List<Product>();
            foreach (InvoiceLineInput l in m.Lines)
            {
                if (l.Quantity <= 0m) throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");
                if (l.DiscountAmount < 0m) throw new EkoValidationException("İskonto negatif olamaz.");
                // Every product is loaded and validated before any stock changes, and the products
                // list keeps the order of m.Lines so the second loop can pair them by index.
                Product product = await _db.Products.FirstOrDefaultAsync(x => x.Id == l.ProductId, ct).ConfigureAwait(false)
                             ?? throw new EkoValidationException("Ürün bulunamadı.");
                if (!product.IsActive) throw new EkoValidationException("Ürün pasif: " + product.Name);
                // A missing UnitPrice falls back to BuyPrice for purchases and SalePrice for
                // sales.
                decimal price = l.UnitPrice ?? (m.Direction == "PURCHASE" ? product.BuyPrice : product.SalePrice);
                if (price < 0m) throw new EkoValidationException("Fiyat negatif olamaz: " + product.Name);
                products.Add(product);
                cartLines.Add(new CartLine(l.Quantity, price, product.TaxRate, l.DiscountAmount));
            }
            CartTotals totals = MoneyCalculationService.CalculateCart(cartLines, 0m, 0m);
            invoice.Direction = m.Direction;
            invoice.InvoiceNumber = m.InvoiceNumber;
            invoice.OccurredAt = m.OccurredAt;
            invoice.CustomerId = customer.Id;
            invoice.GrossSubtotal = totals.GrossSubtotal;
            invoice.DiscountTotal = totals.CartDiscount;
            invoice.TaxTotal = totals.TaxTotal;
            invoice.GrandTotal = totals.GrandTotal;
            invoice.Description = string.IsNullOrWhiteSpace(m.Description) ? null : m.Description.Trim();
            // The write happens inside the transaction, so a later failure still removes the new
            // invoice row on rollback.
            await _db.SaveChangesAsync(ct).ConfigureAwait(false); // invoice id is needed by stock movements

            int sign = m.Direction == "PURCHASE" ? 1 : -1;
            string? allowNeg = (await _db.Settings.FindAsync(new object?[] { "stock.allow_negative" }, ct).ConfigureAwait(false))?.Value;
            // When the setting row is missing or holds anything other than "0", negative stock is
            // allowed.
            bool allowNegStock = allowNeg != "0";
            for (int i = 0; i < m.Lines.Count; i++)
            {
                // A product repeated on several lines is the same tracked instance, so later lines
                // see the stock and cost changes made by earlier ones.
                Product product = products[i];
                InvoiceLineInput l = m.Lines[i];
                decimal price = l.UnitPrice ?? (m.Direction == "PURCHASE" ? product.BuyPrice : product.SalePrice);
                decimal gross = MoneyCalculationService.LineGross(l.Quantity, price, l.DiscountAmount);
                // Sales lines carry the product's average cost, or BuyPrice when that average is
                // zero or less; purchase lines carry the purchase price itself.
                decimal cost = m.Direction == "PURCHASE" ? price : (product.AverageCost > 0m ? product.AverageCost : product.BuyPrice);
                _db.InvoiceItems.Add(new InvoiceItem
                {
                    InvoiceId = invoice.Id,
                    LineNumber = i + 1,
                    ProductId = product.Id,
                    ProductName = product.Name,
                    UnitCode = product.UnitCode,
                    Quantity = l.Quantity,
                    UnitPrice = MoneyCalculationService.Round(price),
                    DiscountAmount = MoneyCalculationService.Round(l.DiscountAmount),
                    TaxRate = product.TaxRate,
                    TaxAmount = MoneyCalculationService.ExtractTax(gross, product.TaxRate),
                    LineTotal = gross,
                    UnitCost = cost
                });

                // The check uses stock before this line is applied: with 3 in stock, a sale of 5
                // and the setting "0" throws, and the whole transaction rolls back.
                if (sign < 0 && !allowNegStock && product.StockQuantity - l.Quantity < 0m)
                    throw new EkoValidationException($"Yetersiz stok: {product.Name} (kalan: {product.StockQuantity:N2})");

                // A purchase at a price that differs from the current BuyPrice records a history
                // row, then becomes the new BuyPrice.
                if (sign > 0 && price != product.BuyPrice)
                {
                    _db.PriceHistory.Add(new ProductPriceHistory
                    {
                        ProductId = product.Id,
                        OccurredAt = invoice.OccurredAt,
                        BuyPrice = MoneyCalculationService.Round(price),
                        SalePrice = product.SalePrice,
                        Source = "PURCHASE",
                        ReferenceType = "INVOICE",
                        ReferenceId = invoice.Id,
                        Username = username
                    });
                    product.BuyPrice = MoneyCalculationService.Round(price);
                }
                // The average is computed before StockQuantity grows on the next line, so it
                // weighs the stock held before this receipt.
                if (sign > 0 && price > 0m) product.AverageCost = MovingAverage(product.StockQuantity, product.AverageCost, l.Quantity, price);
                // Purchases add the quantity and sales subtract it; stock 10 and a sale of 4 gives
                // 6, which is also stored as BalanceAfter.
                product.StockQuantity = MoneyCalculationService.Round(product.StockQuantity + sign * l.Quantity);
                product.Version++;
                _db.StockMovements.Add(new StockMovement
                {
                    ProductId = product.Id,
                    OccurredAt = invoice.OccurredAt,
                    Type = "PURCHASE",
                    Direction = sign,
                    Quantity = l.Quantity,
                    BalanceAfter = product.StockQuantity,
                    ReferenceType = "INVOICE",
                    ReferenceId = invoice.Id,
                    UnitCost = cost
                });
            }

            // BORC raises the customer balance and ALACAK lowers it: a sales invoice of 250 on a
            // balance of 100 gives 350, and a purchase of 250 gives -150.
            string txDir = m.Direction == "SALES" ? "BORC" : "ALACAK";
            _db.CustomerTransactions.Add(new CustomerTransaction
            {
                CustomerId = customer.Id,
                OccurredAt = invoice.OccurredAt,
                Direction = txDir,
                Amount = totals.GrandTotal,
                ReferenceType = "INVOICE",
                ReferenceNo = invoice.InvoiceNumber,
                Description = (m.Direction == "SALES" ? "Satış" : "Alış") + " faturası " + invoice.InvoiceNumber
            });
            customer.Balance = MoneyCalculationService.Round(customer.Balance + (txDir == "BORC" ? totals.GrandTotal : -totals.GrandTotal));

            _db.AuditLogs.Add(new AuditLog { OccurredAt = DateTime.Now, Category = "Invoice", Action = "save", Detail = $"{invoice.InvoiceNumber} {totals.GrandTotal:N2}", Username = username });
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The file log is written only after the commit, so it lists only saves that reached
            // the database.
            FileLogger.Write("Invoice", "save", "Fatura kaydedildi: " + invoice.InvoiceNumber);
            return invoice;
        }
        catch (EkoValidationException)
        {
            // Validation errors roll back and propagate unchanged, keeping their message for the
            // caller.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any other error is logged in full and wrapped, with the original kept as the inner
            // exception.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Invoice", "save-error", ex.ToString());
            throw new InvalidOperationException("Fatura kaydedilemedi. Stok hareketi oluşmadan kayıt yazılmadı.", ex);
        }
    }

    /// <summary>Cancels an open invoice and reverses stock and the customer ledger.</summary>
    public async Task CancelAsync(int id, string username, CancellationToken ct = default)
    {
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx =
            await _db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            Invoice invoice = await _db.Invoices.Include(i => i.Items).Include(i => i.Customer)
                                       .FirstOrDefaultAsync(i => i.Id == id, ct).ConfigureAwait(false)
                              ?? throw new EkoValidationException("Fatura bulunamadı.");
            // Rejecting a second cancel keeps the stock and ledger reversal from being applied
            // twice.
            if (invoice.Status != "OPEN") throw new EkoValidationException("Fatura zaten iptal edilmiş.");
            invoice.Status = "CANCELLED";
            await ReverseStockAsync(invoice, "Fatura iptali", ct).ConfigureAwait(false);
            // The posting mirrors the one made on save: a sales invoice gets ALACAK, taking
            // GrandTotal back off the balance, so 350 returns to 100.
            if (invoice.Customer != null)
            {
                string dir = invoice.Direction == "SALES" ? "ALACAK" : "BORC";
                _db.CustomerTransactions.Add(new CustomerTransaction
                {
                    CustomerId = invoice.Customer.Id,
                    OccurredAt = DateTime.Now,
                    Direction = dir,
                    Amount = invoice.GrandTotal,
                    ReferenceType = "INVOICE_CANCEL",
                    ReferenceNo = invoice.InvoiceNumber,
                    Description = "Fatura iptali " + invoice.InvoiceNumber
                });
                invoice.Customer.Balance = MoneyCalculationService.Round(invoice.Customer.Balance + (dir == "BORC" ? invoice.GrandTotal : -invoice.GrandTotal));
            }
            _db.AuditLogs.Add(new AuditLog { OccurredAt = DateTime.Now, Category = "Invoice", Action = "cancel", Detail = invoice.InvoiceNumber, Username = username });
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Invoice", "cancel", "Fatura iptal edildi: " + invoice.InvoiceNumber);
        }
        catch (EkoValidationException)
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Invoice", "cancel-error", ex.ToString());
            throw new InvalidOperationException("Fatura iptal edilemedi.", ex);
        }
    }

    private async Task ReverseStockAsync(Invoice invoice, string note, CancellationToken ct)
    {
        // Reversal applies the opposite of the save sign: undoing a purchase of 5 lowers stock by
        // 5, and undoing a sale of 5 raises it by 5. No negative-stock check is made here.
        int sign = invoice.Direction == "PURCHASE" ? 1 : -1;
        foreach (InvoiceItem item in invoice.Items)
        {
            Product? product = await _db.Products.FindAsync(new object?[] { item.ProductId }, ct).ConfigureAwait(false);
            // Lines whose product can no longer be found are skipped rather than failing the
            // reversal.
            if (product == null) continue;
            product.StockQuantity = MoneyCalculationService.Round(product.StockQuantity - sign * item.Quantity);
            product.Version++;
            // The movement records the line's stored UnitCost and the current time, not the
            // invoice date.
            _db.StockMovements.Add(new StockMovement
            {
                ProductId = product.Id,
                OccurredAt = DateTime.Now,
                Type = "PURCHASE",
                Direction = -sign,
                Quantity = item.Quantity,
                BalanceAfter = product.StockQuantity,
                ReferenceType = "INVOICE_REVERSE",
                ReferenceId = invoice.Id,
                Note = note,
                UnitCost = item.UnitCost
            });
        }
    }

    /// <summary>Weighted moving average cost: (stock_qty * avg_cost + in_qty * in_price) / (stock_qty + in_qty).</summary>
    public static decimal MovingAverage(decimal stockQty, decimal avgCost, decimal inQty, decimal inPrice)
    {
        // A non-positive incoming quantity or a negative price leaves the average unchanged.
        if (inQty <= 0m || inPrice < 0m) return avgCost;
        // With no stock on hand or no prior cost, the incoming price becomes the average outright.
        if (stockQty <= 0m || avgCost <= 0m) return Math.Round(inPrice, 4);
        // For example, 10 units at 5 plus 10 received at 7 gives (50 + 70) / 20 = 6.0000, rounded
        // to four decimals.
        return Math.Round((stockQty * avgCost + inQty * inPrice) / (stockQty + inQty), 4);
    }

    private void RemoveInvoiceTransactions(Invoice invoice)
    {
        // Ledger rows are matched by reference type and number only. Each row's balance effect is
        // undone before the rows are deleted, so a BORC of 250 takes 250 back off that customer's
        // balance.
        var txs = _db.CustomerTransactions.Where(t => t.ReferenceType == "INVOICE" && t.ReferenceNo == invoice.InvoiceNumber).ToList();
        foreach (CustomerTransaction t in txs)
        {
            Customer? c = _db.Customers.Find(t.CustomerId);
            if (c != null) c.Balance = MoneyCalculationService.Round(c.Balance - (t.Direction == "BORC" ? t.Amount : -t.Amount));
        }
        _db.CustomerTransactions.RemoveRange(txs);
    }
}
