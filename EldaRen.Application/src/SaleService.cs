/*
 * Records point-of-sale checkouts, stand-alone returns and cancellations through one EF Core
 * context, and reads saved sales back for display. Checkout and return check each input line
 * against the Products table, build CartLine values for MoneyCalculationService.CalculateCart,
 * then add a Sale header and save it so that sale.Id holds the stored key before SaleItem,
 * StockMovement and Payment rows refer to it. Stock quantities, customer limit and balance, and
 * the receipt counter setting are changed on entities and written by a second SaveChangesAsync
 * inside the same transaction. Cancellation turns back the stock, limit use and account debt of a
 * completed sale.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

/// <summary>
/// Holds no state of its own beyond the injected context and customer service.
/// </summary>
public sealed class SaleService
{
    /// <summary>
    /// Every method works through this context, so changes to products, customers, settings and new
    /// rows stay pending until a SaveChangesAsync call.
    /// </summary>
    private readonly EkoDbContext db;
    /// <summary>
    /// Used only to look up the optional customer at the start of checkout and return.
    /// </summary>
    private readonly CustomerService customers;

    public SaleService(EkoDbContext db, CustomerService customers)
    {
        this.db = db;
        this.customers = customers;
    }

    /// <summary>
    /// Validates the cart and payments, computes totals, writes the sale with its items, stock
    /// movements, payments, limit usage and account debt plus an audit row, and returns the sale
    /// id, receipt number, grand total and change.
    /// </summary>
    public async Task<CheckoutResult> CheckoutAsync(
        IReadOnlyList<SaleLineInput> lines,
        IReadOnlyList<PaymentInput> payments,
        int? customerId,
        string username,
        decimal cartDiscount = 0,
        string? fiscalDocumentNo = null,
        CancellationToken ct = default)
    {
        // Null or empty carts and carts over 500 lines are rejected before any database work or
        // transaction starts.
        if (lines is null || lines.Count == 0)
            throw new EkoValidationException("Satışta ürün yok.");
        if (lines.Count > 500)
            throw new EkoValidationException("Tek satışta en fazla 500 satır olabilir.");

        // A null customerId means an anonymous sale; VERESIYE and LIMIT payments are then refused
        // further down.
        Customer? customer = null;
        if (customerId.HasValue)
        {
            customer = await customers.GetAsync(customerId.Value, ct).ConfigureAwait(false)
                       ?? throw new EkoValidationException("Müşteri bulunamadı.");
            if (!customer.IsActive)
                throw new EkoValidationException("Müşteri pasif.");
        }

        // When the caller already has a transaction open on this context, the sale joins it: tx
        // stays null, and commit or rollback is left to the caller.
        var ownTx = db.Database.CurrentTransaction is null;
        var tx = ownTx ? await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false) : null;
        try
        {
            var cartLines = new List<CartLine>();
            var products = new List<Product>();

            // Each line is checked and its product loaded one query at a time; products and
            // cartLines stay index-aligned with lines, so the write loop below can use
            // products[i].
            foreach (var line in lines)
            {
                if (line.Quantity <= 0) throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");
                if (line.DiscountAmount < 0) throw new EkoValidationException("İskonto negatif olamaz.");

                var product = await db.Products.FirstOrDefaultAsync(x => x.Id == line.ProductId, ct).ConfigureAwait(false)
                              ?? throw new EkoValidationException("Ürün bulunamadı.");
                if (!product.IsActive) throw new EkoValidationException($"Ürün pasif: {product.Name}");

                // A given UnitPrice overrides the catalog SalePrice; null falls back to it, and a
                // price of zero is allowed.
                var unit = line.UnitPrice ?? product.SalePrice;
                if (unit < 0) throw new EkoValidationException($"Fiyat negatif olamaz: {product.Name}");

                products.Add(product);
                cartLines.Add(new CartLine(line.Quantity, unit, product.TaxRate, line.DiscountAmount));
            }

            // Every method except VERESIYE counts here, including CARD and LIMIT.
            var paidNonCredit = payments.Where(p => p.Method != "VERESIYE").Sum(p => p.Amount);
            // The cart-level discount is checked only after every product lookup has run.
            if (cartDiscount < 0) throw new EkoValidationException("İskonto negatif olamaz.");
            // Change comes from what was handed over: Amount is the part applied to the sale,
            // ReceivedAmount the money given (e.g. 18 applied from 20 cash gives 2 change).
            var tendered = payments.Where(p => p.Method != "VERESIYE").Sum(p => Math.Max(p.Amount, p.ReceivedAmount));
            // Tendered money, not the applied amounts, goes into the calculation so change is
            // measured against what was handed over; totals supplies the subtotal, discount, tax,
            // grand total and change used below.
            var totals = MoneyCalculationService.CalculateCart(cartLines, cartDiscount, tendered);

            // VERESIYE is the amount put on the customer's account, so a customer must be
            // selected.
            var veresiye = payments.Where(p => p.Method == "VERESIYE").Sum(p => p.Amount);
            if (veresiye > 0 && customer is null)
                throw new EkoValidationException("Veresiye için müşteri seçilmeli.");

            // The limit balance is read through this context's Customers set; the 0.005 margin
            // lets a request exceed it by under half a cent, e.g. balance 100.00 passes a request
            // of 100.004 but rejects 100.006.
            var limitPaid = payments.Where(p => p.Method == "LIMIT").Sum(p => p.Amount);
            if (limitPaid > 0)
            {
                if (customer is null)
                    throw new EkoValidationException("Limit ile ödeme için müşteri seçilmeli.");
                var fresh = await db.Customers.FirstOrDefaultAsync(c => c.Id == customer.Id, ct).ConfigureAwait(false)
                            ?? throw new EkoValidationException("Müşteri bulunamadı.");
                if (limitPaid - 0.005m > fresh.LimitBalance)
                    throw new EkoValidationException(
                        $"Müşteri limiti yetersiz. Kalan limit: {fresh.LimitBalance:N2} TL, " +
                        $"limitten istenen: {limitPaid:N2} TL.");
            }

            // LIMIT is already inside paidNonCredit, so it counts once. With GrandTotal 50.00,
            // covered 49.996 passes because 50.001 is not below 50, while 49.99 fails reporting
            // 0.01 remaining.
            var covered = paidNonCredit + veresiye;
            if (covered + 0.005m < totals.GrandTotal)
                throw new EkoValidationException($"Ödeme yetersiz. Kalan: {totals.GrandTotal - covered:N2} TL");
            // The part put on account may not be larger than the whole sale.
            if (veresiye > totals.GrandTotal)
                throw new EkoValidationException("Veresiye tutarı satışı aşamaz.");

            // A missing setting or any value other than exactly "0" allows stock to go negative;
            // only "0" turns on the check in the write loop.
            var allowNegativeSetting = await db.Settings.FindAsync(new object[] { "stock.allow_negative" }, ct).ConfigureAwait(false);
            var allowNegative = allowNegativeSetting?.Value != "0";

            // The counter change is tracked here and saved together with the sale at the next
            // SaveChangesAsync, so both commit or roll back together.
            var receiptNo = await NextReceiptNumberAsync(ct).ConfigureAwait(false);
            // PaidTotal is applied money plus the account part, not what was tendered; OccurredAt
            // is local time and is reused on every child row.
            var sale = new Sale
            {
                ReceiptNumber = receiptNo,
                OccurredAt = DateTime.Now,
                Status = "COMPLETED",
                CustomerId = customer?.Id,
                GrossSubtotal = totals.GrossSubtotal,
                DiscountTotal = totals.CartDiscount,
                TaxTotal = totals.TaxTotal,
                GrandTotal = totals.GrandTotal,
                PaidTotal = MoneyCalculationService.Round(paidNonCredit + veresiye),
                ChangeTotal = totals.ChangeTotal,
                FiscalDocumentNo = string.IsNullOrWhiteSpace(fiscalDocumentNo) ? null : fiscalDocumentNo.Trim()
            };
            db.Sales.Add(sale);
            // This first save gives sale.Id its stored value, which the item, movement and payment
            // rows below need as their foreign key.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            // The unit price is worked out the same way as in the validation loop; line gross and
            // the tax contained in it come from MoneyCalculationService per line.
            for (var i = 0; i < lines.Count; i++)
            {
                var product = products[i];
                var line = lines[i];
                var unit = line.UnitPrice ?? product.SalePrice;
                var gross = MoneyCalculationService.LineGross(line.Quantity, unit, line.DiscountAmount);
                var tax = MoneyCalculationService.ExtractTax(gross, product.TaxRate);
                // Fiş kâr hesabı için belirleme anındaki maliyet
                var unitCost = product.AverageCost > 0 ? product.AverageCost : product.BuyPrice;

                // LineNumber is 1-based; product code, name and unit are copied onto the item.
                db.SaleItems.Add(new SaleItem
                {
                    SaleId = sale.Id,
                    LineNumber = i + 1,
                    ProductId = product.Id,
                    ProductCode = product.Code,
                    ProductName = product.Name,
                    UnitCode = product.UnitCode,
                    Quantity = line.Quantity,
                    UnitPrice = MoneyCalculationService.Round(unit),
                    DiscountAmount = MoneyCalculationService.Round(line.DiscountAmount),
                    TaxRate = product.TaxRate,
                    TaxAmount = tax,
                    LineTotal = gross,
                    UnitCost = unitCost
                });

                // The check runs after the item is added, and throwing still undoes everything
                // through the catch. Example: stock 2, quantity 3 gives -1 and is refused when
                // negative stock is off. EF Core tracks one instance per product, so a product on
                // two lines sees the stock already reduced by the earlier line.
                if (!allowNegative && product.StockQuantity - line.Quantity < 0)
                    throw new EkoValidationException(
                        $"Yetersiz stok: {product.Name} (kalan: {product.StockQuantity:N2})");

                // The new stock is rounded by MoneyCalculationService, and Version is raised with
                // every stock change.
                product.StockQuantity = MoneyCalculationService.Round(product.StockQuantity - line.Quantity);
                product.Version++;

                // Outgoing movement: Direction -1 with a positive Quantity, and BalanceAfter is
                // the stock just set.
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = product.Id,
                    OccurredAt = sale.OccurredAt,
                    Type = "SALE",
                    Direction = -1,
                    Quantity = line.Quantity,
                    BalanceAfter = product.StockQuantity,
                    ReferenceType = "SALE",
                    ReferenceId = sale.Id,
                    UnitCost = unitCost
                });
            }

            // Payment amounts are checked only here, after items and stock were changed; a zero or
            // negative amount still rolls all of it back.
            foreach (var p in payments)
            {
                if (p.Amount <= 0) throw new EkoValidationException("Ödeme tutarı sıfırdan büyük olmalı.");
                // ReceivedAmount falls back to Amount when zero or less; each CASH row gets the
                // sale's whole ChangeTotal, other methods get 0.
                db.Payments.Add(new Payment
                {
                    SaleId = sale.Id,
                    Method = p.Method,
                    Amount = MoneyCalculationService.Round(p.Amount),
                    ReceivedAmount = MoneyCalculationService.Round(p.ReceivedAmount > 0 ? p.ReceivedAmount : p.Amount),
                    ChangeAmount = p.Method == "CASH" ? totals.ChangeTotal : 0,
                    OccurredAt = sale.OccurredAt
                });
            }

            // Limit kullanımı
            var limitUsed = MoneyCalculationService.Round(payments.Where(p => p.Method == "LIMIT").Sum(p => p.Amount));
            // Lowers the customer's LimitBalance and logs a KULLANIM move carrying the receipt
            // number; CancelSaleAsync adds the same sum back.
            if (limitUsed > 0 && customer is not null)
            {
                customer.LimitBalance = MoneyCalculationService.Round(customer.LimitBalance - limitUsed);
                customer.Version++;
                db.CustomerLimitMoves.Add(new CustomerLimitMove
                {
                    CustomerId = customer.Id,
                    OccurredAt = sale.OccurredAt,
                    Kind = "KULLANIM",
                    Amount = limitUsed,
                    ReferenceType = "SATIS",
                    ReferenceNo = receiptNo,
                    Description = "Limitli satış " + receiptNo
                });
            }

            // Debt is the grand total minus money paid other than on account. Example: total 100,
            // cash 60, VERESIYE 40 gives a BORC entry of 40 and Balance +40; full cash gives 0, so
            // nothing is posted.
            var debtAmount = MoneyCalculationService.Round(totals.GrandTotal - paidNonCredit);
            if (debtAmount > 0 && customer is not null && (veresiye > 0 || covered < totals.GrandTotal))
            {
                db.CustomerTransactions.Add(new CustomerTransaction
                {
                    CustomerId = customer.Id,
                    OccurredAt = sale.OccurredAt,
                    Direction = "BORC",
                    Amount = debtAmount,
                    ReferenceType = "SALE",
                    ReferenceNo = receiptNo,
                    Description = "Satış " + receiptNo
                });
                customer.Balance = MoneyCalculationService.Round(customer.Balance + debtAmount);
            }

            // The audit row is written in the same save as the sale, so it exists only if the sale
            // commits.
            db.AuditLogs.Add(new AuditLog
            {
                OccurredAt = DateTime.Now,
                Category = "Sale",
                Action = "checkout",
                Detail = $"{receiptNo} {totals.GrandTotal:N2}",
                Username = username
            });

            // The second save writes items, movements, payments, customer changes, the counter and
            // the audit row; commit happens only for a transaction opened here.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            if (ownTx && tx is not null)
                await tx.CommitAsync(ct).ConfigureAwait(false);

            // The file log is written after the commit, so it is never written for a rolled-back
            // sale.
            FileLogger.Write("Sale", "checkout", $"{receiptNo} tamamlandı ({totals.GrandTotal:N2})");
            return new CheckoutResult(sale.Id, receiptNo, totals.GrandTotal, totals.ChangeTotal);
        }
        catch (EkoValidationException)
        {
            // Validation errors undo an own transaction and are rethrown unchanged so the caller
            // can show their message.
            if (ownTx && tx is not null)
                await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is undone, written in full to the file log and wrapped with the
            // original as inner exception.
            if (ownTx && tx is not null)
                await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Sale", "checkout-error", ex.ToString());
            throw new InvalidOperationException(
                "Satış tamamlanamadı. İşlem veritabanına kaydedilmedi.", ex);
        }
        finally
        {
            // Only a transaction opened here is disposed; tx is null when the sale joined the
            // caller's one.
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Books returned goods without linking to an earlier sale: stock goes back in, totals are
    /// stored negated, and one refund payment is written. It always opens its own transaction.
    /// </summary>
    public async Task<CheckoutResult> ReturnAsync(
        IReadOnlyList<SaleLineInput> lines,
        string refundMethod,
        int? customerId,
        string username,
        decimal cartDiscount = 0,
        CancellationToken ct = default)
    {
        // The refund method is checked first, before the cart.
        if (refundMethod != "CASH" && refundMethod != "CARD")
            throw new EkoValidationException("İade yalnız nakit veya kart ile ödenir.");

        if (lines is null || lines.Count == 0)
            throw new EkoValidationException("İadede ürün yok.");
        if (lines.Count > 500)
            throw new EkoValidationException("Tek iadede en fazla 500 satır olabilir.");
        if (cartDiscount < 0)
            throw new EkoValidationException("İskonto negatif olamaz.");

        Customer? customer = null;
        if (customerId.HasValue)
        {
            customer = await customers.GetAsync(customerId.Value, ct).ConfigureAwait(false)
                       ?? throw new EkoValidationException("Müşteri bulunamadı.");
            if (!customer.IsActive)
                throw new EkoValidationException("Müşteri pasif.");
        }

        var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            var cartLines = new List<CartLine>();
            var products = new List<Product>();

            foreach (var line in lines)
            {
                if (line.Quantity <= 0) throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");
                if (line.DiscountAmount < 0) throw new EkoValidationException("İskonto negatif olamaz.");

                var product = await db.Products.FirstOrDefaultAsync(x => x.Id == line.ProductId, ct).ConfigureAwait(false)
                              ?? throw new EkoValidationException("Ürün bulunamadı.");
                if (!product.IsActive) throw new EkoValidationException($"Ürün pasif: {product.Name}");

                var unit = line.UnitPrice ?? product.SalePrice;
                if (unit < 0) throw new EkoValidationException($"Fiyat negatif olamaz: {product.Name}");

                products.Add(product);
                cartLines.Add(new CartLine(line.Quantity, unit, product.TaxRate, line.DiscountAmount));
            }

            // Tendered is 0 so no change arises; a cart whose discounts bring the total to zero or
            // below is refused.
            var totals = MoneyCalculationService.CalculateCart(cartLines, cartDiscount, 0m);
            if (totals.GrandTotal <= 0)
                throw new EkoValidationException("İade tutarı sıfırdan büyük olmalı.");

            var receiptNo = await NextReceiptNumberAsync(ct).ConfigureAwait(false);
            // Money totals are stored negated, while PaidTotal keeps the positive refund amount.
            var sale = new Sale
            {
                ReceiptNumber = receiptNo,
                OccurredAt = DateTime.Now,
                Status = "RETURN",
                CustomerId = customer?.Id,
                GrossSubtotal = MoneyCalculationService.Round(-totals.GrossSubtotal),
                DiscountTotal = MoneyCalculationService.Round(-totals.CartDiscount),
                TaxTotal = MoneyCalculationService.Round(-totals.TaxTotal),
                GrandTotal = MoneyCalculationService.Round(-totals.GrandTotal),
                PaidTotal = totals.GrandTotal,
                ChangeTotal = 0
            };
            db.Sales.Add(sale);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            for (var i = 0; i < lines.Count; i++)
            {
                var product = products[i];
                var line = lines[i];
                var unit = line.UnitPrice ?? product.SalePrice;
                var gross = MoneyCalculationService.LineGross(line.Quantity, unit, line.DiscountAmount);
                var tax = MoneyCalculationService.ExtractTax(gross, product.TaxRate);
                var unitCost = product.AverageCost > 0 ? product.AverageCost : product.BuyPrice;

                // Quantity, tax and line total are negated, while unit price and discount stay
                // positive.
                db.SaleItems.Add(new SaleItem
                {
                    SaleId = sale.Id,
                    LineNumber = i + 1,
                    ProductId = product.Id,
                    ProductCode = product.Code,
                    ProductName = product.Name,
                    UnitCode = product.UnitCode,
                    Quantity = MoneyCalculationService.Round(-line.Quantity),
                    UnitPrice = MoneyCalculationService.Round(unit),
                    DiscountAmount = MoneyCalculationService.Round(line.DiscountAmount),
                    TaxRate = product.TaxRate,
                    TaxAmount = MoneyCalculationService.Round(-tax),
                    LineTotal = MoneyCalculationService.Round(-gross),
                    UnitCost = unitCost
                });

                // No negative-stock setting is read here, since a return only adds stock.
                product.StockQuantity = MoneyCalculationService.Round(product.StockQuantity + line.Quantity);
                product.Version++;

                // Incoming movement, Direction 1; ReferenceType SALE_RETURN tells it apart from
                // SALE_CANCEL movements.
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = product.Id,
                    OccurredAt = sale.OccurredAt,
                    Type = "RETURN",
                    Direction = 1,
                    Quantity = line.Quantity,
                    BalanceAfter = product.StockQuantity,
                    ReferenceType = "SALE_RETURN",
                    ReferenceId = sale.Id,
                    UnitCost = unitCost
                });
            }

            // One payment covers the whole refund and is marked IsRefund, which CancelSaleAsync
            // leaves out of its sums.
            db.Payments.Add(new Payment
            {
                SaleId = sale.Id,
                Method = refundMethod,
                Amount = totals.GrandTotal,
                ReceivedAmount = totals.GrandTotal,
                ChangeAmount = 0,
                IsRefund = true,
                OccurredAt = sale.OccurredAt
            });

            db.AuditLogs.Add(new AuditLog
            {
                OccurredAt = DateTime.Now,
                Category = "Sale",
                Action = "return",
                Detail = $"{receiptNo} -{totals.GrandTotal:N2}",
                Username = username
            });

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);

            FileLogger.Write("Sale", "return", $"{receiptNo} iade tamamlandı ({totals.GrandTotal:N2})");
            // The grand total is returned positive with zero change.
            return new CheckoutResult(sale.Id, receiptNo, totals.GrandTotal, 0);
        }
        catch (EkoValidationException)
        {
            // Rolled back and rethrown unchanged, as in checkout.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are rolled back, logged and wrapped with the original as inner
            // exception.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Sale", "return-error", ex.ToString());
            throw new InvalidOperationException(
                "İade tamamlanamadı. İşlem veritabanına kaydedilmedi.", ex);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Marks a completed sale CANCELLED and turns back its effects: stock for each item, limit
    /// used, and debt posted to the customer, all in one transaction; the sale row itself is kept.
    /// </summary>
    public async Task CancelSaleAsync(int saleId, string? reason, string username, CancellationToken ct = default)
    {
        var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // Items and payments are loaded together because stock and money are both reversed
            // from them.
            var sale = await db.Sales.Include(s => s.Items).Include(s => s.Payments).FirstOrDefaultAsync(s => s.Id == saleId, ct).ConfigureAwait(false)
                       ?? throw new EkoValidationException("Satış bulunamadı.");
            // Only COMPLETED sales can be cancelled; return receipts get their own message and any
            // other status counts as already cancelled.
            if (sale.Status == "RETURN")
                throw new EkoValidationException("İade fişi iptal edilemez.");
            if (sale.Status != "COMPLETED")
                throw new EkoValidationException("Bu satış zaten iptal edilmiş.");

            sale.Status = "CANCELLED";
            sale.CancelReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

            foreach (var item in sale.Items)
            {
                // A product that no longer exists is skipped for stock, but the movement is still
                // written with a null BalanceAfter.
                var product = await db.Products.FindAsync(new object[] { item.ProductId }, ct).ConfigureAwait(false);
                if (product is not null)
                {
                    product.StockQuantity = MoneyCalculationService.Round(product.StockQuantity + item.Quantity);
                    product.Version++;
                }

                db.StockMovements.Add(new StockMovement
                {
                    ProductId = item.ProductId,
                    OccurredAt = DateTime.Now,
                    Type = "RETURN",
                    Direction = 1,
                    Quantity = item.Quantity,
                    BalanceAfter = product?.StockQuantity,
                    ReferenceType = "SALE_CANCEL",
                    ReferenceId = sale.Id,
                    Note = reason,
                    UnitCost = item.UnitCost // iptalde çıkarken kaydetmiş olduğumuz maliyeti birebir iade et
                });
            }

            if (sale.CustomerId.HasValue)
            {
                // Adds back every LIMIT payment that is not a refund and records an IADE limit
                // move.
                var limitRefund = MoneyCalculationService.Round(sale.Payments.Where(p => p.Method == "LIMIT" && !p.IsRefund).Sum(p => p.Amount));
                var customer = await db.Customers.FindAsync(new object[] { sale.CustomerId }, ct).ConfigureAwait(false);
                if (customer is not null && limitRefund > 0)
                {
                    db.CustomerLimitMoves.Add(new CustomerLimitMove
                    {
                        CustomerId = customer.Id,
                        OccurredAt = DateTime.Now,
                        Kind = "IADE",
                        Amount = limitRefund,
                        ReferenceType = "SATIS_IPTAL",
                        ReferenceNo = sale.ReceiptNumber,
                        Description = "Satış iptali " + sale.ReceiptNumber
                    });
                    customer.LimitBalance = MoneyCalculationService.Round(customer.LimitBalance + limitRefund);
                    customer.Version++;
                }

                // Debt is worked out as in checkout: grand total minus non-VERESIYE payments.
                // Example: total 100 with 60 cash gives an ALACAK of 40 that lowers Balance by 40.
                var debt = MoneyCalculationService.Round(sale.GrandTotal - sale.Payments
                    .Where(p => p.Method != "VERESIYE" && !p.IsRefund).Sum(p => p.Amount));
                if (customer is not null && debt > 0)
                {
                    db.CustomerTransactions.Add(new CustomerTransaction
                    {
                        CustomerId = customer.Id,
                        OccurredAt = DateTime.Now,
                        Direction = "ALACAK",
                        Amount = debt,
                        ReferenceType = "SALE_CANCEL",
                        ReferenceNo = sale.ReceiptNumber,
                        Description = "Satış iptali " + sale.ReceiptNumber
                    });
                    customer.Balance = MoneyCalculationService.Round(customer.Balance - debt);
                }
            }

            // With a null reason the Detail is the receipt number followed by a space.
            db.AuditLogs.Add(new AuditLog
            {
                OccurredAt = DateTime.Now,
                Category = "Sale",
                Action = "cancel",
                Detail = sale.ReceiptNumber + " " + reason,
                Username = username
            });

            // One save then commit writes the status, stock, customer changes and audit row
            // together.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Sale", "cancel", $"{sale.ReceiptNumber} iptal edildi");
        }
        catch (EkoValidationException)
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Sale", "cancel-error", ex.ToString());
            throw new InvalidOperationException("Satış iptal edilemedi.", ex);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns null when no sale has this id; items and payments are loaded with it.
    /// </summary>
    public Task<Sale?> GetWithDetailsAsync(int saleId, CancellationToken ct = default)
    {
        return db.Sales.Include(s => s.Items).Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.Id == saleId, ct);
    }
    /// <summary>
    /// The last sale is the highest Id, whatever its status or time, so returns and cancelled sales
    /// can come back.
    /// </summary>
    public Task<Sale?> GetLastSaleAsync(CancellationToken ct = default)
    => db.Sales.OrderByDescending(s => s.Id)
               .Include(s => s.Items).Include(s => s.Payments)
               .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Returns one page of sales filtered by date range, status, payment method and free text, with
    /// the total count for paging.
    /// </summary>
    public async Task<PagedResult<SaleRow>> SearchSalesAsync(
        DateTime? from, DateTime? to, string? method, string? status, string? query,
        int page, int pageSize, CancellationToken ct = default)
    {
        // Page is at least 1 and pageSize is clamped, e.g. 5 becomes 10 and 1000 becomes 500.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 500);

        // Defaults to the last 30 days through today; end is the next midnight and exclusive, so
        // from the 10th to the 12th covers the 10th 00:00 up to the 13th 00:00.
        var start = (from ?? DateTime.Today.AddDays(-30)).Date;
        var end = (to ?? DateTime.Today).Date.AddDays(1);
        // Dates given in reverse are swapped: from the 12th to the 10th gives start 11 and end 13
        // first, then start 10 and end 13.
        if (end <= start)
        {
            (start, end) = (end.AddDays(-1), start.AddDays(1));
        }

        // Read-only query, so rows are not tracked.
        var q = db.Sales
            .AsNoTracking()
            .Include(s => s.Payments)
            .Include(s => s.Customer)
            .Where(s => s.OccurredAt >= start && s.OccurredAt < end);

        // Unknown status or method values are ignored rather than matching nothing.
        if (status is "COMPLETED" or "CANCELLED" or "RETURN")
            q = q.Where(s => s.Status == status);
        if (method is "CASH" or "CARD" or "OTHER" or "VERESIYE" or "LIMIT")
            q = q.Where(s => s.Payments.Any(p => p.Method == method));
        // The text matches receipt number or customer name without case by upper-casing both
        // sides.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var x = query.Trim().ToUpperInvariant();
            q = q.Where(s => s.ReceiptNumber.ToUpper().Contains(x)
                             || (s.Customer != null && s.Customer.Name.ToUpper().Contains(x)));
        }

        // The count is taken on the filtered query before paging, so it is the full match count.
        var total = await q.CountAsync(ct).ConfigureAwait(false);
        // Newest first, with Id breaking ties so pages do not shift between equal times.
        var rows = await q.OrderByDescending(s => s.OccurredAt).ThenByDescending(s => s.Id)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .ToListAsync(ct).ConfigureAwait(false);

        // PaymentSummary joins each distinct method's display label with "+", e.g. CASH and CARD
        // payments give "Nakit+Kart"; unknown codes appear as stored.
        var list = rows.Select(s => new SaleRow(
            s.Id, s.ReceiptNumber, s.OccurredAt,
            s.Customer?.Name,
            s.GrandTotal, s.Status, s.FiscalDocumentNo,
            string.Join("+", s.Payments.GroupBy(p => p.Method).Select(g =>
                g.Key switch
                {
                    "CASH" => "Nakit",
                    "CARD" => "Kart",
                    "OTHER" => "Diğer",
                    "VERESIYE" => "Veresiye",
                    "LIMIT" => "Limit",
                    _ => g.Key
                })))).ToList();
        return new PagedResult<SaleRow>(list, total, page, pageSize);
    }

    public sealed record SaleRow(
        int Id, string ReceiptNumber, DateTime OccurredAt, string? CustomerName,
        decimal GrandTotal, string Status, string? FiscalDocumentNo, string PaymentSummary);


    /// <summary>
    /// Reads the counter.receipt setting, treating a missing or unparsable value as 0, adds one and
    /// writes it back without saving; the caller's SaveChangesAsync stores it. Example: stored 41
    /// gives F000042.
    /// </summary>
    private async Task<string> NextReceiptNumberAsync(CancellationToken ct)
    {
        var setting = await db.Settings.FindAsync(new object[] { "counter.receipt" }, ct).ConfigureAwait(false);
        var current = setting is null ? 0 : (int.TryParse(setting.Value, out var n) ? n : 0);
        current++;
        if (setting is null)
            db.Settings.Add(new AppSetting { Key = "counter.receipt", Value = current.ToString() });
        else
            setting.Value = current.ToString();
        return $"F{current:000000}";
    }
}
