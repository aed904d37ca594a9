/*
 * Drives the restaurant order flow through RestaurantService against the test database and checks
 * the sales, stock and table states it leaves behind. Each test first builds one area with three
 * tables through TablesAsync. It then opens an order on a table, adds lines and payments, and
 * either closes the order into one sale or sells chosen lines as separate sales. The service keeps
 * no state of its own between calls: every read of Res builds a new one over the shared Db, so
 * everything that carries over lives in that context and its database.
 */
using EldaRen.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EldaRen.Application.Tests;

public class RestaurantTests : DbTest
{
    /// <summary>
    /// A new service is made on every access. Tests therefore rely only on what the previous call
    /// saved or tracked in Db.
    /// </summary>
    private RestaurantService Res => new(Db);

    private async Task<List<ResTableRow>> TablesAsync()
    {
        var area = await Res.SaveAreaAsync(0, "Salon");
        // Later checks expect codes M1 to M3 from the lower-case prefix "m", and display names
        // such as "Masa 1".
        Assert.Equal(3, await Res.BulkAddTablesAsync(area.Id, "Masa", "m", 3, null, 4));
        return await Res.ListTablesAsync(area.Id);
    }

    [Fact]
    public async Task TableOrderFromOpeningToCloseBecomesASale()
    {
        var tables = await TablesAsync();
        var p = await NewProductAsync("K", 12.5m, stock: 10m);
        var order = await Res.OpenOrderAsync(tables[0].Id, "garson");
        // Opening an order on a table that already has an open order returns that same order
        // instead of a second one.
        Assert.Equal(order.Id, (await Res.OpenOrderAsync(tables[0].Id, "garson")).Id);
        await Res.AddItemAsync(order.Id, p.Id, "Kahve", 2m, 12.5m, " şekersiz ");
        var extra = await Res.AddItemAsync(order.Id, p.Id, "Kahve", 1m, 12.5m);
        // Removing the extra line keeps the order at 2 × 12.5 = 25. That is the total the table
        // row shows below.
        await Res.RemoveItemAsync(extra.Id);
        // The move frees M1 and logs the "MasaDegisti" activity checked at the end.
        await Res.TransferAsync(order.Id, tables[1].Id, "garson");

        var rows = await Res.ListTablesAsync();
        Assert.Equal([("M1", "EMPTY", null, 0m), ("M2", "OCCUPIED", order.Id, 25m), ("M3", "EMPTY", null, 0m)],
            rows.Select(r => (r.Code, r.Status, r.OrderId, r.GrandTotal)));

        var paid = await Res.AddPaymentAsync(order.Id, "cash", 10m, "garson");
        // 10 paid of 25 is 0.4 of the order, so the single line of quantity 2 counts 2 × 0.4 = 0.8
        // as paid.
        Assert.Equal((10m, 0.8m), (paid.PaidTotal, paid.Items.Single().PaidQuantity));
        // Closing is refused while 15 is still owed.
        await Assert.ThrowsAsync<EkoValidationException>(() => Res.CloseOrderAsync(order.Id, "garson"));
        // A card payment even 0.02 above the 15 still owed is rejected.
        await Assert.ThrowsAsync<EkoValidationException>(() => Res.AddPaymentAsync(order.Id, "CARD", 15.02m, "garson"));
        await Res.AddPaymentAsync(order.Id, "CARD", 15m, "garson");

        var result = await Res.CloseOrderAsync(order.Id, "garson");
        var sale = (await Sales.GetWithDetailsAsync(result.SaleId))!;
        // The two payments come to exactly 25, so no change is given. The lower-case "cash" is
        // stored as "CASH".
        Assert.Equal((25m, 0m), (sale.GrandTotal, sale.ChangeTotal));
        Assert.Equal(["CASH", "CARD"], sale.Payments.Select(x => x.Method));
        // Stock drops by the 2 kept units only, 10 - 2 = 8; the removed line never touched stock.
        Assert.Equal(8m, Db.Products.AsNoTracking().Single().StockQuantity);
        var closed = (await Res.GetOrderAsync(order.Id))!;
        Assert.Equal(("CLOSED", result.SaleId), (closed.Status, closed.SaleId!.Value));
        Assert.All(await Res.ListTablesAsync(), t => Assert.Equal("EMPTY", t.Status));
        Assert.Contains(Db.ResActivities, a => a.Action == "MasaDegisti");
    }

    [Fact]
    public async Task SplitSellsTheChosenLinesAndClosesTheOrderWhenAllAreSold()
    {
        var tables = await TablesAsync();
        var a = await NewProductAsync("A", 10m, stock: 5m);
        var b = await NewProductAsync("B", 5m, stock: 5m);
        var order = await Res.OpenOrderAsync(tables[0].Id, "garson");
        var ia = await Res.AddItemAsync(order.Id, a.Id, "A", 2m, 10m);
        var ib = await Res.AddItemAsync(order.Id, b.Id, "B", 1m, 5m);

        // Selling one A as its own sale takes 10 and leaves the order open at 25 with 10 paid.
        var (open, first) = await Res.PayItemsAsSaleAsync(order.Id, [(ia.Id, 1m)], "cash", "garson");
        Assert.Equal(("OPEN", 25m, 10m), (open.Status, open.GrandTotal, open.PaidTotal));
        // Only one A is left unsold, so asking for 1.5 is refused.
        await Assert.ThrowsAsync<EkoValidationException>(() => Res.PayItemsAsSaleAsync(order.Id, [(ia.Id, 1.5m)], "CASH", "garson"));

        // Selling everything that is left closes the order, and its SaleId points at this last
        // sale.
        var (closed, second) = await Res.PayItemsAsSaleAsync(order.Id, [(ia.Id, 1m), (ib.Id, 1m)], "CARD", "garson");
        Assert.Equal(("CLOSED", second), (closed.Status, closed.SaleId!.Value));
        Assert.Equal([10m, 15m], Db.Sales.OrderBy(s => s.Id).Select(s => s.GrandTotal));
        Assert.NotEqual(first, second);
        Assert.Equal("EMPTY", Assert.Single(await Res.ListTablesAsync(), t => t.Code == "M1").Status);
    }

    [Fact]
    public async Task CloseAfterASplitSaleSellsOnlyWhatWasNotSold()
    {
        var tables = await TablesAsync();
        var adana = await NewProductAsync("A", 250m, stock: 10m);
        var kola = await NewProductAsync("K", 22.5m, stock: 10m);
        var order = await Res.OpenOrderAsync(tables[0].Id, "garson");
        await Res.AddItemAsync(order.Id, adana.Id, "Adana", 1m, 250m);
        var ik = await Res.AddItemAsync(order.Id, kola.Id, "Kola", 2m, 22.5m);
        // The two colas (2 × 22.5 = 45) become a sale of their own, leaving only the 250 Adana for
        // the close.
        await Res.PayItemsAsSaleAsync(order.Id, [(ik.Id, 2m)], "CASH", "garson");
        await Res.AddPaymentAsync(order.Id, "CARD", 100m, "garson");
        await Res.AddPaymentAsync(order.Id, "CASH", 150m, "garson");

        var sale = (await Sales.GetWithDetailsAsync((await Res.CloseOrderAsync(order.Id, "garson")).SaleId))!;
        // The closing sale carries only the order's normal payments, 100 + 150 = 250. The split
        // sale's cash is not part of it.
        Assert.Equal([("CARD", 100m), ("CASH", 150m)], sale.Payments.Select(x => (x.Method, x.Amount)));
        Assert.Equal([45m, 250m], Db.Sales.OrderBy(s => s.Id).Select(s => s.GrandTotal));
        // Products are ordered by id, so Adana is 10 - 1 = 9 and cola is 10 - 2 = 8.
        Assert.Equal([9m, 8m], Db.Products.AsNoTracking().OrderBy(x => x.Id).Select(x => x.StockQuantity));
    }

    [Fact]
    public async Task ANormalPaymentBeforeASplitSaleGoesIntoTheClosingSale()
    {
        var tables = await TablesAsync();
        var adana = await NewProductAsync("A", 250m, stock: 10m);
        var order = await Res.OpenOrderAsync(tables[0].Id, "garson");
        var item = await Res.AddItemAsync(order.Id, adana.Id, "Adana", 1m, 250m);
        await Res.AddPaymentAsync(order.Id, "CARD", 100m, "garson");
        // 0.6 of the 250 line is 150, sold for cash. The 100 card paid earlier covers the
        // remaining 0.4.
        await Res.PayItemsAsSaleAsync(order.Id, [(item.Id, 0.6m)], "CASH", "garson");

        var sale = (await Sales.GetWithDetailsAsync((await Res.CloseOrderAsync(order.Id, "garson")).SaleId))!;
        Assert.Equal([("CARD", 100m)], sale.Payments.Select(x => (x.Method, x.Amount)));
        // The split sale of 150 and the closing sale of 100 add up to the line's 250, with nothing
        // counted twice.
        Assert.Equal(250m, Db.Sales.Sum(s => s.GrandTotal));
        Assert.Equal("CLOSED", Db.ResOrders.AsNoTracking().Single().Status);
    }

    [Fact]
    public async Task ALineAddedAfterAPaymentKeepsThePaidTotal()
    {
        var tables = await TablesAsync();
        var order = await Res.OpenOrderAsync(tables[0].Id, "garson");
        await Res.AddItemAsync(order.Id, null, "Adana", 1m, 250m);
        await Res.AddPaymentAsync(order.Id, "CASH", 40m, "garson");

        // A second, separate database context reads the order as stored rather than through Db's
        // tracked objects.
        using var fresh = EldaRen.Persistence.EkoDatabase.Open();
        await new RestaurantService(fresh).AddItemAsync(order.Id, null, "Kola", 1m, 45m);
        var saved = fresh.ResOrders.AsNoTracking().Single();
        // 250 + 45 = 295, while the 40 paid before the new line is kept.
        Assert.Equal((295m, 40m), (saved.GrandTotal, saved.PaidTotal));
    }

    [Fact]
    public async Task ClearTableCancelsOnlyAnUnpaidOpenOrder()
    {
        var tables = await TablesAsync();
        var o1 = await Res.OpenOrderAsync(tables[0].Id, "garson");
        await Res.AddItemAsync(o1.Id, null, "Su", 1m, 2m);
        var o2 = await Res.OpenOrderAsync(tables[1].Id, "garson");
        await Res.AddItemAsync(o2.Id, null, "Su", 1m, 2m);
        await Res.AddPaymentAsync(o2.Id, "CASH", 1m, "garson");

        // An order with no payment is cancelled, and the message counts its removed lines. Table
        // lookup ignores the case of the code.
        Assert.Equal("Masa 1: boşaltıldı (1 satır silindi).", await Res.ClearTableAsync("m1"));
        // An order with a payment on it is left as it is.
        Assert.Contains("dokunulmadi", await Res.ClearTableAsync("M2"));
        // A bare number finds table M3, which has no order.
        Assert.Contains("masa zaten boş", await Res.ClearTableAsync("3"));
        Assert.Contains("bulunamadı", await Res.ClearTableAsync("X9"));
        Assert.Equal(["CANCELLED", "OPEN"], Db.ResOrders.OrderBy(o => o.Id).Select(o => o.Status));
        // The order stays open with 1 of 2 paid, so closing it is refused.
        await Assert.ThrowsAsync<EkoValidationException>(() => Res.CloseOrderAsync(o2.Id, "garson"));
        // Moving the order onto the table it already sits on is refused.
        await Assert.ThrowsAsync<EkoValidationException>(() => Res.TransferAsync(o2.Id, tables[1].Id, "garson"));
    }
}
