/*
 * Serves the product (stock card) screens over one EF Core context: paged search with global and
 * per-column filters, group and special-code filtering, loading and saving a card with its
 * barcodes, price history and stock movements, guarded deletion, bulk updates, automatic stock
 * codes and barcodes, scale PLU records and category upkeep. Every method reads and writes through
 * the single db field, so calls on one instance share that context's change tracking and must not
 * run at the same time. SaveAsync runs Validate and then Map to normalize the edit model, and
 * checks barcodes with EnsureBarcodeFreeAsync inside one transaction. SearchAsync and
 * MatchingIdsAsync both build on ApplyProductFilter, so the grid and other callers match groups by
 * the same rules.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;
using System.Linq.Expressions;

namespace EldaRen.Application;

/// <summary>Ürün/stok arama ve kaydetme — sayfalı, index’li, kart/liste ile paylaşılan.</summary>
public sealed class ProductService
{
    /// <summary>
    /// The one context every query and save in this class goes through; nothing here disposes it,
    /// so its lifetime belongs to whoever passes it in.
    /// </summary>
    private readonly EkoDbContext db;
    public ProductService(EkoDbContext db) => this.db = db;

    // ---- Listeleme -------------------------------------------------------

    public async Task<PagedResult<ProductRow>> SearchAsync(string? query,
        int? categoryId, bool? activeOnly, int page, int pageSize, bool stockZeroOrBelowOnly = false,
        ProductFilter? groupFilter = null, string? codeFilter = null,
        string? barcodeFilter = null, string? nameFilter = null, string? brandFilter = null,
        string? categoryFilter = null,
        CancellationToken ct = default)
    {
        // The paging inputs are forced into range rather than rejected: page 0 becomes 1, and
        // pageSize 5 becomes 10 while 1000 becomes 500.
        page     = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 500);

        // AsNoTracking is used because the rows are only projected into ProductRow records and
        // never saved back. The group filter is applied first, and every later condition is added
        // with another Where, so all of them are AND-ed together.
        var q = ApplyProductFilter(db.Products.AsNoTracking().AsQueryable(), groupFilter);
        if (activeOnly == true) q = q.Where(p => p.IsActive);
        if (categoryId.HasValue) q = q.Where(p => p.CategoryId == categoryId);
        if (stockZeroOrBelowOnly) q = q.Where(p => p.StockQuantity <= 0m);

        // Per-column filters → AND'ed with the global query below.
        if (!string.IsNullOrWhiteSpace(codeFilter))
        {
            // Each column filter is trimmed and matched as a substring, so "  12 " finds codes
            // such as "A120".
            var t = codeFilter.Trim();
            q = q.Where(p => p.Code.Contains(t));
        }
        if (!string.IsNullOrWhiteSpace(nameFilter))
        {
            var t = nameFilter.Trim();
            q = q.Where(p => p.Name.Contains(t));
        }
        if (!string.IsNullOrWhiteSpace(brandFilter))
        {
            var t = brandFilter.Trim();
            // Brand is nullable, so products without a brand are dropped before Contains is
            // applied.
            q = q.Where(p => p.Brand != null && p.Brand.Contains(t));
        }
        if (!string.IsNullOrWhiteSpace(categoryFilter))
        {
            // Filter by category NAME, looked up from the product's category.
            var t = categoryFilter.Trim();
            // The category name is found through a correlated subquery on Categories by id.
            // Products without a category are excluded up front.
            q = q.Where(p => p.CategoryId != null
                && db.Categories.Where(c => c.Id == p.CategoryId)
                                .Select(c => c.Name)
                                .FirstOrDefault()!.Contains(t));
        }

        // Barcode column filter — resolve product IDs from barcodes first.
        List<int>? barcodeIds = null;
        if (!string.IsNullOrWhiteSpace(barcodeFilter))
        {
            // The barcode column filter takes two round trips. The matching product ids are loaded
            // first, and that list is then sent back as an id-list condition in the main query. An
            // empty list means the search returns no rows.
            var t = barcodeFilter.Trim();
            barcodeIds = await db.ProductBarcodes.AsNoTracking()
                                  .Where(b => b.Barcode.Contains(t))
                                  .Select(b => b.ProductId).ToListAsync(ct).ConfigureAwait(false);
            q = q.Where(p => barcodeIds.Contains(p.Id));
        }

        // Global search: code or name contains the text, or a barcode matches exactly.
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Unlike the column filters, the global text matches a barcode only when it is equal
            // to the whole barcode, while code and name still match on a substring. For example,
            // "869" finds codes that contain 869 but not a barcode "8690001".
            var t = query.Trim();
            var exactIds = await db.ProductBarcodes
                .AsNoTracking()
                .Where(b => b.Barcode == t)
                .Select(b => b.ProductId)
                .ToListAsync(ct).ConfigureAwait(false);

            // The three alternatives are OR-ed together and then AND-ed with every filter above.
            q = q.Where(p =>
                p.Code.Contains(t) ||
                p.Name.Contains(t) ||
                exactIds.Contains(p.Id));
        }

        // The total is counted on the fully filtered query before Skip/Take, so it gives the
        // number of matching rows, not the size of the page.
        int total = await q.CountAsync(ct).ConfigureAwait(false);

        // Sorting by name gives a stable page order. Page 3 with size 50 skips 100 rows and takes
        // the next 50. The primary barcode and the category name are projected through subqueries,
        // so either can be null.
        var rows = await q
            .OrderBy(p => p.Name)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(p => new ProductRow(
                p.Id,
                p.Code,
                p.Name,
                p.Barcodes.Where(b => b.IsPrimary).Select(b => b.Barcode).FirstOrDefault(),
                db.Categories.Where(c => c.Id == p.CategoryId).Select(c => c.Name).FirstOrDefault(),
                p.UnitCode,
                p.SalePrice,
                p.TaxRate,
                p.StockQuantity,
                p.MinStock,
                p.IsActive,
                p.MainGroup,
                p.SubGroup,
                p.SpecialCode1,
                p.SpecialCode2,
                p.SpecialCode3,
                p.Brand))
            .ToListAsync(ct).ConfigureAwait(false);

        // The record gets the clamped page and pageSize back, not the caller's raw values.
        return new PagedResult<ProductRow>(rows, total, page, pageSize);
    }

    /// <summary>Return the DISTINCT, sorted non-empty values of each of the five
    /// group/special-code columns.</summary>
    public async Task<GroupLists> DistinctGroupsAsync(CancellationToken ct = default)
    {
        // Runs one column selector against the database, lets the database remove duplicates, and
        // then cleans the result in memory. Blank values are dropped, and the rest are trimmed and
        // deduplicated again, because " A" and "A" are different values in the database but the
        // same item here.
        async Task<List<string>> Get(Expression<Func<Product, string?>> sel)
        {
            // No whitespace filtering happens in SQL, so all distinct raw values, including null,
            // come back before the cleanup.
            var raw = await db.Products.AsNoTracking()
                .Select(sel)
                .Distinct()
                .ToListAsync(ct).ConfigureAwait(false);
            // Sorting uses the default in-memory string comparison, not the database collation.
            return raw.Where(s => !string.IsNullOrWhiteSpace(s))
                      .Select(s => s!.Trim())
                      .Distinct()
                      .OrderBy(s => s)
                      .ToList();
        }
        // The five queries are awaited one after another because a single context cannot run
        // queries at the same time. The argument order must match the positional order of the
        // GroupLists record.
        return new GroupLists(
            await Get(p => p.MainGroup),
            await Get(p => p.SubGroup),
            await Get(p => p.SpecialCode1),
            await Get(p => p.SpecialCode2),
            await Get(p => p.SpecialCode3));
    }

    /// <summary>Find an ACTIVE product by one of its attached barcodes
    /// (anywhere in the barcode list — primary or secondary). Returns null
    /// if no active product owns that barcode.</summary>
    public Task<Product?> FindByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        // A null or blank barcode returns null at once, without a query.
        var t = (barcode ?? string.Empty).Trim();
        if (t.Length == 0) return Task.FromResult<Product?>(null);
        // The result is tracked and comes with its barcodes loaded, so the caller can change it
        // and save it through this context. A product that is not active is not returned even when
        // it owns the barcode.
        return db.Products
            .Include(p => p.Barcodes)
            .FirstOrDefaultAsync(p => p.IsActive && p.Barcodes.Any(b => b.Barcode == t), ct);
    }

    // ---- Kart -------------------------------------------------------

    public Task<Product?> GetAsync(int id, CancellationToken ct = default) =>
        db.Products.Include(p => p.Barcodes).FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>Kaydeder. Yeniyse ekler, varsa günceller. "İşlem kaydet": stok
    /// değiştiyse stok hareketi (EVRAK_HAREKET) ekler. Barkod sayısı hiç
    /// otomatik artmaz — sadece kullanıcının yazdığı barkodlar kaydedilir.</summary>
    public async Task<Product> SaveAsync(ProductEditModel m, string? username = null,
        CancellationToken ct = default)
    {
        // Validate also normalizes m.Code and m.Name in place, and the duplicate-code checks and
        // Map below depend on those normalized values.
        Validate(m);

        var primary   = m.PrimaryBarcode.Trim();
        var secondary = m.SecondaryBarcode.Trim();
        // An empty second barcode is allowed; the two barcodes only have to differ when both are
        // filled in.
        if (!string.IsNullOrEmpty(secondary) && secondary == primary)
            throw new EkoValidationException("İkinci barkod, ana barkodla aynı olamaz.");

        // Everything from the barcode checks to the last SaveChanges runs in one transaction, so a
        // failure at any point rolls back the product row, its history, its barcodes and its stock
        // movement together.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // Both checks skip empty values and leave out this product's own id, so saving a card
            // again with its current barcodes passes.
            await EnsureBarcodeFreeAsync(primary, m.Id, "Ana barkod", ct).ConfigureAwait(false);
            await EnsureBarcodeFreeAsync(secondary, m.Id, "İkinci barkod", ct).ConfigureAwait(false);

            Product entity;
            // Id 0 marks a new card. Its code must be unused by every product, while an existing
            // card only checks the other products.
            if (m.Id == 0)
            {
                var dup = await db.Products.AnyAsync(p => p.Code == m.Code.Trim(), ct).ConfigureAwait(false);
                if (dup) throw new EkoValidationException("Bu stok kodu zaten kullanılıyor: " + m.Code.Trim());
                entity = new Product();
                db.Products.Add(entity);
            }
            else
            {
                // The card is loaded tracked and with its barcodes, so Map edits it in place. A
                // missing row means it was deleted after the card was opened.
                entity = await db.Products.Include(p => p.Barcodes)
                       .FirstOrDefaultAsync(p => p.Id == m.Id, ct).ConfigureAwait(false)
                       ?? throw new EkoValidationException("Kayıt bulunamadı. Başka bir kullanıcı silmiş olabilir.");
                // Optimistic check: the model carries the Version it was loaded with, and any save
                // through this service increments Version. A card opened before that save is
                // therefore refused here instead of overwriting the newer data.
                if (entity.Version != m.Version)
                    throw new EkoValidationException("Bu kart başka bir ekranda değiştirilmiş. Yenileyip tekrar deneyin.");

                var dup = await db.Products.AnyAsync(p => p.Id != m.Id && p.Code == m.Code.Trim(), ct).ConfigureAwait(false);
                if (dup) throw new EkoValidationException("Bu stok kodu zaten kullanılıyor: " + m.Code.Trim());
            }

            // Stok hareketi ve fiyat geçmişi için eski stoğu ve fiyatları hatırla
            // (yeni ürünse 0'dan başlar).
            var oldStock = m.Id == 0 ? 0m : entity.StockQuantity;
            // These values must be read before Map overwrites the entity. For a new product they
            // start at zero, so an opening stock of 5 later gives a change of +5.
            var oldBuy   = m.Id == 0 ? 0m : entity.BuyPrice;
            var oldSale  = m.Id == 0 ? 0m : entity.SalePrice;

            // From here on, the entity holds the rounded and normalized values, so the comparisons
            // below see exactly what will be stored.
            Map(m, entity);

            // Stokla açılan yeni üründe ilk ortalama maliyet alış fiyatıdır.
            if (m.Id == 0 && entity.StockQuantity > 0 && entity.BuyPrice > 0 && entity.AverageCost <= 0)
                entity.AverageCost = entity.BuyPrice;

            // Fiyat değiştiyse fiyat geçmişine yaz.
            bool isNew = m.Id == 0;
            // For an existing product, a history row is written only if the buy price or the sale
            // price actually changed after rounding. Saving a card with the same prices adds
            // nothing.
            if (!isNew)
            {
                if (entity.BuyPrice != oldBuy || entity.SalePrice != oldSale)
                    db.PriceHistory.Add(new ProductPriceHistory
                    {
                        ProductId  = entity.Id,
                        OccurredAt = DateTime.Now,
                        BuyPrice   = entity.BuyPrice,
                        SalePrice  = entity.SalePrice,
                        Source     = "CARD",
                        Username   = username,
                    });
            }

            // The first save gives a new product its database Id. The opening price row, the
            // barcodes and the stock movement below all need that Id.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            // Yeni ürün Id aldıktan sonra açılış fiyat kaydı yazılır.
            if (isNew)
            {
                // A new product always gets one OPENING price row, even when both prices are zero.
                db.PriceHistory.Add(new ProductPriceHistory
                {
                    ProductId  = entity.Id,
                    OccurredAt = DateTime.Now,
                    BuyPrice   = entity.BuyPrice,
                    SalePrice  = entity.SalePrice,
                    Source     = "OPENING",
                    Username   = username,
                });
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }

            // ---- Barkodlar: kullanıcının yazdığı birebir ----
            var existing = await db.ProductBarcodes.Where(b => b.ProductId == entity.Id).ToListAsync(ct).ConfigureAwait(false);
            // Barcodes are replaced, not merged. All stored rows for the product are removed, and
            // only the one or two values typed on the card are added, so clearing a field deletes
            // that barcode.
            db.ProductBarcodes.RemoveRange(existing);

            if (!string.IsNullOrEmpty(primary))
                db.ProductBarcodes.Add(new ProductBarcode
                {
                    ProductId = entity.Id, Barcode = primary, IsPrimary = true,
                });
            if (!string.IsNullOrEmpty(secondary))
                db.ProductBarcodes.Add(new ProductBarcode
                {
                    ProductId = entity.Id, Barcode = secondary, IsPrimary = false,
                });

            // ---- Stok hareket defteri (islem kaydet) ----
            // Stok değiştiyse eski/yeni stok farkını bir stok hareketi olarak yaz.
            var delta = entity.StockQuantity - oldStock;
            // The stock field on the card is treated as a counted balance. For example, old 10 and
            // new 7 give delta -3, which is written as a COUNT movement with Direction -1,
            // Quantity 3 and BalanceAfter 7. Unchanged stock writes no movement.
            if (delta != 0m)
            {
                db.StockMovements.Add(new StockMovement
                {
                    ProductId   = entity.Id,
                    OccurredAt  = DateTime.Now,
                    Type        = isNew ? "OPENING_STOCK" : "COUNT",
                    Direction   = delta > 0 ? 1 : -1,
                    Quantity    = Math.Abs(delta),
                    BalanceAfter = entity.StockQuantity,
                    Note        = isNew ? "Açılış stoğu" : "Stok kartından düzeltme",
                });
            }

            // Version is raised on every successful save, so any other screen still holding the
            // old value is refused at the check above.
            entity.Version++;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // The log line is written only after the commit succeeds.
            await tx.CommitAsync(ct).ConfigureAwait(false);

            FileLogger.Write("Stock", "save", "Stok kaydedildi: " + entity.Code);
            return entity;
        }
        catch (EkoValidationException) { await tx.RollbackAsync(ct).ConfigureAwait(false); throw; }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict raised by the database is reported to the user with the same
            // message as the Version mismatch above.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw new EkoValidationException("Bu kart başka bir ekranda değiştirilmiş. Yenileyip tekrar deneyin.");
        }
        catch (Exception ex)
        {
            // Any other failure is rolled back, logged in full, and wrapped so the caller sees one
            // message saying nothing was written, with the cause kept as the inner exception.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Stock", "save-error", ex.ToString());
            throw new InvalidOperationException("Stok kaydedilemedi. İşlem veritabanına yazılmadı.", ex);
        }
    }

    /// <summary>Stok kaydını siler. Satışlarda (SaleItem) veya faturalarda kullanılmışsa
    /// silinmez; bu durumda kullanıcı yalnızca pasife alabilir.</summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // The usage checks run before the transaction starts, so a product that was ever sold or
        // invoiced is refused without any write. Such products can only be set inactive.
        var entity = await db.Products.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Kayıt bulunamadı.");

        var usedInSales    = await db.SaleItems.AnyAsync(i => i.ProductId == id, ct).ConfigureAwait(false);
        if (usedInSales) throw new EkoValidationException("Bu ürün satışlarda kullanılmış, silinemez. Pasife alın.");

        var usedInInvoices = await db.InvoiceItems.AnyAsync(i => i.ProductId == id, ct).ConfigureAwait(false);
        if (usedInInvoices) throw new EkoValidationException("Bu ürün faturalarda kullanılmış, silinemez. Pasife alın.");

        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // Dependent rows are marked for removal before the product itself, and a single
            // SaveChanges then deletes all of them inside the transaction.
            db.ProductBarcodes.RemoveRange(db.ProductBarcodes.Where(b => b.ProductId == id));
            db.StockMovements.RemoveRange(db.StockMovements.Where(s => s.ProductId == id));
            // Bu üründe kalan terazi PLU kaydı da gider.
            var scales = await db.ScaleProducts.Where(s => s.ProductId == id).ToListAsync(ct).ConfigureAwait(false);
            db.ScaleProducts.RemoveRange(scales);
            db.Products.Remove(entity);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);

            FileLogger.Write("Stock", "delete", "Stok silindi: " + entity.Code);
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Stock", "delete-error", ex.ToString());
            throw new InvalidOperationException("Stok silinemedi.", ex);
        }
    }

    // ---- Ayarlar: kategori / birim (kod listeleri) ---------------------------------------------------

    public Task<List<Category>> ListCategoriesAsync(CancellationToken ct = default) =>
        db.Categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync(ct);

    /// <summary>
    /// Units are listed in code order.
    /// </summary>
    public Task<List<Unit>> ListUnitsAsync(CancellationToken ct = default) =>
        db.Units.OrderBy(u => u.Code).ToListAsync(ct);

    /// <summary>Seçili ürünlere toplu asgari stok atar.</summary>
    public async Task<int> UpdateMinStockAsync(IEnumerable<int> ids, decimal minStock,
                                               CancellationToken ct = default)
    {
        // A negative value is refused before rounding. The rounded value is the one stored and
        // also the one written to the log.
        if (minStock < 0) throw new EkoValidationException("Asgari stok negatif olamaz.");
        minStock = MoneyCalculationService.Round(minStock);

        // Duplicate ids are removed first, so the 1000 limit counts distinct products. A null
        // sequence is treated as empty and refused.
        var idList = ids?.Distinct().ToList() ?? new List<int>();
        if (idList.Count == 0) throw new EkoValidationException("Önce listeden ürün seçin.");
        if (idList.Count > 1000) throw new EkoValidationException("Tek seferde en fazla 1000 ürün güncellenebilir.");

        // Ids with no matching product are skipped quietly. For ids [3, 3, 8] where 8 does not
        // exist, the method updates one product and returns 1.
        var products = await db.Products
            .Where(p => idList.Contains(p.Id))
            .ToListAsync(ct).ConfigureAwait(false);

        foreach (var p in products)
        {
            p.MinStock = minStock;
            // Raising Version makes any card already open for these products fail its next save
            // with the "changed on another screen" message.
            p.Version++;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("Stock", "min-stock-bulk",
            $"{products.Count} ürün asgari stok={minStock:N2}");
        return products.Count;
    }

    /// <summary>Seçili ürünlere toplu ana/alt grup ve özel kod atar.
    /// Boş bırakılan alanlar değişmez.</summary>
    public async Task<int> BulkUpdateGroupsAsync(
        IEnumerable<int> ids, string? mainGroup, string? subGroup,
        string? code1, string? code2, string? code3,
        CancellationToken ct = default)
    {
        // The same selection rules as UpdateMinStockAsync apply: duplicate ids are removed, the
        // selection must not be empty, and at most 1000 products can be updated.
        var idList = ids?.Distinct().ToList() ?? new List<int>();
        if (idList.Count == 0) throw new EkoValidationException("Önce listeden ürün seçin.");
        if (idList.Count > 1000) throw new EkoValidationException("Tek seferde en fazla 1000 ürün güncellenebilir.");

        // Blank inputs become null and mean "leave this field alone", so this method cannot clear
        // a group. Special codes are upper-cased, matching the way Map stores them.
        var main = Blank(mainGroup);
        var sub  = Blank(subGroup);
        var c1   = BlankUpper(code1);
        var c2   = BlankUpper(code2);
        var c3   = BlankUpper(code3);

        // A call where every field is blank is refused instead of saving nothing.
        if (main == null && sub == null && c1 == null && c2 == null && c3 == null)
            throw new EkoValidationException("Değiştirilecek en az bir alan doldurun.");

        var products = await db.Products
            .Where(p => idList.Contains(p.Id))
            .ToListAsync(ct).ConfigureAwait(false);

        // Only the non-null fields are written on each product, and Version is raised as in the
        // other write paths.
        foreach (var p in products)
        {
            if (main != null) p.MainGroup = main;
            if (sub  != null) p.SubGroup = sub;
            if (c1   != null) p.SpecialCode1 = c1;
            if (c2   != null) p.SpecialCode2 = c2;
            if (c3   != null) p.SpecialCode3 = c3;
            p.Version++;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("Stock", "group-bulk", $"{products.Count} ürün grup/kod güncellendi");
        return products.Count;
    }

    /// <summary>
    /// Static and independent of the context, so it can be applied to any Product query. A null
    /// filter or one reporting IsEmpty leaves the query unchanged, and each filled field adds a
    /// substring condition that is AND-ed with the others.
    /// </summary>
    public static IQueryable<Product> ApplyProductFilter(IQueryable<Product> q, ProductFilter? filter)
    {
        if (filter is null || filter.IsEmpty)
            return q;

        if (!string.IsNullOrWhiteSpace(filter.MainGroup))
        {
            var t = filter.MainGroup.Trim();
            q = q.Where(p => p.MainGroup != null && p.MainGroup.Contains(t));
        }
        if (!string.IsNullOrWhiteSpace(filter.SubGroup))
        {
            var t = filter.SubGroup.Trim();
            q = q.Where(p => p.SubGroup != null && p.SubGroup.Contains(t));
        }
        if (!string.IsNullOrWhiteSpace(filter.SpecialCode1))
        {
            // Special-code search text is upper-cased because Map and the bulk update store these
            // codes upper-cased. Main and sub groups are stored as typed, so their search text is
            // only trimmed.
            var t = filter.SpecialCode1.Trim().ToUpperInvariant();
            q = q.Where(p => p.SpecialCode1 != null && p.SpecialCode1.Contains(t));
        }
        if (!string.IsNullOrWhiteSpace(filter.SpecialCode2))
        {
            var t = filter.SpecialCode2.Trim().ToUpperInvariant();
            q = q.Where(p => p.SpecialCode2 != null && p.SpecialCode2.Contains(t));
        }
        if (!string.IsNullOrWhiteSpace(filter.SpecialCode3))
        {
            var t = filter.SpecialCode3.Trim().ToUpperInvariant();
            q = q.Where(p => p.SpecialCode3 != null && p.SpecialCode3.Contains(t));
        }
        return q;
    }

    /// <summary>IDs of the products matching the Ana/Alt/special-code filter — same rules as ApplyProductFilter.</summary>
    public async Task<HashSet<int>> MatchingIdsAsync(ProductFilter? filter, CancellationToken ct = default)
    {
        // An empty filter gives an empty set, not "all products", so callers need to check IsEmpty
        // themselves before treating the set as a restriction.
        if (filter is null || filter.IsEmpty) return new HashSet<int>();

        var ids = await ApplyProductFilter(db.Products.AsNoTracking(), filter)
            .Select(p => p.Id)
            .ToListAsync(ct).ConfigureAwait(false);
        return ids.ToHashSet();
    }

    /// <summary>Sonraki otomatik stok kodu. Verilen önekle (ULKER.) başlayan
    /// kodlara bakar, sonuncudan devam eder → ULKER.0001, ULKER.0002...
    /// Önek yoksa hata verir (elle girilecek).</summary>
    public async Task<string> NextCodeAsync(string? prefix, int selfId = 0,
        CancellationToken ct = default)
    {
        // The prefix is trimmed and upper-cased to match codes, which Validate upper-cases. A
        // blank prefix is refused, so codes without a prefix have to be typed by hand.
        prefix = (prefix ?? string.Empty).Trim().ToUpperInvariant();
        if (prefix.Length == 0)
            throw new EkoValidationException("Önce marka önekini yazın (örn. ULKER.).");

        // The card being edited is left out by its id, so its own current code does not push the
        // next number up.
        var codes = await db.Products.AsNoTracking()
            .Where(p => p.Id != selfId && p.Code.StartsWith(prefix))
            .Select(p => p.Code)
            .ToListAsync(ct).ConfigureAwait(false);

        int max = 0;
        int width = 4; // mevcut önek yoksa 4 hane ile başlat (0001)
        foreach (var c in codes)
        {
            // Only codes whose remainder after the prefix is all digits count. With prefix "AB.",
            // codes "AB.0007", "AB.12" and "AB.X1" give 7 and 12, skip the last one, and return
            // "AB.0013". A longer remainder such as "AB.00012" widens the padding to 5 digits.
            // Digit runs too large for int are skipped by TryParse.
            var rest = c.Substring(prefix.Length);
            if (rest.Length == 0 || !rest.All(char.IsDigit)) continue;
            if (int.TryParse(rest, out var n))
            {
                if (n > max) max = n;
                if (rest.Length > width) width = rest.Length;
            }
        }
        return prefix + (max + 1).ToString().PadLeft(width, '0');
    }

    // ---- Barkod otomasyonu ----

    /// <summary>Verilen barkod başka bir ürüne kayıtlıysa true (kendi ürünü hariç).
    /// Kaydetme öncesi anlık uyarı için (SaveAsync aynı engeli ayrıca denetler).</summary>
    public Task<bool> BarcodeExistsAsync(string barcode, int selfId = 0, CancellationToken ct = default)
    {
        // Blank input returns false without a query. SaveAsync does not rely on this check; it
        // does its own through EnsureBarcodeFreeAsync.
        var t = (barcode ?? string.Empty).Trim();
        if (t.Length == 0) return Task.FromResult(false);
        return db.ProductBarcodes.AnyAsync(b => b.Barcode == t && b.ProductId != selfId, ct);
    }

    /// <summary>Otomatik barkod üretir. Önek 27/28/29 ise önek + 5 haneli rastgele
    /// kod (tartılı ürün), diğer öneklerde önek + 10 rastgele hane + EAN-13 kontrol hanesi.
    /// 1000 aday içinde başka üründe kayıtlı olmayan ilk değeri döndürür.</summary>
    public async Task<string> GenerateBarcodeAsync(string? prefixHint, int selfId = 0,
                                                   CancellationToken ct = default)
    {
        // Önekin ilk iki karakteri rakamsa önek olarak kullanılır; değilse 20.
        string prefix = new string((prefixHint ?? string.Empty).Trim().Take(2).Where(char.IsDigit).ToArray());
        // Only the first two characters of the hint are looked at, and they must both be digits.
        // "869123" gives "86", while "5X" or an empty hint falls back to "20".
        if (prefix.Length < 2) prefix = "20";
        var random = Random.Shared;

        // Each attempt queries the database once through BarcodeExistsAsync, so at most 1000
        // checks are made before giving up.
        for (int attempt = 0; attempt < 1000; attempt++)
        {
            string candidate;
            // For prefixes 27, 28 and 29, the candidate is 7 characters long: the prefix plus a
            // zero-padded number from 00000 to 99999. It has no check digit.
            if (prefix is "27" or "28" or "29")
            {
                // Tartılı ürün: önek + 5 haneli ürün kodu.
                candidate = prefix + random.Next(0, 100_000).ToString("D5");
            }
            else
            {
                // Diğer ürünler: 12 hane + EAN-13 kontrol hanesi.
                string first12 = prefix + string.Concat(Enumerable.Range(0, 10).Select(_ => random.Next(0, 10)));
                // The 2-digit prefix and 10 random digits form the 12 digits that EanCheckDigit
                // expects, and the check digit makes the barcode 13 digits long.
                candidate = first12 + EanCheckDigit(first12);
            }
            if (!await BarcodeExistsAsync(candidate, selfId, ct).ConfigureAwait(false))
                return candidate;
        }
        // Hiçbir yere oturmadı — kullanıcı elle girmek zorunda kalır.
        throw new EkoValidationException("Benzersiz barkod üretilemedi, tekrar deneyin.");
    }

    /// <summary>Ürünün fiyat geçmişi — yeniden eskiye, en çok 500 olay.</summary>
    public Task<List<ProductPriceHistory>> ListPriceHistoryAsync(int productId,
        CancellationToken ct = default) =>
        db.PriceHistory.AsNoTracking()
          .Where(h => h.ProductId == productId)
          .OrderByDescending(h => h.OccurredAt).ThenByDescending(h => h.Id)
          .Take(500)
          .ToListAsync(ct);

    // ---- Terazi PLU ----

    /// <summary>Terazi (PLU) programlama satırı.</summary>
    public sealed record ScaleProductRow(
        int ProductId, string Code, string Name, string ScaleName, string Barcode,
        decimal Price, string UnitCode, int Plu, DateTime? LastSentAt);

    /// <summary>Terazide programlanabilecek aktif ürünler + mevcut PLU'ları.</summary>
    public async Task<List<ScaleProductRow>> ListScaleProductsAsync(
        CancellationToken ct = default)
    {
        // Products, PLU rows and primary barcodes are loaded in three separate queries and joined
        // in memory by ProductId. Every ScaleProducts row is loaded, not only the rows for the
        // listed products.
        var products = await db.Products.AsNoTracking()
            .Where(p => p.IsActive && p.IsScaleProduct)
            .OrderBy(p => p.Name)
            .ToListAsync(ct).ConfigureAwait(false);
        var plus = await db.ScaleProducts.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        var barcodes = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.IsPrimary)
            .ToListAsync(ct).ConfigureAwait(false);

        return products.Select(p =>
        {
            // A product with no PLU row shows its ShortName as the scale name, Plu 0, an empty
            // barcode if it has no primary one, and no send time.
            var plu = plus.FirstOrDefault(s => s.ProductId == p.Id);
            return new ScaleProductRow(
                p.Id, p.Code, p.Name, plu?.ScaleName ?? p.ShortName,
                Barcode: barcodes.FirstOrDefault(b => b.ProductId == p.Id)?.Barcode ?? string.Empty,
                Price: p.SalePrice,
                UnitCode: p.UnitCode,
                Plu: plu?.Plu ?? 0,
                LastSentAt: plu?.LastSentAt);
        }).ToList();
    }

    /// <summary>PLU kaydet. 0 → kayıt silinir. PLU başka üründe kullanılıyorsa engellenir.</summary>
    public async Task SavePluAsync(int productId, int plu, CancellationToken ct = default)
    {
        // 0 is allowed and means "remove the PLU"; any value above 999999 or below 0 is refused.
        if (plu < 0 || plu > 999999)
            throw new EkoValidationException("PLU 0–999999 arasında olmalı.");

        var existing = await db.ScaleProducts.FirstOrDefaultAsync(s => s.ProductId == productId, ct)
                           .ConfigureAwait(false);

        if (plu == 0)
        {
            // Clearing a PLU that was never set leaves nothing to remove, and the save below then
            // writes nothing.
            if (existing != null) db.ScaleProducts.Remove(existing);
        }
        else
        {
            // A PLU number may belong to only one product. This product's own row is left out, so
            // saving the same PLU again passes.
            var pluTaken = await db.ScaleProducts.AnyAsync(s => s.ProductId != productId && s.Plu == plu, ct)
                            .ConfigureAwait(false);
            if (pluTaken) throw new EkoValidationException($"Bu PLU başka üründe kullanılıyor: {plu}");

            var p = await db.Products.FindAsync(new object[] { productId }, ct).ConfigureAwait(false)
                    ?? throw new EkoValidationException("Ürün bulunamadı.");
            // The scale name is copied from the product's current ShortName on every save, so a
            // renamed product gets the new name the next time its PLU is saved.
            if (existing == null)
                db.ScaleProducts.Add(new ScaleProduct
                {
                    ProductId = productId, Plu = plu, ScaleName = p.ShortName
                });
            else
            { existing.Plu = plu; existing.ScaleName = p.ShortName; }
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Verilen ürünlerin terazi kayıtlarına son gönderim zamanını damgalar.</summary>
    public async Task MarkScaleSentAsync(IEnumerable<int> productIds, CancellationToken ct = default)
    {
        // All rows marked in this call get the same local timestamp.
        var now = DateTime.Now;
        // One query runs per id, and ids with no PLU row are skipped. The single save at the end
        // writes all the stamps together.
        foreach (var id in productIds)
        {
            var s = await db.ScaleProducts.FirstOrDefaultAsync(x => x.ProductId == id, ct)
                        .ConfigureAwait(false);
            if (s != null) s.LastSentAt = now;
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>EAN-13 kontrol hanesi (ilk 12 hane üzerinden).</summary>
    internal static int EanCheckDigit(string first12)
    {
        // Standard EAN-13 weighting: digits at even indexes count once and digits at odd indexes
        // count three times, and the check digit brings the sum up to a multiple of 10. For
        // "400638133393" the sum is 89, so the result is (10 - 9) % 10 = 1. A sum already ending
        // in 0 gives 0 through the outer modulo.
        int sum = 0;
        for (int i = 0; i < 12; i++)
            sum += (first12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - (sum % 10)) % 10;
    }

    /// <summary>
    /// The five lists are filled by DistinctGroupsAsync in this positional order: main groups, sub
    /// groups, then special codes 1 to 3.
    /// </summary>
    public sealed record GroupLists(
        List<string> MainGroups, List<string> SubGroups,
        List<string> Code1,      List<string> Code2, List<string> Code3);

    public async Task<Category> SaveCategoryAsync(int id, string code, string name,
                                                  CancellationToken ct = default)
    {
        // Category codes are stored trimmed and upper-cased, and both code and name are required.
        code = (code ?? string.Empty).Trim().ToUpperInvariant();
        name = (name ?? string.Empty).Trim();
        if (code.Length == 0 || name.Length == 0)
            throw new EkoValidationException("Kategori kodu ve adı zorunludur.");

        // The duplicate check leaves out the category's own id, so for a new category (id 0) every
        // existing code counts.
        var dup = await db.Categories.AnyAsync(c => c.Id != id && c.Code == code, ct).ConfigureAwait(false);
        if (dup) throw new EkoValidationException("Bu kategori kodu zaten kullanılıyor: " + code);

        Category entity;
        if (id == 0)
        {
            // A new category is given the current number of categories as its SortOrder, which
            // puts it after the existing ones. With 4 categories, it gets 4.
            entity = new Category { SortOrder = await db.Categories.CountAsync(ct).ConfigureAwait(false) };
            db.Categories.Add(entity);
        }
        else
        {
            entity = await db.Categories.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Kategori bulunamadı.");
        }

        entity.Code = code;
        entity.Name = name;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    public async Task DeleteCategoryAsync(int id, CancellationToken ct = default)
    {
        // Any product that references the category blocks the delete, whether or not that product
        // is active.
        var used = await db.Products.AnyAsync(p => p.CategoryId == id, ct).ConfigureAwait(false);
        if (used) throw new EkoValidationException("Bu kategoride ürün var, silinemez.");

        var entity = await db.Categories.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Kategori bulunamadı.");

        db.Categories.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    // ---- Yardımcılar ---------------------------------------------------------------

    private static void Validate(ProductEditModel m)
    {
        // Code and name are required, prices must not be negative, and the tax rate must lie
        // within 0–100. The first rule broken throws, and later checks are not reached.
        if (string.IsNullOrWhiteSpace(m.Code))
            throw new EkoValidationException("Stok kodu zorunludur.");
        if (string.IsNullOrWhiteSpace(m.Name))
            throw new EkoValidationException("Ürün adı zorunludur.");

        if (m.SalePrice < 0) throw new EkoValidationException("Satış fiyatı negatif olamaz.");
        if (m.BuyPrice < 0) throw new EkoValidationException("Alış fiyatı negatif olamaz.");
        if (m.TaxRate < 0 || m.TaxRate > 100) throw new EkoValidationException("KDV oranı %0–%100 arasında olmalı.");
        if (m.WeightGrams < 0) throw new EkoValidationException("Gramaj negatif olamaz.");

        // Normalize
        m.Code = m.Code.Trim().ToUpperInvariant();
        // Validate changes the model itself, so the caller's ProductEditModel comes back with its
        // code upper-cased and its name trimmed.
        m.Name = m.Name.Trim();
    }

    /// <summary>
    /// Copies the already validated model onto the entity. Blank optional texts become null,
    /// ShortName falls back to Name, and UnitCode falls back to "ADET". Prices and weight go
    /// through MoneyCalculationService.Round, while stock quantities are stored exactly as entered.
    /// </summary>
    private static void Map(ProductEditModel m, Product e)
    {
        e.Code        = m.Code;
        e.Name        = m.Name;
        e.ShortName   = string.IsNullOrWhiteSpace(m.ShortName) ? m.Name : m.ShortName.Trim();
        e.CategoryId  = m.CategoryId;
        e.Brand       = string.IsNullOrWhiteSpace(m.Brand) ? null : m.Brand.Trim();
        e.MainGroup   = Blank(m.MainGroup);
        e.SubGroup    = Blank(m.SubGroup);
        e.SpecialCode1 = BlankUpper(m.SpecialCode1);
        e.SpecialCode2 = BlankUpper(m.SpecialCode2);
        e.SpecialCode3 = BlankUpper(m.SpecialCode3);
        e.UnitCode    = string.IsNullOrWhiteSpace(m.UnitCode) ? "ADET" : m.UnitCode.Trim().ToUpperInvariant();
        e.BuyPrice    = MoneyCalculationService.Round(m.BuyPrice);
        e.SalePrice   = MoneyCalculationService.Round(m.SalePrice);
        e.TaxRate     = m.TaxRate;
        e.StockQuantity = m.StockQuantity;
        e.MinStock    = m.MinStock;
        e.MaxStock    = m.MaxStock;
        e.WeightGrams = MoneyCalculationService.Round(m.WeightGrams);
        e.IsLocalProduction = m.IsLocalProduction;
        e.IsActive    = m.IsActive;
        e.IsScaleProduct = m.IsScaleProduct;
        e.IsWeighted  = m.IsWeighted;
        e.Description = string.IsNullOrWhiteSpace(m.Description) ? null : m.Description.Trim();
        e.ImagePath   = string.IsNullOrWhiteSpace(m.ImagePath) ? null : m.ImagePath.Trim();
    }

    /// <summary>
    /// Blank is used for main and sub groups, and BlankUpper for special codes. Both turn
    /// whitespace-only input into null, so such input is never stored as an empty string.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    private static string? BlankUpper(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim().ToUpperInvariant();

    /// <summary>Verilen barkod DB'de zaten başka bir ürüne aitse hata fırlatır.</summary>
    private async Task EnsureBarcodeFreeAsync(string barcode, int selfId, string label,
                                              CancellationToken ct)
    {
        // An empty barcode means the field was left empty and is not checked. For a new product,
        // selfId is 0, so any existing owner counts as a conflict.
        if (string.IsNullOrEmpty(barcode)) return;
        // The owning product is included only so its code can be shown in the error message.
        var owner = await db.ProductBarcodes
            .AsNoTracking()
            .Include(b => b.Product)
            .FirstOrDefaultAsync(b => b.Barcode == barcode && b.ProductId != selfId, ct)
            .ConfigureAwait(false);
        if (owner != null)
            throw new EkoValidationException(
                $"{label} başka üründe kullanılıyor: {barcode} ({owner.Product?.Code})");
    }
}
