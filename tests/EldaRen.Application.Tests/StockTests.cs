/*
 * Checks stock counts from creation to finalization, then the Excel stock import. In the count
 * test, quantities are added to counts, compared against stock on hand, and finalized in one batch
 * that writes the counted stock. The import tests write the template, fill rows in it, map headers
 * to fields, and import. They check inserts, updates, per-row errors and progress reports, and
 * that fields the file does not carry keep their stored values.
 */
using ClosedXML.Excel;
using EldaRen.Core;
using EldaRen.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EldaRen.Application.Tests;

public class StockTests : DbTest
{
    [Fact]
    public async Task CountDifferenceAndFinalizeWriteCountedStock()
    {
        var a = await NewProductAsync("A", 10m, stock: 12m, buyPrice: 7.5m);
        var b = await NewProductAsync("B", 5m, stock: 3m);
        var counts = new StockCountService(Db);
        var c1 = await counts.CreateAsync(DateTime.Now, " Raf 1 ", "test");
        var c2 = await counts.CreateAsync(DateTime.Now, null, "test");
        // Count numbers are handed out in sequence.
        Assert.Equal(("S000001", "S000002"), (c1.CountNumber, c2.CountNumber));

        await counts.AddOrIncrementAsync(c1.Id, a.Id, 4m);
        // A second add for the same product adds to the first, 4 + 2 = 6.
        await counts.AddOrIncrementAsync(c1.Id, a.Id, 2m);
        await counts.AddOrIncrementAsync(c2.Id, a.Id, 4m);
        await counts.AddOrIncrementAsync(c1.Id, b.Id, 1m);
        var rowB = (await counts.ListItemsAsync(c1.Id)).Single(i => i.ProductId == b.Id);
        // Setting a quantity replaces it, so B goes from 1 to 3.
        await counts.SetItemQtyAsync(rowB.ItemId, 3m);
        Assert.Equal([("S000001", 2), ("S000002", 1)], (await counts.ListAsync()).Select(r => (r.CountNumber, r.ItemCount)).OrderBy(r => r));

        // B counted 3 against 3 on hand has no difference, so only A is listed. A is 12 on hand
        // and 6 counted, so -6. At a sale price of 10 that is -60, and at a buy price of 7.5 it is
        // -45.
        var diff = Assert.Single(await counts.DifferenceAsync(c1.Id, onlyDiff: true));
        Assert.Equal((12m, 6m, -6m, -60m, -45m), (diff.OnHand, diff.Counted, diff.DiffQty, diff.DiffSale, diff.DiffBuy));

        // The repeated id is counted once, giving two counts and two products.
        Assert.Equal(new StockCountService.FinalizeResult(2, 2), await counts.FinalizeAsync([c1.Id, c2.Id, c1.Id], "test"));
        var stock = Db.Products.AsNoTracking().ToDictionary(p => p.Code, p => p.StockQuantity);
        // A becomes the sum over both counts, 6 + 4 = 10. B stays 3.
        Assert.Equal((10m, 3m), (stock["A"], stock["B"]));
        var move = Db.StockMovements.Single(s => s.Type == "COUNT");
        // Only A changed, so there is one COUNT movement: out by 2, from 12 to 10.
        Assert.Equal((a.Id, -1, 2m, 10m), (move.ProductId, move.Direction, move.Quantity, move.BalanceAfter));
        var batch = Db.StockCountBatches.Single();
        // The batch lists the count numbers it closed, joined by commas.
        Assert.Equal(("K000001", "S000001,S000002"), (batch.BatchNumber, batch.CountNumbers));
        Assert.All(Db.StockCounts.AsNoTracking(), c => Assert.Equal(("FINALIZED", batch.Id), (c.Status, c.BatchId!.Value)));
        Assert.Equal(2, (await new ReportService(Db).FinalizeBatchAsync(batch.Id)).Table.Rows.Count);

        // A finalized count accepts no second finalization, no new items and no delete.
        await Assert.ThrowsAsync<EkoValidationException>(() => counts.FinalizeAsync([c1.Id], "test"));
        await Assert.ThrowsAsync<EkoValidationException>(() => counts.AddOrIncrementAsync(c1.Id, a.Id, 1m));
        await Assert.ThrowsAsync<EkoValidationException>(() => counts.DeleteAsync(c2.Id));
    }

    [Fact]
    public async Task ExcelImportInsertsUpdatesAndReportsBadRows()
    {
        var file = Path.Combine(AppPaths.DataDir, "stok.xlsx");
        StockImportService.WriteTemplate(file);
        using (var wb = new XLWorkbook(file))
        {
            var ws = wb.Worksheet(1);
            ws.Cell(3, 1).Value = "u2"; ws.Cell(3, 2).Value = "Kahve"; ws.Cell(3, 6).Value = "Gıda";
            // Cells use Turkish number formats: "1.234,50" and "2,5" read as 1234.50 and 2.5. A
            // tax of "0,18" is stored as 18. The code "u2" is stored upper-case.
            ws.Cell(3, 8).Value = "kg"; ws.Cell(3, 10).Value = "1.234,50"; ws.Cell(3, 11).Value = "0,18"; ws.Cell(3, 12).Value = "2,5";
            ws.Cell(4, 1).Value = "U3"; ws.Cell(4, 2).Value = "Hatalı"; ws.Cell(4, 8).Value = "KOLI";
            ws.Cell(5, 1).Value = "U2"; ws.Cell(5, 2).Value = "Tekrar";
            ws.Cell(6, 1).Value = "U4"; ws.Cell(6, 2).Value = "Fiyatsız"; ws.Cell(6, 10).Value = "on";
            wb.Save();
        }

        var headers = StockImportService.ReadHeaders(file);
        var map = StockImportFields.AutoMap(headers);
        Assert.Equal(StockImportFields.All.Length, map.Count);
        var rows = StockImportService.ReadRows(file);
        var import = new StockImportService(Db, new ProductService(Db));
        var progress = new Collect<ImportProgress>();

        var result = await import.ImportAsync(rows, map, createCategories: true, "test", progress);
        // Row 2 of the template and row 3 are inserted. Rows 4 to 6 fail, each for its own reason.
        Assert.Equal((2, 0), (result.Inserted, result.Updated));
        // Error messages use the sheet's row numbers, counting the header as row 1.
        Assert.Equal(["Satır 4: Birim bulunamadı: KOLI", "Satır 5: Dosyada tekrar eden kod: U2", "Satır 6: Satış Fiyatı sayı olmalı: 'on'"], result.Errors);
        Assert.Equal(["U00001", "U2"], result.WrittenCodes);
        // Progress is reported once per data row, rows 2 to 6, each with the total of 5. The
        // second report is for U2.
        Assert.Equal((5, 5, "U2"), (progress.Items.Count, progress.Items[^1].Total, progress.Items[1].Code));

        var coffee = Db.Products.AsNoTracking().Include(p => p.Category).Single(p => p.Code == "U2");
        Assert.Equal(("KG", 1234.50m, 18m, 2.5m, "Gıda", true), (coffee.UnitCode, coffee.SalePrice, coffee.TaxRate, coffee.StockQuantity, coffee.Category!.Name, coffee.IsActive));
        var sample = Db.Products.AsNoTracking().Include(p => p.Barcodes).Single(p => p.Code == "U00001");
        Assert.Equal((75m, false, "869000000001"), (sample.SalePrice, sample.IsScaleProduct, sample.Barcodes.Single().Barcode));
        // Only the category named in the file was created.
        Assert.Equal(1, Db.Categories.Count());

        var again = await import.ImportAsync(rows, map, createCategories: false, "test");
        // Importing the same rows again updates both stored products instead of inserting them.
        Assert.Equal((0, 2), (again.Inserted, again.Updated));

        // A blank header cell keeps its column, so the columns after it stay where they are.
        using (var wb = new XLWorkbook(file)) { wb.Worksheet(1).Cell(1, 3).Clear(); wb.Save(); }
        var gap = StockImportService.ReadHeaders(file);
        // With the third header cleared, there are still 18 headers, the empty one stays at index
        // 2, and the sale price maps to index 9.
        Assert.Equal((18, "", 9), (gap.Count, gap[2], StockImportFields.AutoMap(gap)["salePrice"]));
        Assert.Equal(18, StockImportService.ReadRows(file)[0].Length);
    }

    [Fact]
    public async Task ImportKeepsWhatTheFileDoesNotCarry()
    {
        await NewProductAsync("BSK01", 10m, stock: 50m, buyPrice: 6m, barcode: "8690000000017");
        var map = new Dictionary<string, int> { ["code"] = 0, ["name"] = 1, ["salePrice"] = 2 };
        await new StockImportService(Db, new ProductService(Db)).ImportAsync([["BSK01", "Bisküvi", "12"], ["YENI", "Yeni", "5"]], map, false, "test");

        var p = Db.Products.AsNoTracking().Include(p => p.Barcodes).ToDictionary(p => p.Code);
        // The file carries only code, name and price. The existing product gets the new price but
        // keeps its stock, buy price, tax and barcode.
        Assert.Equal((12m, 50m, 6m, 20m, "8690000000017"), (p["BSK01"].SalePrice, p["BSK01"].StockQuantity, p["BSK01"].BuyPrice, p["BSK01"].TaxRate, p["BSK01"].Barcodes.Single().Barcode));
        // A new product gets a tax rate of 20.
        Assert.Equal(20m, p["YENI"].TaxRate);
    }

    /// <summary>
    /// Stores each report at the moment Report is called. Unlike Progress&lt;T&gt;, nothing is
    /// posted to a synchronization context, so all reports are there once the import returns.
    /// </summary>
    private sealed class Collect<T> : IProgress<T>
    {
        public readonly List<T> Items = new();
        public void Report(T value) => Items.Add(value);
    }
}
