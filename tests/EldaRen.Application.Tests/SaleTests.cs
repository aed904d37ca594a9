/*
 * Checks checkout, credit and limit payments, cancellation, returns and input validation through
 * the base class's Sales service. Each test asserts the stored sale, payments, stock movements and
 * customer balances that one call leaves behind. The last test shows that every rejected checkout
 * writes nothing and does not use up a receipt number.
 */
using EldaRen.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EldaRen.Application.Tests;

public class SaleTests : DbTest
{
    [Fact]
    public async Task CheckoutWritesSaleMovesStockAndGivesChangeFromTenderedCash()
    {
        var p = await NewProductAsync("S1", 15m, stock: 5m, buyPrice: 9m);
        // As the payment window sends it: card 10, cash applied 18 of the 20 handed over.
        var r = await Sales.CheckoutAsync([new SaleLineInput(p.Id, 2m, DiscountAmount: 1m)],
            [new PaymentInput("CARD", 10m, 10m), new PaymentInput("CASH", 18m, 20m)], null, "kasa", cartDiscount: 1m);
        Assert.Equal(("F000001", 28m, 2m), (r.ReceiptNumber, r.GrandTotal, r.ChangeTotal));

        var sale = (await Sales.GetWithDetailsAsync(r.SaleId))!;
        // GrossSubtotal is taken after line discounts, 29, while DiscountTotal holds only the cart
        // discount.
        Assert.Equal((29m, 1m, 4.66m, 28m, 2m), (sale.GrossSubtotal, sale.DiscountTotal, sale.TaxTotal, sale.PaidTotal, sale.ChangeTotal));
        var item = Assert.Single(sale.Items);
        Assert.Equal((2m, 29m, 4.83m, 9m), (item.Quantity, item.LineTotal, item.TaxAmount, item.UnitCost));
        Assert.Equal(2m, sale.Payments.Single(x => x.Method == "CASH").ChangeAmount);
        var move = Db.StockMovements.Single(m => m.Type == "SALE");
        // The sale movement goes out (-1), 5 - 2 = 3, and references the sale's id.
        Assert.Equal((-1, 2m, 3m, sale.Id), (move.Direction, move.Quantity, move.BalanceAfter, move.ReferenceId));
        // The product entity tracked by Db is updated in place, so the test object already shows
        // the new stock.
        Assert.Equal(3m, p.StockQuantity);
        Assert.Equal("1", Db.Settings.Find("counter.receipt")!.Value);
        Assert.Equal(r.SaleId, (await Sales.GetLastSaleAsync())!.Id);
        // The receipt search matches a lower-case prefix. The summary joins the payment kinds in
        // order, card first.
        Assert.Equal("Kart+Nakit", Assert.Single((await Sales.SearchSalesAsync(null, null, "CARD", null, "f0000", 1, 20)).Items).PaymentSummary);
    }

    [Fact]
    public async Task CreditAndLimitPaymentsBookTheCustomerAndCancelReversesEverything()
    {
        var c = await NewCustomerAsync("C1", creditLimit: 50m);
        var p = await NewProductAsync("S1", 40m, stock: 10m);
        var r = await Sales.CheckoutAsync([new SaleLineInput(p.Id, 3m)],
            [new PaymentInput("LIMIT", 30m), new PaymentInput("VERESIYE", 90m)], c.Id, "kasa");
        // 3 × 40 = 120 is paid as 30 from the limit and 90 on credit. The limit drops from 50 to
        // 20 and the balance becomes 90.
        Assert.Equal((20m, 90m, 7m), (c.LimitBalance, c.Balance, p.StockQuantity));
        Assert.Equal(("BORC", 90m), Db.CustomerTransactions.Select(t => ValueTuple.Create(t.Direction, t.Amount)).Single());

        // The reason is stored without its surrounding spaces.
        await Sales.CancelSaleAsync(r.SaleId, " yanlış ", "kasa");
        // Cancelling restores the limit, the balance and the stock.
        Assert.Equal((50m, 0m, 10m), (c.LimitBalance, c.Balance, p.StockQuantity));
        Assert.Equal(("CANCELLED", "yanlış"), Db.Sales.Select(s => ValueTuple.Create(s.Status, s.CancelReason)).Single());
        Assert.Equal(["DUZELTME", "KULLANIM", "IADE"], Db.CustomerLimitMoves.OrderBy(m => m.Id).Select(m => m.Kind));
        // A sale that is already cancelled cannot be cancelled again.
        await Assert.ThrowsAsync<EkoValidationException>(() => Sales.CancelSaleAsync(r.SaleId, null, "kasa"));
    }

    [Fact]
    public async Task ReturnPutsStockBackAsANegativeSaleThatCannotBeCancelled()
    {
        var p = await NewProductAsync("S1", 40m, stock: 1m);
        var r = await Sales.ReturnAsync([new SaleLineInput(p.Id, 2m)], "CARD", null, "kasa");
        // The result reports a positive 80, while the stored sale below holds -80 with -2
        // quantity.
        Assert.Equal(40m * 2, r.GrandTotal);
        var sale = (await Sales.GetWithDetailsAsync(r.SaleId))!;
        Assert.Equal(("RETURN", -80m, -2m), (sale.Status, sale.GrandTotal, sale.Items.Single().Quantity));
        Assert.True(sale.Payments.Single().IsRefund);
        // A return adds stock: 1 + 2 = 3.
        Assert.Equal(3m, p.StockQuantity);
        await Assert.ThrowsAsync<EkoValidationException>(() => Sales.CancelSaleAsync(r.SaleId, null, "kasa"));
        // A return cannot be booked on credit.
        await Assert.ThrowsAsync<EkoValidationException>(() => Sales.ReturnAsync([new SaleLineInput(p.Id, 1m)], "VERESIYE", null, "kasa"));
    }

    [Fact]
    public async Task CheckoutRejectsInvalidPaymentsAndStockWithoutWritingAnything()
    {
        var p = await NewProductAsync("S1", 10m, stock: 1m);
        var c = await NewCustomerAsync("C1");
        // Negative stock is turned off here, so the 2-unit line against 1 in stock must fail.
        Db.Settings.Find("stock.allow_negative")!.Value = "0";
        Db.SaveChanges();
        SaleLineInput[] one = [new(p.Id, 1m)];
        var bad = new Func<Task>[]
        {
            () => Sales.CheckoutAsync([], [new PaymentInput("CASH", 10m)], null, "kasa"),
            () => Sales.CheckoutAsync(one, [new PaymentInput("CASH", 9.99m)], null, "kasa"),
            () => Sales.CheckoutAsync(one, [new PaymentInput("VERESIYE", 10m)], null, "kasa"),
            () => Sales.CheckoutAsync(one, [new PaymentInput("VERESIYE", 11m)], c.Id, "kasa"),
            () => Sales.CheckoutAsync(one, [new PaymentInput("LIMIT", 10m)], c.Id, "kasa"),
            () => Sales.CheckoutAsync(one, [new PaymentInput("CASH", 10m), new PaymentInput("CARD", 0m)], null, "kasa"),
            () => Sales.CheckoutAsync([new(p.Id, 2m)], [new PaymentInput("CASH", 20m)], null, "kasa"),
            () => Sales.CheckoutAsync([new(p.Id, 1m, -1m)], [new PaymentInput("CASH", 10m)], null, "kasa"),
        };
        // Every call in the list must throw the validation exception.
        foreach (var call in bad)
            await Assert.ThrowsAsync<EkoValidationException>(call);

        // No sale was stored and stock is unchanged after all the failures.
        Assert.Empty(Db.Sales.AsNoTracking());
        Assert.Equal(1m, Db.Products.AsNoTracking().Single(x => x.Id == p.Id).StockQuantity);
        // The first successful checkout still gets the first receipt number, so the failures used
        // none.
        Assert.Equal("F000001", (await Sales.CheckoutAsync(one, [new PaymentInput("CASH", 10m)], null, "kasa")).ReceiptNumber);
    }
}
