/*
 * Manages stock-count files through their whole life: opening a file with a generated number,
 * adding scanned lines, editing or deleting lines while the file is still open, finalizing one or
 * more files into stock, and reporting the differences. Every write method first checks that the
 * file's Status is "OPEN", so finalizing a file, which sets it to "FINALIZED", locks it against
 * all later edits. File and batch numbers come from counters kept in the Settings table.
 * FinalizeAsync writes the counted totals to each product's stock, adds a movement record for each
 * real difference, and creates a batch and an audit record, all inside one transaction.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

/// <summary>
/// Stok sayımı: dosya aç → satır sayımı (okut) → dosyayı kesinleştir (farklar
/// stoğa yazılır, dosya kilitlenir) → geçmişi/farkları incele.
/// </summary>
public sealed class StockCountService(EkoDbContext db)
{
    /// <summary>
    /// Loads every count file, newest first with Id as the tie-break, then fetches the line totals
    /// in one grouped query and joins the two in memory; a file with no lines gets 0.
    /// </summary>
    public async Task<List<StockCountRow>> ListAsync(CancellationToken ct = default)
    {
        var counts = await db.StockCounts
            .OrderByDescending(c => c.OccurredAt).ThenByDescending(c => c.Id)
            .ToListAsync(ct).ConfigureAwait(false);

        // The grouping runs in the database, so only one CountId/total pair per file is returned,
        // not the line rows themselves.
        var itemCounts = await db.StockCountItems.AsNoTracking()
            .GroupBy(i => i.CountId)
            .Select(g => new { CountId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CountId, x => x.Count, ct).ConfigureAwait(false);

        return counts.Select(c => new StockCountRow(
            c.Id, c.CountNumber, c.OccurredAt, c.Status,
            itemCounts.TryGetValue(c.Id, out var n) ? n : 0,
            c.Description)).ToList();
    }

    public async Task<StockCount> CreateAsync(DateTime occurredAt, string? description,
        string? username, CancellationToken ct = default)
    {
        var setting = await db.Settings.FindAsync(new object[] { "counter.stockcount" }, ct)
            .ConfigureAwait(false);
        // A missing or unparsable counter is treated as 0, so the first file is numbered S000001.
        // For example, a stored "41" becomes 42, which gives "S000042".
        var last = setting is null ? 0 : int.TryParse(setting.Value, out var p) ? p : 0;
        last++;
        // The updated counter and the new file are saved by the same SaveChangesAsync call below.
        if (setting is null) db.Settings.Add(new AppSetting { Key = "counter.stockcount", Value = last.ToString() });
        else setting.Value = last.ToString();

        var entity = new StockCount
        {
            CountNumber = $"S{last:000000}",
            OccurredAt = occurredAt,
            Status = "OPEN",
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            CreatedBy = username
        };
        db.StockCounts.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // The log entry is written only after the save has succeeded.
        FileLogger.Write("Count", "create", "Sayım açıldı: " + entity.CountNumber);
        return entity;
    }

    public async Task UpdateAsync(int id, DateTime occurredAt, string? description,
        CancellationToken ct = default)
    {
        var entity = await db.StockCounts.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Sayım bulunamadı.");
        // Only open files can be changed; once finalized, their date and description are fixed.
        if (entity.Status != "OPEN")
            throw new EkoValidationException("Kesinleşmiş sayım düzeltilemez.");

        entity.OccurredAt = occurredAt;
        entity.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await db.StockCounts.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Sayım bulunamadı.");
        if (entity.Status != "OPEN")
            throw new EkoValidationException("Kesinleşmiş sayım silinemez.");

        // The file's lines are marked for deletion together with the file itself, so a single
        // SaveChangesAsync call removes both.
        db.StockCountItems.RemoveRange(db.StockCountItems.Where(i => i.CountId == id));
        db.StockCounts.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        FileLogger.Write("Count", "delete", "Sayım silindi: " + entity.CountNumber);
    }

    // ---------------- Sayım satırları ----------------

    public Task<StockCount?> GetAsync(int id, CancellationToken ct = default) =>
        db.StockCounts.FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Lines are listed newest first. Product data comes from one lookup over the distinct product
    /// ids, while the code and name come from the snapshot stored on the line.
    /// </summary>
    public async Task<List<StockCountItemRow>> ListItemsAsync(int countId, CancellationToken ct = default)
    {
        var items = await db.StockCountItems.AsNoTracking()
            .Where(i => i.CountId == countId)
            .OrderByDescending(i => i.Id)
            .ToListAsync(ct).ConfigureAwait(false);

        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct).ConfigureAwait(false);

        return items.Select(i =>
        {
            // If the product no longer exists, the row falls back to the unit "ADET" and zero
            // prices.
            products.TryGetValue(i.ProductId, out var p);
            return new StockCountItemRow(i.Id, i.ProductId, i.ProductCode, i.ProductName,
                p?.UnitCode ?? "ADET",
                p?.SalePrice ?? 0m, p?.BuyPrice ?? 0m, i.OnHandQuantity, i.CountedQuantity);
        }).ToList();
    }

    /// <summary>
    /// Barkoddan sayım: ürün varsa satırını (sistem stoğu o anki stoktan
    /// dondurulur) aç veya sayım miktarını artır.
    /// </summary>
    public async Task AddOrIncrementAsync(int countId, int productId, decimal quantity,
        CancellationToken ct = default)
    {
        // Zero and negative scan quantities are rejected before any database lookup.
        if (quantity <= 0) throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");

        var count = await db.StockCounts.FindAsync(new object[] { countId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Sayım bulunamadı.");
        if (count.Status != "OPEN")
            throw new EkoValidationException("Kesinleşmiş sayıma ürün eklenemez.");

        var product = await db.Products.FindAsync(new object[] { productId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Ürün bulunamadı.");

        // A file holds at most one line per product that is created here, so a repeat scan adds to
        // that line. For example, a line counted at 3 plus a scan of 2 becomes 5.
        var item = await db.StockCountItems.FirstOrDefaultAsync(
            i => i.CountId == countId && i.ProductId == productId, ct).ConfigureAwait(false);

        if (item is not null)
        {
            item.CountedQuantity = MoneyCalculationService.Round(item.CountedQuantity + quantity);
        }
        else
        {
            // OnHandQuantity is captured from the product's stock only when the line is first
            // created; later scans do not refresh it.
            db.StockCountItems.Add(new StockCountItem
            {
                CountId = countId,
                ProductId = product.Id,
                ProductCode = product.Code,
                ProductName = product.Name,
                OnHandQuantity = product.StockQuantity,
                CountedQuantity = MoneyCalculationService.Round(quantity)
            });
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task SetItemQtyAsync(int itemId, decimal quantity, CancellationToken ct = default)
    {
        // Unlike scanning, zero is allowed here, so a line can record that a product was counted
        // as absent.
        if (quantity < 0) throw new EkoValidationException("Sayım miktarı negatif olamaz.");
        var item = await db.StockCountItems.FindAsync(new object[] { itemId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Satır bulunamadı.");
        var count = await db.StockCounts.FindAsync(new object[] { item.CountId }, ct).ConfigureAwait(false);
        // If the parent file cannot be found, count is null and the null-conditional check also
        // throws.
        if (count?.Status != "OPEN")
            throw new EkoValidationException("Kesinleşmiş sayım düzeltilemez.");
        item.CountedQuantity = MoneyCalculationService.Round(quantity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task RemoveItemAsync(int itemId, CancellationToken ct = default)
    {
        var item = await db.StockCountItems.FindAsync(new object[] { itemId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Satır bulunamadı.");
        var count = await db.StockCounts.FindAsync(new object[] { item.CountId }, ct).ConfigureAwait(false);
        // Lines can only be removed from open files.
        if (count?.Status != "OPEN")
            throw new EkoValidationException("Kesinleşmiş sayımdan satır silinemez.");
        db.StockCountItems.Remove(item);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    // ---------------- Kesinleştirme (stok yazma) ----------------

    public sealed record FinalizeResult(int FileCount, int ProductCount);

    public async Task<FinalizeResult> FinalizeAsync(IReadOnlyList<int> countIds, string? username,
        CancellationToken ct = default)
    {
        // Duplicate ids are removed first, so the found-count check below compares like with like;
        // an empty selection is rejected.
        var ids = countIds.Distinct().ToList();
        if (ids.Count == 0) throw new EkoValidationException("Kesinleştirilecek sayım seçin.");

        // The transaction covers both SaveChangesAsync calls, so stock, statuses, the batch and
        // the audit record are committed together or not at all.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            var counts = await db.StockCounts.Where(c => ids.Contains(c.Id)).ToListAsync(ct).ConfigureAwait(false);
            // If any selected file is missing or already finalized, the whole selection is
            // rejected and nothing is written.
            if (counts.Count != ids.Count) throw new EkoValidationException("Bazı sayımlar bulunamadı.");
            var already = counts.Where(c => c.Status != "OPEN").ToList();
            if (already.Count > 0)
                throw new EkoValidationException("Kesinleşmiş sayım tekrar işlenemez: " +
                    string.Join(", ", already.Select(c => c.CountNumber)));

            var items = await db.StockCountItems.Where(i => ids.Contains(i.CountId)).ToListAsync(ct).ConfigureAwait(false);
            if (items.Count == 0) throw new EkoValidationException("Seçili dosyalarda sayım satırı yok.");

            var now = DateTime.Now;
            var updated = 0;
            // Counts of the same product across the selected files are summed, and the sum
            // replaces the stock rather than being added to it. For example, file A counts 4 and
            // file B counts 6 against a stock of 12: counted is 10, diff is -2, stock is set to
            // 10, and the movement has Direction -1, Quantity 2 and BalanceAfter 10.
            foreach (var group in items.GroupBy(i => i.ProductId))
            {
                var product = await db.Products.FindAsync(new object[] { group.Key }, ct).ConfigureAwait(false);
                // Products that no longer exist are skipped and not included in the updated total.
                if (product is null) continue; // ürün silinmiş — atla

                var counted = MoneyCalculationService.Round(group.Sum(i => i.CountedQuantity));
                // The difference is taken against the product's current stock, not against the
                // OnHandQuantity frozen on the lines.
                var diff = MoneyCalculationService.Round(counted - product.StockQuantity);
                product.StockQuantity = counted;
                // Version is increased for every product processed, even when its stock does not
                // change.
                product.Version++;

                // A movement is recorded only for a non-zero difference, while updated counts
                // every product processed.
                if (diff != 0)
                {
                    db.StockMovements.Add(new StockMovement
                    {
                        ProductId = product.Id,
                        OccurredAt = now,
                        Type = "COUNT",
                        Direction = diff > 0 ? 1 : -1,
                        Quantity = MoneyCalculationService.Round(Math.Abs(diff)),
                        BalanceAfter = counted,
                        ReferenceType = "STOCK_COUNT",
                        ReferenceId = null, // toplu dosya: tek satıra bağlanmıyor
                        Note = "Sayım kesinleştirme (" + string.Join(",", counts.Select(c => c.CountNumber)) + ")"
                    });
                }
                updated++;
            }

            foreach (var c in counts)
            {
                // Setting FINALIZED is what makes every OPEN check in this service reject further
                // changes to these files.
                c.Status = "FINALIZED";
                c.FinalizedAt = now;
            }

            var batchSetting = await db.Settings.FindAsync(new object[] { "counter.stockbatch" }, ct)
                .ConfigureAwait(false);
            // The batch counter follows the same pattern as the file counter, using the "K"
            // prefix.
            var lastBatch = batchSetting is null ? 0 : int.TryParse(batchSetting.Value, out var bp) ? bp : 0;
            lastBatch++;
            if (batchSetting is null) db.Settings.Add(new AppSetting { Key = "counter.stockbatch", Value = lastBatch.ToString() });
            else batchSetting.Value = lastBatch.ToString();

            var batch = new StockCountBatch
            {
                BatchNumber = $"K{lastBatch:000000}",
                FinalizedAt = now,
                Username = username,
                CountNumbers = string.Join(",", counts.OrderBy(c => c.CountNumber).Select(c => c.CountNumber))
            };
            db.StockCountBatches.Add(batch);
            // This first save is needed so the database assigns batch.Id before the files are
            // linked to the batch.
            await db.SaveChangesAsync(ct).ConfigureAwait(false); // batch.Id üretmeli
            foreach (var c in counts) c.BatchId = batch.Id;

            db.AuditLogs.Add(new AuditLog
            {
                OccurredAt = now,
                Category = "StockCount",
                Action = "finalize",
                Username = username,
                Detail = $"{string.Join(",", counts.Select(c => c.CountNumber))} → {updated} ürün"
            });
            // The second save writes the BatchId links and the audit record; the commit happens
            // only after both saves have succeeded.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The file log is written after the commit, so it only records finalizations that were
            // actually stored.
            FileLogger.Write("Count", "finalize", $"{counts.Count} dosya, {updated} ürün işlendi.");
            return new FinalizeResult(counts.Count, updated);
        }
        catch (EkoValidationException)
        {
            // Validation errors roll the transaction back and are rethrown unchanged so their
            // messages reach the caller.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is rolled back, logged in full, and rethrown as an
            // InvalidOperationException with the original error as its inner exception.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            FileLogger.Write("Count", "finalize-error", ex.ToString());
            throw new InvalidOperationException("Sayım kesinleştirilemedi. Stok yazılmadı.", ex);
        }
    }

    // ---------------- Farklar / geçmiş ----------------

    public async Task<List<CountDiffRow>> DifferenceAsync(int countId, bool onlyDiff,
        CancellationToken ct = default)
    {
        // Differences use the OnHandQuantity frozen when each line was first scanned, so the
        // report shows the gap against stock at that moment; rows are ordered by product name.
        var items = await db.StockCountItems.AsNoTracking().Where(i => i.CountId == countId)
            .OrderBy(i => i.ProductName).ToListAsync(ct).ConfigureAwait(false);
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct).ConfigureAwait(false);

        var list = new List<CountDiffRow>();
        foreach (var i in items)
        {
            products.TryGetValue(i.ProductId, out var p);
            var diff = MoneyCalculationService.Round(i.CountedQuantity - i.OnHandQuantity);
            // With onlyDiff set, lines whose rounded difference is zero are left out.
            if (onlyDiff && diff == 0) continue;

            var salePrice = p?.SalePrice ?? 0m;
            // The cost value uses AverageCost when it is positive, otherwise BuyPrice, and 0 if
            // the product no longer exists. For example, a diff of -2 with SalePrice 15,
            // AverageCost 0 and BuyPrice 9 gives a sale value of -30 and a cost value of -18.
            var cost = (p is not null && p.AverageCost > 0) ? p.AverageCost : (p?.BuyPrice ?? 0m);
            list.Add(new CountDiffRow(i.ProductCode, i.ProductName, i.OnHandQuantity, i.CountedQuantity,
                diff, MoneyCalculationService.Round(diff * salePrice), MoneyCalculationService.Round(diff * cost)));
        }
        // An empty list is returned when the file has no lines, or when every line matches and
        // onlyDiff is set.
        return list;
    }
}
