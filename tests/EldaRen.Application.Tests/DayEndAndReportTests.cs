/*
 * SellDayAsync builds one day of trading, and the tests check that the day-end summary and each
 * report derive matching figures from it. The day holds two completed sales, one sale that is then
 * cancelled, and one cash return. Every line is priced at 10 per unit, on a product that starts
 * with 10 in stock and a cost of 6.
 */
using System.Data;
using EldaRen.Core;
using Xunit;

namespace EldaRen.Application.Tests;

public class DayEndAndReportTests : DbTest
{
    private async Task SellDayAsync()
    {
        var p = await NewProductAsync("P", 10m, stock: 10m, buyPrice: 6m);
        var c = await NewCustomerAsync("C1");
        // Paying 20 with 50 handed over is what produces the change total of 30 asserted later.
        await Sales.CheckoutAsync([new SaleLineInput(p.Id, 2m)], [new PaymentInput("CASH", 20m, 50m)], null, "kasa");
        await Sales.CheckoutAsync([new SaleLineInput(p.Id, 1m)], [new PaymentInput("CARD", 4m), new PaymentInput("VERESIYE", 6m)], c.Id, "kasa");
        var cancelled = await Sales.CheckoutAsync([new SaleLineInput(p.Id, 3m)], [new PaymentInput("CASH", 30m)], null, "kasa");
        await Sales.CancelSaleAsync(cancelled.SaleId, null, "kasa");
        await Sales.ReturnAsync([new SaleLineInput(p.Id, 1m)], "CASH", null, "kasa");
    }

    [Fact]
    public async Task DayEndTotalsCompletedReturnedAndCancelledSalesByMethod()
    {
        await SellDayAsync();
        var dayEnds = new DayEndService(Db);
        var d = await dayEnds.TakeAsync(DateTime.Now, "kasa");
        Assert.Equal((DateTime.Today, 2, 1, 1), (d.Day, d.SaleCount, d.CancelledCount, d.ReturnCount));
        // The return counts as -10 and the cancelled 30 is kept apart from GrandTotal 20.
        Assert.Equal((20m, 30m, -10m, 30m), (d.GrandTotal, d.CancelledTotal, d.ReturnTotal, d.ChangeTotal));
        // Worked: cash is 20 received minus 10 refunded, giving 10; card 4 and credit 6 come from
        // the second sale.
        Assert.Equal((10m, 4m, 6m, 0m), (d.CashTotal, d.CardTotal, d.CreditTotal, d.OtherTotal));

        await dayEnds.MarkZAsync(d.Id, "OK");
        // Taking the same day again returns the stored record with its Z status rather than
        // creating a new one.
        var again = await dayEnds.TakeAsync(DateTime.Today, "kasa");
        Assert.Equal((d.Id, "OK"), (again.Id, again.ZStatus));
        Assert.Single(await dayEnds.ListAsync());
    }

    [Fact]
    public async Task ReportsSumTheSameDayFromTheirOwnSources()
    {
        await SellDayAsync();
        var reports = new ReportService(Db);
        string Value(ReportResult r, string label) => r.Summary.Single(s => s.Label == label).Value;
        string Tl(decimal v) => $"{v:N2} TL";

        var sales = await reports.SalesSummaryAsync(null, null);
        Assert.Equal(("2", Tl(30m), $"1 adet / {Tl(30m)}"), (Value(sales, "Satış adedi"), Value(sales, "Ciro"), Value(sales, "İptal")));
        var product = (await reports.ProductSalesAsync(null, null, "ürün")).Table.Rows[0];
        // A quantity of 3 is the completed 2 + 1; the cancelled 3 and the returned 1 do not change
        // this figure.
        Assert.Equal((3m, 30m), ((decimal)product["Miktar"], (decimal)product["Ciro"]));
        var stock = (await reports.StockReportAsync(null, onlyCritical: false)).Table.Rows[0];
        // Worked: 10 - 2 - 1 - 3 + 3 (cancel) + 1 (return) = 8 units, valued at the buy price 6
        // gives 48.
        Assert.Equal((8m, 48m), ((decimal)stock["Miktar"], (decimal)stock["Stok Değeri"]));
        Assert.Equal(Tl(6m), Value(await reports.CustomerReportAsync(null), "Toplam bakiye"));
        var cash = await reports.CashReportAsync(null, null);
        // Worked: collections of 24 are cash 20 plus card 4; the return refunds 10; the VERESIYE
        // part adds 6 of credit.
        Assert.Equal((Tl(24m), Tl(10m), Tl(6m)), (Value(cash, "Tahsilat"), Value(cash, "İade"), Value(cash, "Veresiye")));
        Assert.Equal(10m, (decimal)cash.Table.Select("Yöntem = 'Nakit'").Single()["Tutar"]);
        var profit = await reports.ProfitReportAsync(null, null, "RETAIL");
        Assert.Equal((Tl(25m) + " (KDV hariç)", Tl(7m)), (Value(profit, "Net satış"), Value(profit, "Brüt kâr")));
        // Four receipts: two completed sales, the cancelled sale and the return.
        Assert.Equal(4, (await reports.SaleReceiptsAsync(null, null, null, null, null)).Table.Rows.Count);
        Assert.Equal(1, (await reports.StockOnHandAsync("P")).Table.Rows.Count);
    }
}
