/*
 * Manages quick-sale button groups and the products placed in them, through the EF Core context
 * passed to the constructor. ListAsync builds the cashier view: it loads groups, group items and
 * active products, then joins them in memory. Name, price and image come from the product; only
 * the colour comes from the item. The edit methods validate input, throw EkoValidationException
 * for bad or missing records, and commit with one SaveChangesAsync per call. Item order lives in
 * SortOrder: AddItemAsync appends, ReorderAsync renumbers from zero, and MoveItemAsync swaps
 * neighbours.
 */
using Microsoft.EntityFrameworkCore;

using EldaRen.Core;
using EldaRen.Persistence;

namespace EldaRen.Application;

/// <summary>Hız satış butonu satırı: ürün adı/tutarı ürünün kendisinden, renk buton başına.</summary>
public sealed record QuickItemDto(
    int ItemId,
    int ProductId,
    string Name,
    decimal Price,
    string Color,
    string? ImagePath = null);

/// <summary>Kasiyerin gördüğü buton grubu.</summary>
public sealed record QuickGroupDto(int Id, string Name, List<QuickItemDto> Items);

/// <summary>
/// Hız satış (kategori) butonları — grupları ve gruptaki ürünleri yönetir: her grubun adı,
/// ürün sırası, rengi. Tutar her zaman ürünün kendi satış fiyatından gelir
/// (burada fiyat saklanmaz — ürün zammından etkilenmesin diye).
/// </summary>
public sealed class QuickSaleService
{
    private readonly EkoDbContext _db;
    public QuickSaleService(EkoDbContext db) => _db = db;

    public async Task<List<QuickGroupDto>> ListAsync(CancellationToken ct = default)
    {
        // Groups with equal SortOrder are ordered by Id, so the cashier always sees them in the
        // same order.
        var groups = await _db.QuickGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Id).ToListAsync(ct).ConfigureAwait(false);
        var items = await _db.QuickGroupItems.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // Only active products are loaded, keyed by Id. The ContainsKey check below then hides
        // items whose product is inactive or gone; those rows stay in the database.
        var products = await _db.Products.AsNoTracking().Where(p => p.IsActive).ToDictionaryAsync(p => p.Id, ct).ConfigureAwait(false);
        return groups.Select(g => new QuickGroupDto(g.Id, g.Name,
            items.Where(i => i.GroupId == g.Id && products.ContainsKey(i.ProductId))
                .OrderBy(i => i.SortOrder).ThenBy(i => i.Id)
                .Select(i =>
                {
                    // The indexer cannot miss here, because the Where above already required the
                    // key.
                    var p = products[i.ProductId];
                    return new QuickItemDto(i.Id, i.ProductId, p.ShortName, p.SalePrice, i.ButtonColor, p.ImagePath);
                }).ToList())).ToList();
    }

    public async Task<QuickGroup> SaveGroupAsync(int id, string name, CancellationToken ct = default)
    {
        // A null name is treated as empty. Trimming before the checks means a name of only spaces
        // fails, and the 80-character limit applies to the trimmed text.
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0) throw new EkoValidationException("Grup adı zorunludur.");
        if (name.Length > 80) throw new EkoValidationException("Grup adı 80 karakteri geçemez.");
        QuickGroup entity;
        if (id == 0)
        {
            // A new group's SortOrder is the current row count, so three existing groups give 3
            // and the new group appears last.
            entity = new QuickGroup { SortOrder = await _db.QuickGroups.CountAsync(ct).ConfigureAwait(false) };
            _db.QuickGroups.Add(entity);
        }
        else
        {
            // FindAsync returns a tracked entity, so setting Name below is enough for
            // SaveChangesAsync to write the update.
            entity = await _db.QuickGroups.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                ?? throw new EkoValidationException("Grup bulunamadı.");
        }
        entity.Name = name;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    public async Task DeleteGroupAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.QuickGroups.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Grup bulunamadı.");
        // The group's items are marked for removal together with the group, so both go out in the
        // same SaveChangesAsync call.
        _db.QuickGroupItems.RemoveRange(_db.QuickGroupItems.Where(i => i.GroupId == id));
        _db.QuickGroups.Remove(entity);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task AddItemAsync(int groupId, int productId, string? color, CancellationToken ct = default)
    {
        if (!await _db.QuickGroups.AnyAsync(g => g.Id == groupId, ct).ConfigureAwait(false))
            throw new EkoValidationException("Grup bulunamadı.");
        var product = await _db.Products.FindAsync(new object[] { productId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Ürün bulunamadı.");
        if (!product.IsActive) throw new EkoValidationException("Pasif ürün gruba eklenemez.");
        // A product can appear at most once per group.
        if (await _db.QuickGroupItems.AnyAsync(i => i.GroupId == groupId && i.ProductId == productId, ct).ConfigureAwait(false))
            throw new EkoValidationException("Bu ürün zaten grupta.");
        // Casting to int? makes Max return null for an empty group, which becomes -1, so the first
        // item gets 0. If the largest value is 4, the new item gets 5.
        var max = await _db.QuickGroupItems.Where(i => i.GroupId == groupId)
            .Select(i => (int?)i.SortOrder).MaxAsync(ct).ConfigureAwait(false) ?? -1;
        _db.QuickGroupItems.Add(new QuickGroupItem { GroupId = groupId, ProductId = productId, SortOrder = max + 1, ButtonColor = color });
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Buton renk ayarı (#RRGGBB; boş = varsayılan).</summary>
    public async Task SetItemColorAsync(int itemId, string? color, CancellationToken ct = default)
    {
        // A blank colour is allowed and means the default. Any other value must pass
        // ColorCodes.IsHex.
        if (!string.IsNullOrWhiteSpace(color) && !ColorCodes.IsHex(color))
            throw new EkoValidationException("Renk kodu #RRGGBB biçiminde olmalı (örn. #E3F2FD). Skaladan seçin.");
        var item = await _db.QuickGroupItems.FindAsync(new object[] { itemId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Kayıt bulunamadı.");
        // A blank colour is stored as null; otherwise the value is trimmed and upper-cased, so
        // "#e3f2fd" is stored as "#E3F2FD".
        item.ButtonColor = string.IsNullOrWhiteSpace(color) ? null : color.Trim().ToUpperInvariant();
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task RemoveItemAsync(int itemId, CancellationToken ct = default)
    {
        var item = await _db.QuickGroupItems.FindAsync(new object[] { itemId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Kayıt bulunamadı.");
        _db.QuickGroupItems.Remove(item);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Sürükle-bırak sonrası: verilen sırada (SortOrder=indeks) yeniden numaralandırır.</summary>
    public async Task ReorderAsync(int groupId, IReadOnlyList<int> orderedItemIds, CancellationToken ct = default)
    {
        // A null or empty list changes nothing.
        if (orderedItemIds == null || orderedItemIds.Count == 0) return;
        var entities = await _db.QuickGroupItems.Where(i => i.GroupId == groupId).ToListAsync(ct).ConfigureAwait(false);
        if (entities.Count == 0) return;
        var byId = entities.ToDictionary(i => i.Id);
        var seen = new HashSet<int>();
        int order = 0;
        // Ids that do not belong to this group, and repeated ids, are skipped. With items 5, 6 and
        // 7 and input [7, 9, 7, 5], item 7 gets 0, item 5 gets 1, and the leftover item 6 gets 2
        // in the loop below.
        foreach (var id in orderedItemIds)
            if (byId.TryGetValue(id, out var e) && seen.Add(id)) e.SortOrder = order++;
        // Sürükle listesinde olmayanlar (örn. yokken eklenmiş) sona düşer.
        foreach (var rest in entities.Where(i => !seen.Contains(i.Id)).OrderBy(i => i.SortOrder).ThenBy(i => i.Id))
            rest.SortOrder = order++;
        // All renumbered rows are tracked entities and are written in a single save.
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Butonu grubun içinde yukarı/aşağı kaydırır (komşuyla sort değerini takas eder).</summary>
    public async Task MoveItemAsync(int itemId, bool up, CancellationToken ct = default)
    {
        var entity = await _db.QuickGroupItems.FindAsync(new object[] { itemId }, ct).ConfigureAwait(false)
            ?? throw new EkoValidationException("Kayıt bulunamadı.");
        // The sort matches ListAsync's order, so "up" and "down" follow the order the cashier
        // sees.
        var list = await _db.QuickGroupItems.Where(i => i.GroupId == entity.GroupId)
            .OrderBy(i => i.SortOrder).ThenBy(i => i.Id).ToListAsync(ct).ConfigureAwait(false);
        var idx = list.FindIndex(i => i.Id == itemId);
        var other = up ? idx - 1 : idx + 1;
        // An item missing from the list, or a move past the first or last position, returns
        // without saving.
        if (idx < 0 || other < 0 || other >= list.Count) return;
        (list[idx].SortOrder, list[other].SortOrder) = (list[other].SortOrder, list[idx].SortOrder);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
