/*
 * Reads the first worksheet of an Excel file into header names and string rows, writes a sample
 * template, and imports mapped rows as new or updated products. The caller reads the headers to
 * build a field-to-column map, reads the rows, then passes both to ImportAsync. ImportAsync loads
 * all products, categories and units once, keeps them in in-memory collections, and updates those
 * collections as each row is saved through ProductService. Fields absent from the map keep the
 * existing product's values. A failing row is recorded with its Excel row number and the loop
 * moves on to the next row.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

public sealed class StockImportService
{
    /// <summary>
    /// Shared context used to preload products, categories and units before the import loop.
    /// </summary>
    private readonly EkoDbContext db;
    /// <summary>
    /// Performs the actual product and category saves, so its validation errors surface as row
    /// errors.
    /// </summary>
    private readonly ProductService products;

    public StockImportService(EkoDbContext db, ProductService products)
    {
        this.db = db;
        this.products = products;
    }

    // ============================ Excel okuma ============================

    public static List<string> ReadHeaders(string file)
    {
        using var wb = new XLWorkbook(file);
        var sheet = wb.Worksheets.First();
        // Header width comes from the last used cell in row 1, or 0 when the row is empty.
        // Range(1, 0) then yields an empty list.
        int width = sheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
        return Enumerable.Range(1, width).Select(i => sheet.Row(1).Cell(i).GetValue<string>()).ToList();
    }

    public static List<string[]> ReadRows(string file, int maxRows = 200_000)
    {
        using var wb = new XLWorkbook(file);
        var sheet = wb.Worksheets.First();
        // The header width fixes every row array's length, so cells to the right of the last
        // header are never read.
        int width = sheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
        var rows = new List<string[]>();
        // Skip(1) drops the first used row as the header. maxRows is applied before blank rows are
        // filtered out.
        foreach (var row in sheet.RowsUsed().Skip(1).Take(maxRows))
        {
            var arr = new string[width];
            for (int i = 0; i < width; i++)
                arr[i] = row.Cell(i + 1).GetValue<string>();
            // A row whose values lie only beyond the header width becomes all blank here and is
            // dropped.
            if (!arr.All(string.IsNullOrWhiteSpace)) rows.Add(arr);
        }
        return rows;
    }

    /// <summary>Örnek şablon dosyası üretir.</summary>
    public static void WriteTemplate(string file)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Stok");

        // Header order must match the sample array, because index i fills column i + 1 in both
        // loops.
        string[] headers =
        {
            "Stok Kodu", "Ürün Adı", "Kısa Ad", "Barkod", "İkinci Barkod", "Kategori", "Marka",
            "Birim", "Alış Fiyatı", "Satış Fiyatı", "KDV", "Stok", "Min. Stok", "Maks. Stok",
            "Terazi Ürünü", "Gramajlı", "Açıklama", "Aktif"
        };
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
        }

        object[] sample =
        {
            "U00001", "Örnek Ürün", "Örnek", "869000000001", "", "Gıda", "Örnek Marka",
            "ADET", 50, 75, 20, 100, 10, 500, "H", "", "Örnek açıklama", "E"
        };
        for (int i = 0; i < sample.Length; i++)
            ws.Cell(2, i + 1).Value = XLCellValue.FromObject(sample[i]);

        ws.Columns().AdjustToContents();
        wb.SaveAs(file);
    }

    // ============================ İçe aktarma ============================

    public async Task<ImportResult> ImportAsync(
        List<string[]> rows,
        Dictionary<string, int> map,
        bool createCategories,
        string username,
        IProgress<ImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Case-insensitive lookup by code. Barcodes are loaded so that unmapped barcode columns
        // can be carried over from the stored product.
        var productsByCode = await db.Products.Include(p => p.Barcodes).ToDictionaryAsync(p => p.Code, StringComparer.OrdinalIgnoreCase, ct).ConfigureAwait(false);
        var categories = await db.Categories.ToListAsync(ct).ConfigureAwait(false);
        var units = (await db.Units.ToListAsync(ct).ConfigureAwait(false)).ToDictionary(u => u.Code, StringComparer.OrdinalIgnoreCase);

        int inserted = 0, updated = 0;
        var errors = new List<string>();
        var written = new List<string>();
        // The first occurrence of a code in the file is processed, and every later repeat becomes
        // a row error.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // dosyadaki tekrarlar

        for (int r = 0; r < rows.Count; r++)
        {
            ct.ThrowIfCancellationRequested();
            // Row index 0 is reported as Excel row 2, because the header occupies row 1.
            int excelRow = r + 2; // başlık 1. satır
            try
            {
                string code = Cell(rows[r], "code", map).ToUpperInvariant();
                string name = Cell(rows[r], "name", map);

                if (code.Length == 0) throw new EkoValidationException("Stok kodu boş.");
                if (name.Length == 0) throw new EkoValidationException("Ürün adı boş.");
                if (!seenCodes.Add(code))
                    throw new EkoValidationException($"Dosyada tekrar eden kod: {code}");

                // Eşlenmeyen alanlar mevcut üründe korunur; yeni üründe kartın varsayılanı (KDV) kalır.
                productsByCode.TryGetValue(code, out var existing);
                // A new product starts from a blank Product whose tax rate comes from the edit
                // model's default, so unmapped fields take those defaults.
                var old = existing ?? new Product { TaxRate = new ProductEditModel().TaxRate };

                // Kategori: ada göre bul, yoksa (isteğe bağlı) oluştur
                int? categoryId = map.ContainsKey("category") ? null : old.CategoryId;
                string catName = Cell(rows[r], "category", map);
                if (catName.Length > 0)
                {
                    var cat = categories.FirstOrDefault(c => string.Equals(c.Name, catName, StringComparison.OrdinalIgnoreCase));
                    if (cat is null)
                    {
                        if (!createCategories)
                            throw new EkoValidationException($"Kategori bulunamadı: {catName}");
                        // The created category is added to the local list, so later rows with the
                        // same name reuse it and NewCategoryCode sees its code.
                        cat = await products.SaveCategoryAsync(0, NewCategoryCode(categories, catName), catName, ct).ConfigureAwait(false);
                        categories.Add(cat);
                    }
                    categoryId = cat.Id;
                }

                // An unmapped unit keeps the stored unit, and a blank cell falls back to ADET. The
                // unit lookup ignores case, but the value is upper-cased before it is saved.
                string unitCode = map.ContainsKey("unit") ? Cell(rows[r], "unit", map) : old.UnitCode;
                if (unitCode.Length == 0) unitCode = "ADET";
                unitCode = unitCode.ToUpperInvariant();
                if (!units.ContainsKey(unitCode))
                    throw new EkoValidationException($"Birim bulunamadı: {unitCode}");

                // Mapped fields are read from the cell and parsed by StockImportFields; unmapped
                // fields are copied from old. Group, special code, weight, local production and
                // image fields are always copied. An unmapped primary barcode falls back to the
                // stored primary, and an unmapped secondary falls back to the first non-primary
                // barcode, else to empty.
                var model = new ProductEditModel
                {
                    Code = code,
                    Name = name,
                    ShortName = map.ContainsKey("shortName") ? Cell(rows[r], "shortName", map) : old.ShortName,
                    PrimaryBarcode = map.ContainsKey("barcode1") ? Cell(rows[r], "barcode1", map) : old.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode ?? "",
                    SecondaryBarcode = map.ContainsKey("barcode2") ? Cell(rows[r], "barcode2", map) : old.Barcodes.FirstOrDefault(b => !b.IsPrimary)?.Barcode ?? "",
                    CategoryId = categoryId,
                    Brand = map.ContainsKey("brand") ? Cell(rows[r], "brand", map) : old.Brand,
                    MainGroup = old.MainGroup, SubGroup = old.SubGroup,
                    SpecialCode1 = old.SpecialCode1, SpecialCode2 = old.SpecialCode2, SpecialCode3 = old.SpecialCode3,
                    UnitCode = unitCode,
                    BuyPrice = map.ContainsKey("buyPrice") ? StockImportFields.ParseDecimal(Cell(rows[r], "buyPrice", map), "Alış Fiyatı") : old.BuyPrice,
                    SalePrice = map.ContainsKey("salePrice") ? StockImportFields.ParseDecimal(Cell(rows[r], "salePrice", map), "Satış Fiyatı") : old.SalePrice,
                    TaxRate = map.ContainsKey("taxRate") ? StockImportFields.ParseTax(Cell(rows[r], "taxRate", map)) : old.TaxRate,
                    StockQuantity = map.ContainsKey("stock") ? StockImportFields.ParseDecimal(Cell(rows[r], "stock", map), "Stok") : old.StockQuantity,
                    MinStock = map.ContainsKey("minStock") ? StockImportFields.ParseDecimal(Cell(rows[r], "minStock", map), "Min. Stok") : old.MinStock,
                    MaxStock = map.ContainsKey("maxStock") ? StockImportFields.ParseDecimal(Cell(rows[r], "maxStock", map), "Maks. Stok") : old.MaxStock,
                    WeightGrams = old.WeightGrams, IsLocalProduction = old.IsLocalProduction,
                    IsScaleProduct = map.ContainsKey("isScale") ? StockImportFields.ParseBool(Cell(rows[r], "isScale", map), false) : old.IsScaleProduct,
                    IsWeighted = map.ContainsKey("isWeighted") ? StockImportFields.ParseBool(Cell(rows[r], "isWeighted", map), false) : old.IsWeighted,
                    Description = map.ContainsKey("description") ? Cell(rows[r], "description", map) : old.Description,
                    IsActive = map.ContainsKey("isActive") ? StockImportFields.ParseBool(Cell(rows[r], "isActive", map), true) : old.IsActive,
                    ImagePath = old.ImagePath,
                };

                Product saved;
                // Copying Id and Version makes SaveAsync work on the stored record. Both branches
                // otherwise differ only in which counter grows.
                if (existing is not null)
                {
                    model.Id = existing.Id;
                    model.Version = existing.Version;
                    saved = await products.SaveAsync(model, username, ct).ConfigureAwait(false);
                    productsByCode[code] = saved;
                    updated++;
                }
                else
                {
                    saved = await products.SaveAsync(model, username, ct).ConfigureAwait(false);
                    productsByCode[code] = saved;
                    inserted++;
                }
                written.Add(code);

                // Progress is 1-based, so the last row reports rows.Count of rows.Count.
                progress?.Report(new ImportProgress(
                    r + 1, rows.Count, code, name,
                    saved.SalePrice.ToString("N2"), saved.StockQuantity.ToString("N2")));
            }
            catch (EkoValidationException ex)
            {
                // Validation messages reach the caller as they are, prefixed with the Excel row
                // number.
                errors.Add($"Satır {excelRow}: {ex.Message}");
                FileLogger.Write("Stock", "import-row", $"Satır {excelRow}: {ex.Message}");
                progress?.Report(new ImportProgress(r + 1, rows.Count, "", "", "", ""));
            }
            catch (Exception ex)
            {
                // Unexpected exceptions show only a generic row message. The full exception goes
                // to the log, and progress is still reported so the counter advances.
                errors.Add($"Satır {excelRow}: işlenemedi.");
                FileLogger.Write("Stock", "import-row-error", $"Satır {excelRow}: {ex}");
                progress?.Report(new ImportProgress(r + 1, rows.Count, "", "", "", ""));
            }
        }

        FileLogger.Write("Stock", "import",
            $"Excel aktarım tamamlandı: {inserted} yeni, {updated} güncelleme, {errors.Count} hata.");
        return new ImportResult(inserted, updated, errors, written);
    }

    /// <summary>
    /// Returns empty when the key is unmapped or its column index lies past the row's end;
    /// otherwise returns the trimmed cell text.
    /// </summary>
    private static string Cell(string[] r, string key, Dictionary<string, int> map)
        => map.TryGetValue(key, out var i) && i < r.Length ? r[i].Trim() : string.Empty;

    /// <summary>Kategori için kod üretir: adın harf ve rakamları, çakışırsa sayı ekler.</summary>
    private static string NewCategoryCode(List<Category> existing, string name)
    {
        // The code is built from the letters and digits of the normalized name, upper-cased, and
        // falls back to KAT when none remain.
        string basis = new string(StockImportFields.NormalizeHeader(name).Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        if (basis.Length == 0) basis = "KAT";
        // Truncation happens before any suffix is added, so a suffixed code can exceed 20
        // characters.
        basis = basis[..Math.Min(20, basis.Length)];

        string code = basis;
        int n = 1;
        // The first retry appends 2, because n is pre-incremented. If GIDA and GIDA2 already
        // exist, the result is GIDA3.
        while (existing.Any(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)))
            code = $"{basis}{++n}";
        return code;
    }
}
