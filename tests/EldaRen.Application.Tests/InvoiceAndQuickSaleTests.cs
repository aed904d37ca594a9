/*
 * Tests InvoiceService and QuickSaleService on DbTest's fresh database. The purchase test follows
 * stock, average cost, buy price and supplier balance through save, edit and cancel. The sales
 * test forbids negative stock and checks that rejected invoices leave the invoice count and stock
 * as they were. The quick-sale test checks button order, colors, live prices and the cleanup done
 * on group delete.
 */
using EldaRen.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EldaRen.Application.Tests;

public class InvoiceAndQuickSaleTests : DbTest
{
    private InvoiceService Invoices => new(Db, new CustomerService(Db));

    [Fact]
    public async Task PurchaseInvoiceMovesStockCostAndBalanceAndEditOrCancelReverseIt()
    {
        var supplier = await NewCustomerAsync("T1");
        var p = await NewProductAsync("P1", 20m, stock: 10m, buyPrice: 5m);
        var inv = await Invoices.SaveAsync(new InvoiceSaveModel(0, "PURCHASE", " a-1 ", DateTime.Now, supplier.Id, null,
            [new InvoiceLineInput(p.Id, 10m, 8m)]), "test");
        Assert.Equal(("A-1", 80m, "OPEN"), (inv.InvoiceNumber, inv.GrandTotal, inv.Status));
        // Worked: 10 units at 5 plus 10 bought at 8 gives 20 units averaging (50 + 80) / 20 = 6.5;
        // the buy price becomes 8 and the supplier balance -80.
        Assert.Equal((20m, 6.5m, 8m, -80m), (p.StockQuantity, p.AverageCost, p.BuyPrice, supplier.Balance));
        // The purchase entry is listed ahead of the opening entry written when the product was
        // created.
        Assert.Equal(["PURCHASE", "OPENING"], (await new ProductService(Db).ListPriceHistoryAsync(p.Id)).Select(h => h.Source));

        await Invoices.SaveAsync(new InvoiceSaveModel(inv.Id, "PURCHASE", "A-1", DateTime.Now, supplier.Id, "düzeltme",
            [new InvoiceLineInput(p.Id, 4m, 8m)]), "test");
        // Editing to 4 units replaces the old effect rather than adding to it: stock is 10 + 4 =
        // 14, the balance is -32, and only one ALACAK transaction remains.
        Assert.Equal((14m, -32m), (p.StockQuantity, supplier.Balance));
        Assert.Equal(["ALACAK"], Db.CustomerTransactions.Select(t => t.Direction));

        await Invoices.CancelAsync(inv.Id, "test");
        // Cancelling reverses the invoice fully, back to 10 in stock and a zero balance;
        // cancelling again or editing the cancelled invoice is rejected.
        Assert.Equal((10m, 0m), (p.StockQuantity, supplier.Balance));
        Assert.Equal("CANCELLED", Assert.Single((await Invoices.SearchAsync("A-1", "PURCHASE", 1, 20)).Items).Status);
        await Assert.ThrowsAsync<EkoValidationException>(() => Invoices.CancelAsync(inv.Id, "test"));
        await Assert.ThrowsAsync<EkoValidationException>(() => Invoices.SaveAsync(new InvoiceSaveModel(inv.Id, "PURCHASE", "A-1", DateTime.Now, supplier.Id, null,
            [new InvoiceLineInput(p.Id, 1m)]), "test"));
    }

    [Fact]
    public async Task SalesInvoiceRulesRejectBadInputAndLeaveNothingBehind()
    {
        var customer = await NewCustomerAsync("M1");
        var p = await NewProductAsync("P1", 20m, stock: 1m);
        // With this setting at "0", the second sale of the single unit below is expected to fail.
        Db.Settings.Find("stock.allow_negative")!.Value = "0";
        Db.SaveChanges();
        await Invoices.SaveAsync(new InvoiceSaveModel(0, "SALES", "S-1", DateTime.Now, customer.Id, null, [new(p.Id, 1m)]), "test");
        // AsNoTracking reads the stored row, so 20 is the committed balance rather than whatever
        // the context holds in memory.
        Assert.Equal(20m, Db.Customers.AsNoTracking().Single(c => c.Id == customer.Id).Balance);

        // Rejected in turn: no stock left, "s-1" clashing with "S-1" once upper-cased, an unknown
        // invoice type, and an unknown customer id.
        await Assert.ThrowsAsync<EkoValidationException>(() => Invoices.SaveAsync(new(0, "SALES", "S-2", DateTime.Now, customer.Id, null, [new(p.Id, 1m)]), "test"));
        await Assert.ThrowsAsync<EkoValidationException>(() => Invoices.SaveAsync(new(0, "SALES", "s-1", DateTime.Now, customer.Id, null, [new(p.Id, 1m)]), "test"));
        await Assert.ThrowsAsync<EkoValidationException>(() => Invoices.SaveAsync(new(0, "IADE", "S-3", DateTime.Now, customer.Id, null, [new(p.Id, 1m)]), "test"));
        await Assert.ThrowsAsync<EkoValidationException>(() => Invoices.SaveAsync(new(0, "SALES", "S-3", DateTime.Now, 9999, null, [new(p.Id, 1m)]), "test"));
        Assert.Equal(1, Db.Invoices.Count());
        // The read is untracked so that the stored stock is checked; 0 means only the first sale
        // took effect.
        Assert.Equal(0m, Db.Products.AsNoTracking().Single().StockQuantity);
    }

    [Fact]
    public async Task QuickGroupsShowActiveProductButtonsInOrderWithLivePrices()
    {
        var quick = new QuickSaleService(Db);
        var g = await quick.SaveGroupAsync(0, " İçecek ");
        var a = await NewProductAsync("A", 5m);
        var b = await NewProductAsync("B", 7m);
        await quick.AddItemAsync(g.Id, a.Id, null);
        await quick.AddItemAsync(g.Id, b.Id, null);
        var items = (await quick.ListAsync()).Single().Items;
        // Moving the second button up puts B first; items still holds the earlier listing, so
        // items[0] is A's entry, which receives the color.
        await quick.MoveItemAsync(items[1].ItemId, up: true);
        await quick.SetItemColorAsync(items[0].ItemId, "#e3f2fd");

        var group = Assert.Single(await quick.ListAsync());
        Assert.Equal("İçecek", group.Name);
        // Prices are read from the products at listing time, the stored color comes back
        // upper-cased, and B has no color.
        Assert.Equal([("Ürün B", 7m, null), ("Ürün A", 5m, "#E3F2FD")], group.Items.Select(i => (i.Name, i.Price, (string?)i.Color)));

        // Rejected: the same product twice in one group, a color that is not a hex code, and a
        // blank group name.
        await Assert.ThrowsAsync<EkoValidationException>(() => quick.AddItemAsync(g.Id, a.Id, null));
        await Assert.ThrowsAsync<EkoValidationException>(() => quick.SetItemColorAsync(items[0].ItemId, "mavi"));
        await Assert.ThrowsAsync<EkoValidationException>(() => quick.SaveGroupAsync(0, " "));
        await quick.DeleteGroupAsync(g.Id);
        Assert.Empty(await quick.ListAsync());
        // Deleting the group also removed its button rows.
        Assert.Empty(Db.QuickGroupItems);
    }
}
