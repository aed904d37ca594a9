/*
 * Manages a restaurant's floor and checks on one EF Core context: areas, table groups, tables,
 * open checks with their lines and payments, special-request features, and kitchen printers with
 * product-to-printer maps. A table's life runs from OpenOrderAsync, which marks it OCCUPIED,
 * through AddItemAsync, SendToKitchenAsync and the payment methods. It ends in CloseOrderAsync,
 * CancelOrderAsync, ClearTableAsync, ForceEmptyAsync or a final PayItemsAsSaleAsync, which set the
 * table back to EMPTY when they find it. Changes to an order's lines or payments end in Recalc,
 * which sets GrandTotal and PaidTotal to the sums of the loaded items and payments. Money reaches
 * the sales module through SaleService.CheckoutAsync, either once at close or per partial sale,
 * and SoldQuantity and the payment SaleId record what was already sold. Log queues an activity row
 * that the caller's next SaveChangesAsync stores.
 */
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.Application;

/// <summary>
/// Restoran modülü. Bölge → Masa → Adisyon → Ürün. Ödemeler kısmi öde özelliğiyle.
/// </summary>
public sealed class RestaurantService
{
    /// <summary>
    /// The one context every method reads and writes. Entities it tracks stay tracked between calls
    /// on the same instance, and several methods rely on its change tracker to link newly added
    /// rows into orders that are already loaded.
    /// </summary>
    private readonly EkoDbContext db;

    public RestaurantService(EkoDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Rounds to two decimals with halves going away from zero, so 2.345 becomes 2.35 and -2.345
    /// becomes -2.35. Used for stored prices, line totals, order totals, payment amounts and the
    /// paid, fiscal and sold quantities.
    /// </summary>
    private static decimal R2(decimal v)
    {
        return Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }

    // ---------------- Bölgeler ----------------

    public Task<List<ResArea>> ListAreasAsync(CancellationToken ct = default)
    {
        // Sorted by SortOrder, then by Id. A new area takes the current row count as its
        // SortOrder, and after deletions that count can equal an existing value, so the Id keeps
        // ties in creation order.
        return db.ResAreas.OrderBy(a => a.SortOrder).ThenBy(a => a.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Id 0 creates a new area; any other id edits an existing one and must exist. The name is
    /// trimmed and required in both cases.
    /// </summary>
    public async Task<ResArea> SaveAreaAsync(int id, string name, CancellationToken ct = default)
    {
        name = (name ?? string.Empty).Trim();

        if (name.Length == 0)
        {
            throw new EkoValidationException("Bölge adı zorunludur.");
        }

        ResArea entity;

        if (id == 0)
        {
            // The new area goes to the end: with three areas it gets SortOrder 3. The count is
            // read before the Add, so the new row is not counted.
            entity = new ResArea { SortOrder = await db.ResAreas.CountAsync(ct).ConfigureAwait(false) };
            db.ResAreas.Add(entity);
        }
        else
        {
            entity = await db.ResAreas.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Bölge bulunamadı.");
        }

        entity.Name = name;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    public async Task DeleteAreaAsync(int id, CancellationToken ct = default)
    {
        ResArea entity = await db.ResAreas.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Bölge bulunamadı.");

        // Checks all tables, active or not, because DeleteTableAsync only deactivates a table and
        // its AreaId stays set.
        if (await db.ResTables.AnyAsync(t => t.AreaId == id, ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Bu bölgede masa var, silinemez.");
        }

        db.ResAreas.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    // ---------------- Masa grupları ----------------

    public Task<List<ResTableGroup>> ListGroupsAsync(CancellationToken ct = default)
    {
        return db.ResTableGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Follows the same create-or-edit rule as SaveAreaAsync, with a color added. A blank color is
    /// not an error; it stores ColorCodes.Default.
    /// </summary>
    public async Task<ResTableGroup> SaveGroupAsync(int id, string name, string color, CancellationToken ct = default)
    {
        name = (name ?? string.Empty).Trim();

        if (name.Length == 0)
        {
            throw new EkoValidationException("Grup adı zorunludur.");
        }

        ResTableGroup entity;

        if (id == 0)
        {
            entity = new ResTableGroup { SortOrder = await db.ResTableGroups.CountAsync(ct).ConfigureAwait(false) };
            db.ResTableGroups.Add(entity);
        }
        else
        {
            entity = await db.ResTableGroups.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Grup bulunamadı.");
        }

        entity.Name = name;

        // Renk #RRGGBB biçiminde olmalı; boş kalırsa varsayılan.
        if (!string.IsNullOrWhiteSpace(color) && !ColorCodes.IsHex(color))
        {
            throw new EkoValidationException("Renk kodu #RRGGBB biçiminde olmalı (örn. #E3F2FD). Skaladan seçin.");
        }

        // IsHex checks the raw input, while the stored value is trimmed and uppercased, so an
        // accepted #e3f2fd is saved as #E3F2FD.
        entity.Color = string.IsNullOrWhiteSpace(color) ? ColorCodes.Default : color.Trim().ToUpperInvariant();
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    public async Task DeleteGroupAsync(int id, CancellationToken ct = default)
    {
        ResTableGroup entity = await db.ResTableGroups.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                               ?? throw new EkoValidationException("Grup bulunamadı.");

        // As with areas, inactive tables count here too, since deactivated tables keep their
        // GroupId.
        if (await db.ResTables.AnyAsync(t => t.GroupId == id, ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Bu grupta masa var, silinemez.");
        }

        db.ResTableGroups.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    // ---------------- Masalar ----------------

    public async Task<List<ResTableRow>> ListTablesAsync(int? areaId = null, CancellationToken ct = default)
    {
        // Builds rows for the table screen: only active tables, optionally those in one area,
        // joined in memory to their area, their group and the table's open order.
        List<ResTable> tables = await db.ResTables.AsNoTracking()
            .Where(t => t.IsActive && (areaId == null || t.AreaId == areaId))
            .OrderBy(t => t.SortOrder).ThenBy(t => t.Id).ToListAsync(ct).ConfigureAwait(false);

        Dictionary<int, ResArea> areas = await db.ResAreas.AsNoTracking()
            .ToDictionaryAsync(a => a.Id, ct).ConfigureAwait(false);
        Dictionary<int, ResTableGroup> groups = await db.ResTableGroups.AsNoTracking()
            .ToDictionaryAsync(g => g.Id, ct).ConfigureAwait(false);

        List<int> tableIds = tables.Select(t => t.Id).ToList();
        // tableIds.Contains becomes an IN filter, so only open orders of the listed tables are
        // loaded.
        List<ResOrder> openOrders = await db.ResOrders.AsNoTracking()
            .Where(o => o.Status == "OPEN" && tableIds.Contains(o.TableId)).ToListAsync(ct).ConfigureAwait(false);

        // ToDictionary throws if one table has two OPEN orders. OpenOrderAsync returns an existing
        // open order instead of adding a second one, and TransferAsync refuses a target table that
        // has an open order.
        Dictionary<int, ResOrder> byTable = openOrders.ToDictionary(o => o.TableId);

        return tables.Select(t =>
        {
            byTable.TryGetValue(t.Id, out ResOrder? o);
            // A table whose area row is missing still appears, with "-" as its area name.
            areas.TryGetValue(t.AreaId, out ResArea? a);
            // A null GroupId is looked up as -1, which matches no group here, so the group name
            // and color come out null. The same happens when the group row is gone.
            groups.TryGetValue(t.GroupId ?? -1, out ResTableGroup? g);

            // A table with no open order gets a null order id, zero totals, and no waiter or open
            // time.
            return new ResTableRow(
                t.Id, t.Name, t.Code,
                a?.Name ?? "-",
                g?.Name, g?.Color,
                t.Capacity, t.Status,
                o?.Id, o?.GrandTotal ?? 0m, o?.PaidTotal ?? 0m,
                o?.WaiterName, o?.OpenedAt);
        }).ToList();
    }

    /// <summary>
    /// Checks that the area and the optional group exist before touching the table, so a bad id
    /// fails with no change. The code is trimmed and uppercased, so "m5" and "M5" are the same
    /// code.
    /// </summary>
    public async Task<ResTable> SaveTableAsync(int id, int areaId, string name, string code,
        int? groupId, int capacity, CancellationToken ct = default)
    {
        name = (name ?? string.Empty).Trim();
        code = (code ?? string.Empty).Trim().ToUpperInvariant();

        if (name.Length == 0)
        {
            throw new EkoValidationException("Masa adı zorunludur.");
        }

        if (!await db.ResAreas.AnyAsync(a => a.Id == areaId, ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Bölge bulunamadı.");
        }

        if (groupId != null && !await db.ResTableGroups.AnyAsync(g => g.Id == groupId, ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Grup bulunamadı.");
        }

        ResTable entity;

        if (id == 0)
        {
            // The code must be unused by every table, inactive ones included. An empty code is
            // allowed but still counts as a code, so it is rejected if another table already has
            // an empty code.
            if (await db.ResTables.AnyAsync(t => t.Code == code, ct).ConfigureAwait(false))
            {
                throw new EkoValidationException("Bu masa kodu kullanılıyor: " + code);
            }

            // New tables start EMPTY and take the current table count as SortOrder, which puts
            // them last.
            entity = new ResTable
            {
                AreaId = areaId,
                SortOrder = await db.ResTables.CountAsync(ct).ConfigureAwait(false),
                Status = "EMPTY"
            };
            db.ResTables.Add(entity);
        }
        else
        {
            entity = await db.ResTables.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Masa bulunamadı.");

            // On edit the uniqueness check skips the table's own row, so saving a table with its
            // unchanged code passes.
            if (await db.ResTables.AnyAsync(t => t.Id != id && t.Code == code, ct).ConfigureAwait(false))
            {
                throw new EkoValidationException("Bu masa kodu kullanılıyor: " + code);
            }

            entity.AreaId = areaId;
        }

        entity.Name = name;
        entity.Code = code;
        entity.GroupId = groupId;
        // Capacity is at least one: 0 or -2 are saved as 1.
        entity.Capacity = Math.Max(1, capacity);

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    /// <summary>Toplu masa ekle: Masa 1..N gibi. Kodlar M1..MN gibi (önek + sıra).</summary>
    public async Task<int> BulkAddTablesAsync(int areaId, string namePrefix, string codePrefix,
        int count, int? groupId, int capacity, CancellationToken ct = default)
    {
        // Adds up to count tables in a single save and returns how many were actually added. The
        // area and the optional group are checked first.
        if (!await db.ResAreas.AnyAsync(a => a.Id == areaId, ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Bölge bulunamadı.");
        }

        namePrefix = (namePrefix ?? "Masa").Trim();
        if (namePrefix.Length == 0)
        {
            namePrefix = "Masa";
        }

        codePrefix = (codePrefix ?? "M").Trim().ToUpperInvariant();
        if (codePrefix.Length == 0)
        {
            codePrefix = "M";
        }

        // Forces count into 1..200: 0 becomes 1 and 500 becomes 200.
        count = Math.Clamp(count, 1, 200);

        if (groupId != null && !await db.ResTableGroups.AnyAsync(g => g.Id == groupId, ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Grup bulunamadı.");
        }

        // Var olan kodlarla çakışmayanları üret.
        List<string> existingCodes = await db.ResTables.AsNoTracking()
            .Select(t => t.Code).ToListAsync(ct).ConfigureAwait(false);

        // Starts with all existing codes, compared case-insensitively, and gains each generated
        // code. The Add below therefore rejects both codes in use and repeats within this batch.
        var taken = new HashSet<string>(existingCodes, StringComparer.OrdinalIgnoreCase);
        int sortOrder = await db.ResTables.CountAsync(ct).ConfigureAwait(false);
        int added = 0;
        int n = 1;

        // Tries prefix+1, prefix+2 and so on, skipping codes that are taken. With M1, M2 and M4
        // taken and a count of 3, it adds M3, M5 and M6. n stops below 10000, so fewer than count
        // tables are added once those codes run out.
        while (added < count && n < 10000)
        {
            string code = codePrefix + n;
            n++;

            if (!taken.Add(code))
            {
                continue;
            }

            // Names are numbered by how many tables were added, not by the code, so the M3, M5, M6
            // example yields Masa 1, Masa 2 and Masa 3.
            db.ResTables.Add(new ResTable
            {
                AreaId = areaId,
                Name = namePrefix + " " + (added + 1),
                Code = code,
                GroupId = groupId,
                Capacity = Math.Max(1, capacity),
                Status = "EMPTY",
                SortOrder = sortOrder++
            });
            added++;
        }

        // One save covers all rows, so if it fails none of the new tables are stored.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return added;
    }

    public async Task DeleteTableAsync(int id, CancellationToken ct = default)
    {
        ResTable entity = await db.ResTables.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                          ?? throw new EkoValidationException("Masa bulunamadı.");

        // Only an OPEN order blocks the delete. Closed and cancelled orders keep pointing at the
        // table, which is why the row is deactivated rather than removed.
        if (await db.ResOrders.AnyAsync(o => o.TableId == id && o.Status == "OPEN", ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Masada açık adisyon var, silinemez.");
        }

        entity.IsActive = false; // geçmiş adisyonlar korunsun; pasif sayılır
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task SetTableStatusAsync(int id, string status, CancellationToken ct = default)
    {
        // Accepts only these three exact values. Lowercase "empty" or CLOSED are rejected.
        if (status is not ("EMPTY" or "OCCUPIED" or "RESERVED"))
        {
            throw new EkoValidationException("Geçersiz masa durumu.");
        }

        ResTable entity = await db.ResTables.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                          ?? throw new EkoValidationException("Masa bulunamadı.");

        // A table cannot be marked EMPTY while it has an open order. OCCUPIED and RESERVED are set
        // without that check.
        if (status == "EMPTY"
            && await db.ResOrders.AnyAsync(o => o.TableId == id && o.Status == "OPEN", ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Masada açık adisyon var.");
        }

        entity.Status = status;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    // ---------------- Adisyon ----------------

    public async Task<ResOrder> OpenOrderAsync(int tableId, string username, int? waiterId = null,
        string? waiterName = null, CancellationToken ct = default)
    {
        ResTable table = await db.ResTables.FindAsync(new object[] { tableId }, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Masa bulunamadı.");

        // An inactive table is rejected before the method looks for an existing open order.
        if (!table.IsActive)
        {
            throw new EkoValidationException("Masa pasif.");
        }

        // If the table already has an open order, that order is returned as it is, with items and
        // payments loaded. waiterId and waiterName are then ignored, and no transaction or log
        // entry is made.
        ResOrder? existing = await db.ResOrders
            .Include(o => o.Items).Include(o => o.Payments)
            .FirstOrDefaultAsync(o => o.TableId == tableId && o.Status == "OPEN", ct).ConfigureAwait(false);

        if (existing != null)
        {
            return existing; // masanın zaten açık bir adisyonu var
        }

        // Both saves below run in one transaction, so the new order, the table status and the
        // activity row commit together or not at all.
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx
            = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            // The order number is "AD", then the local time in yyyyMMddHHmmss form, a dash and the
            // table id. When waiterName is blank, the waiter name falls back to username.
            DateTime now = DateTime.Now;

            var order = new ResOrder
            {
                TableId = tableId,
                OrderNo = "AD" + now.ToString("yyyyMMddHHmmss") + "-" + tableId,
                Status = "OPEN",
                OpenedAt = now,
                WaiterId = waiterId,
                WaiterName = string.IsNullOrWhiteSpace(waiterName) ? username : waiterName!.Trim()
            };
            db.ResOrders.Add(order);

            table.Status = "OCCUPIED";
            // The first save gives the new order its database key. Log copies order.Id into the
            // activity, so logging before this save would record the default id.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            Log(order, tableId, waiterId, username, "MasaAc", table.Name + " açıldı.");
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
            return order;
        }
        catch
        {
            // A failure in either save rolls back both, and the exception is rethrown to the
            // caller.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    public Task<ResOrder?> GetOrderAsync(int orderId, CancellationToken ct = default)
    {
        // Loads the order tracked, with items and payments. An unknown id gives null rather than
        // an exception.
        return db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                 .FirstOrDefaultAsync(o => o.Id == orderId, ct);
    }

    /// <summary>
    /// The rows are untracked and oldest first by OpenedAt. Items are loaded but Payments are not,
    /// so only the stored totals show what was paid.
    /// </summary>
    public async Task<List<ResOrder>> ListOpenOrdersAsync(CancellationToken ct = default)
    {
        // Masa listesi için hafif — açık adisyonların üst bilgisi yetiyor
        return await db.ResOrders.AsNoTracking().Include(o => o.Items)
            .Where(o => o.Status == "OPEN")
            .OrderBy(o => o.OpenedAt).ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<ResOrderItem> AddItemAsync(int orderId, int? productId, string productName,
        decimal quantity, decimal unitPrice, string? note = null, CancellationToken ct = default)
    {
        // Closed or cancelled orders, empty names, zero or negative quantities and negative prices
        // are all rejected before anything is added.
        ResOrder order = await db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        productName = (productName ?? string.Empty).Trim();

        if (productName.Length == 0)
        {
            throw new EkoValidationException("Ürün adı zorunludur.");
        }

        if (quantity <= 0)
        {
            throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");
        }

        if (unitPrice < 0)
        {
            throw new EkoValidationException("Fiyat negatif olamaz.");
        }

        // UnitPrice and LineTotal are rounded separately, and LineTotal uses the unrounded price.
        // Quantity 3 at 3.335 gives LineTotal R2(10.005) = 10.01, while UnitPrice is stored as
        // 3.34.
        var item = new ResOrderItem
        {
            OrderId = orderId,
            ProductId = productId,
            ProductName = productName,
            Quantity = quantity,
            UnitPrice = R2(unitPrice),
            LineTotal = R2(quantity * unitPrice),
            Note = string.IsNullOrWhiteSpace(note) ? null : note!.Trim()
        };
        db.ResOrderItems.Add(item);

        // Recalc sums order.Items, so the new row counts only once the change tracker has linked
        // it into the loaded order by OrderId. That link needs the order to be loaded with
        // tracking, as it is here.
        Recalc(order);
        // The order's waiter name is passed to Log as the user name.
        Log(order, order.TableId, order.WaiterId, order.WaiterName, "UrunEkle", productName + " x" + quantity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return item;
    }

    public async Task UpdateItemQtyAsync(int itemId, decimal quantity, CancellationToken ct = default)
    {
        // Loads the item together with its order and that order's items and payments, since Recalc
        // needs both collections.
        ResOrderItem item = await db.ResOrderItems.Include(i => i.Order).ThenInclude(o => o.Items)
                                .Include(i => i.Order).ThenInclude(o => o.Payments)
                                .FirstOrDefaultAsync(i => i.Id == itemId, ct).ConfigureAwait(false)
                            ?? throw new EkoValidationException("Satır bulunamadı.");

        ResOrder order = item.Order;

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        if (quantity <= 0)
        {
            throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");
        }

        // A line cannot drop below what has already been paid: with PaidQuantity 2, a new quantity
        // of 1.5 is rejected while 2 is accepted.
        if (quantity < item.PaidQuantity)
        {
            throw new EkoValidationException("Ödenmiş miktarın altına inilemez.");
        }

        item.Quantity = quantity;
        // LineTotal is recomputed from the stored, already rounded UnitPrice.
        item.LineTotal = R2(quantity * item.UnitPrice);
        Recalc(order);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task RemoveItemAsync(int itemId, CancellationToken ct = default)
    {
        ResOrderItem item = await db.ResOrderItems.Include(i => i.Order).ThenInclude(o => o.Items)
                                .Include(i => i.Order).ThenInclude(o => o.Payments)
                                .FirstOrDefaultAsync(i => i.Id == itemId, ct).ConfigureAwait(false)
                            ?? throw new EkoValidationException("Satır bulunamadı.");

        ResOrder order = item.Order;

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        // Any paid part, even 0.01, keeps the line from being removed.
        if (item.PaidQuantity > 0)
        {
            throw new EkoValidationException("Ödemesi alınmış satır silinemez.");
        }

        db.ResOrderItems.Remove(item);
        // A deleted row stays in the loaded collection until the save, so it is taken out before the totals.
        order.Items.Remove(item);
        Recalc(order);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Satıra garson notu.</summary>
    public async Task SetItemNoteAsync(int itemId, string note, CancellationToken ct = default)
    {
        // Only the note changes; totals and payments are untouched, so no Recalc is needed. A
        // missing order gives the same message as a closed one.
        ResOrderItem item = await db.ResOrderItems.FindAsync(new object[] { itemId }, ct).ConfigureAwait(false)
                            ?? throw new EkoValidationException("Satır bulunamadı.");

        ResOrder? order = await db.ResOrders.FindAsync(new object[] { item.OrderId }, ct).ConfigureAwait(false);

        if (order == null || order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        item.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a payment by amount rather than by line. It checks the amount against the open
    /// balance, records it, then spreads it over unsold lines, oldest first, to raise their
    /// PaidQuantity.
    /// </summary>
    public async Task<ResOrder> AddPaymentAsync(int orderId, string method, decimal amount, string username,
        string? fiscalDocNo = null, CancellationToken ct = default)
    {
        method = (method ?? string.Empty).Trim().ToUpperInvariant();

        if (method.Length == 0)
        {
            throw new EkoValidationException("Ödeme yöntemi zorunludur.");
        }

        if (amount <= 0)
        {
            throw new EkoValidationException("Tutar sıfırdan büyük olmalı.");
        }

        ResOrder order = await db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        // The balance comes from the stored totals, so GrandTotal and PaidTotal must be current
        // when this runs.
        decimal remaining = R2(order.GrandTotal - order.PaidTotal);

        // Allows up to one hundredth over the balance: with 100.00 remaining, 100.01 passes and
        // 100.02 is rejected.
        if (amount - remaining > 0.01m)
        {
            throw new EkoValidationException($"Tutar kalan borcu aşamaz (kalan: {remaining:N2} TL).");
        }

        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx
            = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            db.ResPayments.Add(new ResPayment
            {
                OrderId = orderId, Method = method, Amount = R2(amount),
                OccurredAt = DateTime.Now, Username = username, FiscalDocNo = fiscalDocNo
            });

            // The distribution receives the amount as given, while the payment row stores it
            // rounded to two decimals.
            ApplyDistribution(order, amount, fiscalDocNo);

            // PaidTotal then sums the payment rows, including the one added above, once the
            // tracker has linked it to the order.
            Recalc(order);
            Log(order, order.TableId, order.WaiterId, username, "Odeme",
                method + " " + amount.ToString("N2") + " TL (kalan: " + R2(order.GrandTotal - order.PaidTotal).ToString("N2") + " TL).");
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);

            return order;
        }
        catch
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Ödemeyi ürünlere dağıt — satılmamış satırlardan en eski (Id) önce dolar.
    /// </summary>
    public static List<(ResOrderItem Item, decimal AddedQty)> DistributePayment(ResOrder order, decimal amount)
    {
        // Only calculates: it returns how much quantity each line would gain and changes nothing.
        // ApplyDistribution applies the result.
        var result = new List<(ResOrderItem Item, decimal AddedQty)>();
        decimal left = amount;

        // Sold lines are left out, and lines fill in Id order until the amount is used up.
        foreach (ResOrderItem i in order.Items.Where(x => !x.IsSold).OrderBy(x => x.Id))
        {
            if (left <= 0)
            {
                break;
            }

            // The open value is LineTotal minus the paid quantity priced at UnitPrice. A line
            // priced 0 has LineTotal 0, so it is skipped here before the division below.
            decimal open = i.LineTotal - (i.UnitPrice * i.PaidQuantity);

            if (open <= 0)
            {
                continue;
            }

            // The added quantity is the smaller of the unpaid quantity and what the remaining
            // money buys. Lines A (2 at 50) and B (3 at 30) with 130: A takes 2, leaving 30; B
            // takes 1, leaving 0.
            decimal addQty = Math.Min(i.Quantity - i.PaidQuantity, left / i.UnitPrice);
            // Truncates rather than rounds: 10 against a price of 30 gives 0.3333, kept as 0.33,
            // and left becomes R2(10 - 9.90) = 0.10, which moves on to the next line. Money that
            // cannot buy 0.01 of any line is not assigned.
            addQty = Math.Floor(addQty * 100m) / 100m;

            if (addQty <= 0)
            {
                continue;
            }

            result.Add((i, addQty));
            left = R2(left - (addQty * i.UnitPrice));
        }

        return result;
    }

    /// <summary>
    /// Ödenen tutarı satırlara dağıt; fiş numarası varsa fişlenmiş miktar da artar.
    /// </summary>
    private static void ApplyDistribution(ResOrder order, decimal amount, string? fiscalDocNo = null)
    {
        // With a fiscal document number, the same quantities are also counted as receipted;
        // without one, only PaidQuantity grows.
        foreach (var (item, addQty) in DistributePayment(order, amount))
        {
            item.PaidQuantity = R2(item.PaidQuantity + addQty);

            if (fiscalDocNo != null)
            {
                item.FiscalQuantity = R2(item.FiscalQuantity + addQty);
            }
        }
    }

    /// <summary>Fişe henüz girmemiş satırlar (kısmi 2. fiş için).</summary>
    public static List<(ResOrderItem Item, decimal Qty)> DistributeUnfiscalized(ResOrder order, decimal amount)
    {
        // Walks the lines like DistributePayment but measures against FiscalQuantity instead of
        // PaidQuantity, so it finds the part not yet on a receipt. Nothing changes until
        // MarkFiscalized receives the result.
        var result = new List<(ResOrderItem Item, decimal Qty)>();
        decimal left = amount;

        foreach (ResOrderItem i in order.Items.Where(x => !x.IsSold).OrderBy(x => x.Id))
        {
            if (left <= 0)
            {
                break;
            }

            decimal open = i.Quantity - i.FiscalQuantity;

            // Lines priced 0 are skipped explicitly, because open here is a quantity and would not
            // exclude them before the division.
            if (open <= 0 || i.UnitPrice <= 0)
            {
                continue;
            }

            // A line of 4 with FiscalQuantity 1 at 25 and 60 left gives min(3, 2.4) = 2.4, and
            // left drops to 0.
            decimal q = Math.Min(open, left / i.UnitPrice);
            q = Math.Floor(q * 100m) / 100m;

            if (q <= 0)
            {
                continue;
            }

            result.Add((i, q));
            left = R2(left - (q * i.UnitPrice));
        }

        return result;
    }

    /// <summary>
    /// Adds each distributed quantity to FiscalQuantity, rounded. It does not save, so the caller
    /// has to call SaveChangesAsync.
    /// </summary>
    public static void MarkFiscalized(IEnumerable<(ResOrderItem Item, decimal Qty)> distribution)
    {
        foreach (var (item, q) in distribution)
        {
            item.FiscalQuantity = R2(item.FiscalQuantity + q);
        }
    }

    /// <summary>Adisyonun kalan borcu (toplam − ödenen).</summary>
    public static decimal Remaining(ResOrder order)
    {
        // Uses Math.Round's default midpoint rule (to even), unlike R2. CloseOrderAsync compares
        // the result against a 0.01 allowance.
        return Math.Round(order.GrandTotal - order.PaidTotal, 2);
    }

    /// <summary>
    /// Masayı komutla boşalt — sormadan.
    /// Ödemesi alınmamış açık adisyonu iptal eder, masayı boşaltır. Sonucu mesaj olarak döner.
    /// </summary>
    public async Task<string> ClearTableAsync(string code, CancellationToken ct = default)
    {
        // Returns a message in every case and does not throw for a missing table or a paid order.
        code = (code ?? string.Empty).Trim().ToUpperInvariant();

        // Kod bulunamazsa baştaki M harfleri atılıp masa numarası denenir (örn. M5).
        ResTable? table = await db.ResTables.FirstOrDefaultAsync(x => x.Code == code, ct).ConfigureAwait(false)
                            ?? (int.TryParse(code.TrimStart('M'), out int id) ? await db.ResTables.FindAsync(new object[] { id }, ct).ConfigureAwait(false) : null);

        // For an input of "12" that matches no code, 12 is parsed and used as a table primary key;
        // "m7" is first uppercased to M7 and then tried as id 7.
        if (table == null)
        {
            return code + ": masa bulunamadı.";
        }

        ResOrder? order = await db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                              .FirstOrDefaultAsync(o => o.TableId == table.Id && o.Status == "OPEN", ct).ConfigureAwait(false);

        if (order == null)
        {
            return table.Name + ": açık adisyon yok, masa zaten boş.";
        }

        // Any payment at all leaves the order untouched. ForceEmptyAsync is the method that
        // cancels an order with payments.
        if (order.Payments.Count > 0)
        {
            return table.Name + ": ödemeli adisyon (" + order.OrderNo + ") var, dokunulmadi. Uygulamadan kapatın.";
        }

        // The order is cancelled, not deleted, so its lines and history stay. The count in the
        // message is the number of lines on the cancelled order, and the log gets no waiter and
        // "komut" as the user.
        order.Status = "CANCELLED";
        order.ClosedAt = DateTime.Now;
        table.Status = "EMPTY";
        Log(order, table.Id, null, "komut", "Temizle", table.Name + " komutla boşaltıldı.");
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        return $"{table.Name}: boşaltıldı ({order.Items.Count} satır silindi).";
    }

    /// <summary>
    /// Zorla boşalt — ödemeli olsa da açık adisyonu iptal eder ve masayı boşaltır.
    /// Ödemeler silinmez.
    /// </summary>
    public async Task<string> ForceEmptyAsync(int orderId, string username, CancellationToken ct = default)
    {
        ResOrder order = await db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon zaten kapalı.");
        }

        // Unlike CancelOrderAsync and ClearTableAsync, payments do not block this. They stay
        // attached to the cancelled order and are not passed to SaleService.
        order.Status = "CANCELLED";
        order.ClosedAt = DateTime.Now;

        // If the table row is missing, the order is still cancelled and the message uses "Masa "
        // plus the table id.
        ResTable? table = await db.ResTables.FindAsync(new object[] { order.TableId }, ct).ConfigureAwait(false);
        string tableName = table?.Name ?? "Masa " + order.TableId;

        if (table != null)
        {
            table.Status = "EMPTY";
        }

        Log(order, order.TableId, null, username, "ZorlaBosalt",
            order.OrderNo + " servis ile boşaltıldı (toplam: " + order.GrandTotal.ToString("N2") + ", ödenen: " + order.PaidTotal.ToString("N2") + ").");
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        return tableName + " boşaltıldı.";
    }

    public async Task<CheckoutResult> CloseOrderAsync(int orderId, string username, string? fiscalDocumentNo = null, CancellationToken ct = default)
    {
        // Closes a fully paid order by selling everything not yet sold through SaleService, in one
        // transaction with the status change.
        ResOrder order = await db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        // An order with no lines cannot be closed, even at zero balance; CancelOrderAsync covers
        // that case.
        if (order.Items.Count == 0)
        {
            throw new EkoValidationException("Adisyonda ürün yok.");
        }

        // Paying more than the total is accepted here; only more than 0.01 still owed blocks
        // closing.
        if (Remaining(order) > 0.01m)
        {
            throw new EkoValidationException("Kalan borç varken adisyon kapatılamaz.");
        }

        // Stok/rapor satış kaydına (Sale) — ürünü eşleşmiş satırlar satış satırı olur.
        var lines = new List<SaleLineInput>();

        // Only the unsold part of each line becomes a sale line: a line of 3 with SoldQuantity 1
        // sends 2. Each such line must be tied to a product, or the close stops before any change.
        foreach (ResOrderItem i in order.Items.Where(x => x.Quantity > x.SoldQuantity))
        {
            if (i.ProductId == null)
            {
                throw new EkoValidationException("Satış aktarımı için ürün eşleşmeli: " + i.ProductName);
            }

            lines.Add(new SaleLineInput(i.ProductId.Value, i.Quantity - i.SoldQuantity, i.UnitPrice, 0m));
        }

        // Payments that already carry a SaleId came from PayItemsAsSaleAsync and are left out, so
        // each payment reaches a sale once. The amount is passed in both amount positions.
        var payments = order.Payments.Where(p => p.SaleId == null).Select(p => new PaymentInput(p.Method, p.Amount, p.Amount)).ToList();

        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx
            = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            // SaleService is built on this same context, so its writes share this transaction and
            // roll back with it.
            var sales = new SaleService(db, new CustomerService(db));
            CheckoutResult result = await sales.CheckoutAsync(lines, payments, null, username, 0m,
                fiscalDocumentNo, ct).ConfigureAwait(false);

            // Status and table change only after the checkout returns; if it throws, the catch
            // rolls back and the order stays OPEN.
            order.Status = "CLOSED";
            order.ClosedAt = DateTime.Now;
            // Only one sale id fits here; what PayItemsAsSaleAsync already sold keeps its own sale
            // on its payment and is left out of this one.
            order.SaleId = result.SaleId;

            ResTable? table = await db.ResTables.FindAsync(new object[] { order.TableId }, ct).ConfigureAwait(false);

            if (table != null)
            {
                table.Status = "EMPTY";
            }

            Log(order, order.TableId, order.WaiterId, username, "Kapat", order.OrderNo + " kapatıldı (satış: " + result.ReceiptNumber + ").");
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);

            return result;
        }
        catch
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    public async Task CancelOrderAsync(int orderId, string username, CancellationToken ct = default)
    {
        // Only payments are loaded, since the check needs nothing else. Any payment blocks the
        // cancel.
        ResOrder order = await db.ResOrders.Include(o => o.Payments)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        if (order.Payments.Count > 0)
        {
            throw new EkoValidationException("Ödemesi alınmış adisyon iptal edilemez.");
        }

        order.Status = "CANCELLED";
        order.ClosedAt = DateTime.Now;

        ResTable? table = await db.ResTables.FindAsync(new object[] { order.TableId }, ct).ConfigureAwait(false);
        if (table != null)
        {
            table.Status = "EMPTY";
        }

        Log(order, order.TableId, order.WaiterId, username, "Iptal", order.OrderNo + " iptal edildi.");
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Adisyonu başka bir boş masaya taşı.</summary>
    public async Task TransferAsync(int orderId, int toTableId, string username, CancellationToken ct = default)
    {
        // Moves an open order to another active table that has no open order, then sets the old
        // table EMPTY and the new one OCCUPIED.
        ResOrder order = await db.ResOrders.FindAsync(new object[] { orderId }, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        ResTable target = await db.ResTables.FindAsync(new object[] { toTableId }, ct).ConfigureAwait(false)
                          ?? throw new EkoValidationException("Hedef masa bulunamadı.");

        if (!target.IsActive)
        {
            throw new EkoValidationException("Hedef masa pasif.");
        }

        // Moving an order to its own table fails here, because its own open order makes that table
        // count as full.
        if (await db.ResOrders.AnyAsync(o => o.TableId == toTableId && o.Status == "OPEN", ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Hedef masa dolu.");
        }

        // The source table is looked up before TableId changes. If it is missing, only the target
        // is updated and the log shows an empty source name.
        ResTable? from = await db.ResTables.FindAsync(new object[] { order.TableId }, ct).ConfigureAwait(false);
        order.TableId = toTableId;

        if (from != null)
        {
            from.Status = "EMPTY";
        }

        target.Status = "OCCUPIED";
        Log(order, toTableId, order.WaiterId, username, "MasaDegisti", (from?.Name) + " -> " + target.Name + ".");
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues an activity row without saving it, so the caller's next SaveChangesAsync stores it
    /// and a rollback discards it. The file log line is written at once either way, with the action
    /// lowercased.
    /// </summary>
    private void Log(ResOrder order, int? tableId, int? userId, string username, string action, string detail)
    {
        db.ResActivities.Add(new ResActivity
        {
            TableId = tableId,
            OrderId = order.Id,
            UserId = userId,
            Username = username,
            Action = action,
            Detail = detail,
            OccurredAt = DateTime.Now
        });
        FileLogger.Write("Restaurant", action.ToLowerInvariant(), detail);
    }

    // ---------------- Özellikler (Özel İstekler) ----------------

    public Task<List<ResFeature>> ListFeaturesAsync(CancellationToken ct = default)
    {
        // Uses the same SortOrder-then-Id ordering as areas and groups; new features take the row
        // count as SortOrder.
        return db.ResFeatures.OrderBy(f => f.SortOrder).ThenBy(f => f.Id).ToListAsync(ct);
    }

    public async Task<ResFeature> SaveFeatureAsync(int id, string name, CancellationToken ct = default)
    {
        name = (name ?? string.Empty).Trim();

        if (name.Length == 0)
        {
            throw new EkoValidationException("Özellik adı zorunludur.");
        }

        ResFeature entity;

        if (id == 0)
        {
            entity = new ResFeature { SortOrder = await db.ResFeatures.CountAsync(ct).ConfigureAwait(false) };
            db.ResFeatures.Add(entity);
        }
        else
        {
            entity = await db.ResFeatures.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Özellik bulunamadı.");
        }

        entity.Name = name;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    public async Task DeleteFeatureAsync(int id, CancellationToken ct = default)
    {
        ResFeature entity = await db.ResFeatures.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                            ?? throw new EkoValidationException("Özellik bulunamadı.");
        db.ResFeatures.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    // ---------------- Kısmi ödeme ----------------

    /// <summary>
    /// Seçilen satır(lar)ı kısmi öde. <paramref name="lines"/>: (itemId, ödenen miktar).
    /// Adisyon açık kalır; tüm miktar ödenince satır tam ödenmiş sayılır.
    /// Satışa AKTARMAZ (tam ödendiğinde Kapat ile bir kez aktarılır).
    /// </summary>
    public async Task<ResOrder> PayItemsAsync(int orderId, IReadOnlyList<(int ItemId, decimal Qty)> lines,
        string method, string username, string? fiscalDocNo = null, CancellationToken ct = default)
    {
        // Pays for chosen quantities of chosen lines. Every line is checked first, and quantities
        // change only after all lines pass, inside one transaction with the payment row.
        method = (method ?? string.Empty).Trim().ToUpperInvariant();

        if (method.Length == 0)
        {
            throw new EkoValidationException("Ödeme yöntemi zorunludur.");
        }

        if (lines == null || lines.Count == 0)
        {
            throw new EkoValidationException("Kalem seçin.");
        }

        ResOrder order = await db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        decimal total = 0m;
        // Lines are looked up only among this order's items, so an item id from another order is
        // reported as not found.
        var byId = order.Items.ToDictionary(i => i.Id);

        foreach ((int itemId, decimal qty) in lines)
        {
            if (!byId.TryGetValue(itemId, out ResOrderItem? l))
            {
                throw new EkoValidationException("Satır bulunamadı.");
            }

            if (l.IsSold)
            {
                throw new EkoValidationException(l.ProductName + ": zaten satıldı.");
            }

            if (qty <= 0)
            {
                throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");
            }

            // The unpaid quantity is measured before any change in this call, so an item id listed
            // twice is checked twice against the same figure.
            decimal remaining = l.Quantity - l.PaidQuantity;

            // Up to 0.001 over is tolerated: with 2 unpaid, 2.0005 passes and 2.01 fails.
            if (qty - remaining > 0.001m)
            {
                throw new EkoValidationException(l.ProductName + ": ödenmemiş miktarı aşamaz.");
            }

            // The total is rounded after each line: 1.5 at 3.33 adds 4.995, which is taken as
            // 5.00.
            total = R2(total + (qty * l.UnitPrice));
        }

        // This happens, for example, when every chosen line is priced 0.
        if (total <= 0)
        {
            throw new EkoValidationException("Ödeme tutarı sıfır.");
        }

        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx
            = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            foreach ((int itemId, decimal qty) in lines)
            {
                // With a fiscal document number, FiscalQuantity grows by the same amounts as
                // PaidQuantity.
                byId[itemId].PaidQuantity = R2(byId[itemId].PaidQuantity + qty);

                if (fiscalDocNo != null)
                {
                    byId[itemId].FiscalQuantity = R2(byId[itemId].FiscalQuantity + qty);
                }
            }

            // The payment holds the rounded total and no SaleId, so CloseOrderAsync later passes
            // it to the sale together with the remaining lines.
            db.ResPayments.Add(new ResPayment
            {
                OrderId = orderId, Method = method, Amount = total, OccurredAt = DateTime.Now,
                Username = username, FiscalDocNo = fiscalDocNo
            });

            Recalc(order);

            Log(order, order.TableId, order.WaiterId, username, "KismiOdeme",
                method + " " + total.ToString("N2") + " TL (kalan: " + R2(order.GrandTotal - order.PaidTotal).ToString("N2") + " TL).");
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);

            return order;
        }
        catch
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Seçilen satır(lar)ı kısmi öde ve hemen satışa aktar (kısmi fiş).
    /// Miktarı tamamen ödenen satır satıldı işaretlenir; tüm satırlar satılınca adisyon kapanır
    /// ve masa boşalır. Dönen değer: adisyon ve oluşan satışın Id'si.
    /// </summary>
    public async Task<(ResOrder Order, int SaleId)> PayItemsAsSaleAsync(int orderId, IReadOnlyList<(int ItemId, decimal Qty)> lines,
        string method, string username, string? fiscalDocNo = null, CancellationToken ct = default)
    {
        // Runs the same checks as PayItemsAsync plus a product link, but sells the chosen
        // quantities at once through SaleService. The payment is tied to that sale, so
        // CloseOrderAsync will not send it again.
        method = (method ?? string.Empty).Trim().ToUpperInvariant();

        if (method.Length == 0)
        {
            throw new EkoValidationException("Ödeme yöntemi zorunludur.");
        }

        if (lines == null || lines.Count == 0)
        {
            throw new EkoValidationException("Kalem seçin.");
        }

        ResOrder order = await db.ResOrders.Include(o => o.Items).Include(o => o.Payments)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        decimal total = 0m;
        var byId = order.Items.ToDictionary(i => i.Id);
        var saleLines = new List<SaleLineInput>();

        foreach ((int itemId, decimal qty) in lines)
        {
            if (!byId.TryGetValue(itemId, out ResOrderItem? l))
            {
                throw new EkoValidationException("Satır bulunamadı.");
            }

            if (l.IsSold)
            {
                throw new EkoValidationException(l.ProductName + ": zaten satıldı.");
            }

            if (qty <= 0)
            {
                throw new EkoValidationException("Miktar sıfırdan büyük olmalı.");
            }

            decimal remaining = l.Quantity - l.PaidQuantity;

            if (qty - remaining > 0.001m)
            {
                throw new EkoValidationException(l.ProductName + ": ödenmemiş miktarı aşamaz.");
            }

            if (l.ProductId == null)
            {
                throw new EkoValidationException("Satış aktarımı için ürün eşleşmeli: " + l.ProductName);
            }

            total = R2(total + (qty * l.UnitPrice));
            // Each sale line uses the chosen quantity and the stored unit price, matching the
            // total charged.
            saleLines.Add(new SaleLineInput(l.ProductId.Value, qty, l.UnitPrice, 0m));
        }

        if (total <= 0)
        {
            throw new EkoValidationException("Ödeme tutarı sıfır.");
        }

        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx
            = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            var sales = new SaleService(db, new CustomerService(db));
            // Checkout runs first. The quantities, the payment and any close follow only if it
            // returns, and a failure rolls back the sale too, since SaleService shares this
            // context and transaction.
            CheckoutResult result = await sales.CheckoutAsync(saleLines,
                    new[] { new PaymentInput(method, total, total) }, null, username, 0m,
                    fiscalDocNo, ct).ConfigureAwait(false);

            foreach ((int itemId, decimal qty) in lines)
            {
                ResOrderItem l = byId[itemId];
                l.PaidQuantity = R2(l.PaidQuantity + qty);
                l.SoldQuantity = R2(l.SoldQuantity + qty);

                if (fiscalDocNo != null)
                {
                    l.FiscalQuantity = R2(l.FiscalQuantity + qty);
                }

                // A line counts as sold once it is sold to within 0.001 of its quantity. Sold
                // lines are then skipped by the distribution helpers and rejected on later pay
                // calls.
                if (l.SoldQuantity >= l.Quantity - 0.001m)
                {
                    l.IsSold = true;
                }
            }

            // Setting SaleId makes CloseOrderAsync skip this payment.
            db.ResPayments.Add(new ResPayment
            {
                OrderId = orderId, Method = method, Amount = total, OccurredAt = DateTime.Now,
                Username = username, FiscalDocNo = fiscalDocNo, SaleId = result.SaleId
            });

            Recalc(order);
            Log(order, order.TableId, order.WaiterId, username, "KismiSatis",
                method + " " + total.ToString("N2") + " TL fis " + result.ReceiptNumber + " (kalan: " + R2(order.GrandTotal - order.PaidTotal).ToString("N2") + " TL).");

            // Her kalem satildiysa adisyon kapanir (masa tamamen bosaldi). Kalan varsa acik kalir.
            if (!order.Items.Any(i => !i.IsSold))
            {
                // When this sale finishes the last line, the order closes with this sale's id;
                // earlier partial sales keep their own ids on their payments.
                order.Status = "CLOSED";
                order.ClosedAt = DateTime.Now;
                order.SaleId = result.SaleId;

                ResTable? t = await db.ResTables.FindAsync(new object[] { order.TableId }, ct).ConfigureAwait(false);

                if (t != null)
                {
                    t.Status = "EMPTY";
                }
            }

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);

            return (order, result.SaleId);
        }
        catch
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    // ---------------- Yazıcı / mutfak ----------------

    public Task<List<ResPrinter>> ListPrintersAsync(CancellationToken ct = default)
    {
        return db.ResPrinters.OrderBy(x => x.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Stores a display name and the Windows printer name that each kitchen slip carries. Id 0
    /// creates a printer; any other id edits one.
    /// </summary>
    public async Task<ResPrinter> SavePrinterAsync(int id, string name, string printerName, CancellationToken ct = default)
    {
        name = (name ?? string.Empty).Trim();
        printerName = (printerName ?? string.Empty).Trim();

        if (name.Length == 0)
        {
            throw new EkoValidationException("Yazıcı adı zorunludur.");
        }

        if (printerName.Length == 0)
        {
            throw new EkoValidationException("Windows yazıcı adı zorunludur.");
        }

        ResPrinter entity;

        if (id == 0)
        {
            entity = new ResPrinter();
            db.ResPrinters.Add(entity);
        }
        else
        {
            entity = await db.ResPrinters.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                     ?? throw new EkoValidationException("Yazıcı bulunamadı.");
        }

        entity.Name = name;
        entity.PrinterName = printerName;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    public async Task DeletePrinterAsync(int id, CancellationToken ct = default)
    {
        ResPrinter entity = await db.ResPrinters.FindAsync(new object[] { id }, ct).ConfigureAwait(false)
                            ?? throw new EkoValidationException("Yazıcı bulunamadı.");
        // Product maps pointing at this printer are removed in the same save. RemoveRange
        // enumerates the query, which loads those rows first.
        db.ResPrinterMaps.RemoveRange(db.ResPrinterMaps.Where(m => m.PrinterId == id));
        db.ResPrinters.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<List<ResPrinterMapRow>> ListPrinterMapsAsync(CancellationToken ct = default)
    {
        // Joins in memory: maps whose product no longer exists are dropped, a missing printer
        // shows as "?", and rows are sorted by product name.
        List<ResPrinterMap> maps = await db.ResPrinterMaps.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        Dictionary<int, Product> products = await db.Products.AsNoTracking().ToDictionaryAsync(x => x.Id, ct).ConfigureAwait(false);
        Dictionary<int, ResPrinter> printers = await db.ResPrinters.AsNoTracking().ToDictionaryAsync(x => x.Id, ct).ConfigureAwait(false);

        return maps.Where(m => products.ContainsKey(m.ProductId)).Select(m => new ResPrinterMapRow(
                m.Id, m.ProductId, products[m.ProductId].Name, m.PrinterId,
                printers.TryGetValue(m.PrinterId, out ResPrinter? p) ? p.Name : "?"))
            .OrderBy(r => r.ProductName).ToList();
    }

    /// <summary>printerId null → eşleme kaldırılır (varsayılana gider).</summary>
    public async Task MapProductAsync(int productId, int? printerId, CancellationToken ct = default)
    {
        if (!await db.Products.AnyAsync(x => x.Id == productId, ct).ConfigureAwait(false))
        {
            throw new EkoValidationException("Ürün bulunamadı.");
        }

        // This method keeps at most one map per product by editing the first one it finds instead
        // of adding another.
        ResPrinterMap? existing = await db.ResPrinterMaps.FirstOrDefaultAsync(m => m.ProductId == productId, ct).ConfigureAwait(false);

        if (printerId == null)
        {
            if (existing != null)
            {
                db.ResPrinterMaps.Remove(existing);
            }
        }
        else
        {
            if (!await db.ResPrinters.AnyAsync(x => x.Id == printerId, ct).ConfigureAwait(false))
            {
                throw new EkoValidationException("Yazıcı bulunamadı.");
            }

            if (existing == null)
            {
                db.ResPrinterMaps.Add(new ResPrinterMap { ProductId = productId, PrinterId = printerId.Value });
            }
            else
            {
                existing.PrinterId = printerId.Value;
            }
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Mutfağa gönderilmemiş satırları yazıcılara göre gruplayıp mutfak fişleri üretir;
    /// her fişte yazıcı adı, Windows yazıcı adı ve fiş metni bulunur. Satırlar gönderildi işaretlenir.
    /// </summary>
    public async Task<List<KitchenSlip>> SendToKitchenAsync(int orderId, CancellationToken ct = default)
    {
        ResOrder order = await db.ResOrders.Include(o => o.Items)
                             .FirstOrDefaultAsync(o => o.Id == orderId, ct).ConfigureAwait(false)
                         ?? throw new EkoValidationException("Adisyon bulunamadı.");

        if (order.Status != "OPEN")
        {
            throw new EkoValidationException("Adisyon açık değil.");
        }

        var unsent = order.Items.Where(i => !i.SentToKitchen).OrderBy(i => i.Id).ToList();

        // With nothing unsent, an empty list comes back before the printer check, so no error is
        // raised even when no printer exists.
        if (unsent.Count == 0)
        {
            return new List<KitchenSlip>();
        }

        // Only active printers take part. The first in the list, in whatever order the database
        // returns since none is applied, is the fallback.
        List<ResPrinter> printers = await db.ResPrinters.Where(x => x.IsActive).ToListAsync(ct).ConfigureAwait(false);

        if (printers.Count == 0)
        {
            throw new EkoValidationException("Mutfak yazıcısı tanımlı değil. Tanımlar > Mutfak bölümünden ekleyin.");
        }

        Dictionary<int, ResPrinterMap> mapByProduct = await db.ResPrinterMaps.AsNoTracking()
            .ToDictionaryAsync(m => m.ProductId, ct).ConfigureAwait(false);

        ResPrinter defaultPrinter = printers[0];

        // Yazıcıya göre grupla
        var groups = new Dictionary<int, List<ResOrderItem>>();

        foreach (ResOrderItem i in unsent)
        {
            // Lines without a product, or without a map, go to the fallback. So does a map that
            // points at an inactive or deleted printer, through the check below.
            int printerId = mapByProduct.TryGetValue(i.ProductId ?? -1, out ResPrinterMap? m)
                ? m.PrinterId : defaultPrinter.Id;

            if (!printers.Any(x => x.Id == printerId))
            {
                printerId = defaultPrinter.Id;
            }

            if (!groups.TryGetValue(printerId, out List<ResOrderItem>? list))
            {
                groups[printerId] = list = new List<ResOrderItem>();
            }

            list.Add(i);
        }

        ResTable? table = await db.ResTables.FindAsync(new object[] { order.TableId }, ct).ConfigureAwait(false);
        var slips = new List<KitchenSlip>();

        // One slip is built for each printer that received lines.
        foreach ((int printerId, List<ResOrderItem> rows) in groups)
        {
            ResPrinter printer = printers.First(x => x.Id == printerId);
            string text = KitchenSlipText.Build(table?.Name ?? "?", order.OrderNo, order.WaiterName,
                order.OpenedAt, printer.Name, rows);
            slips.Add(new KitchenSlip(printer.Name, printer.PrinterName, text));
        }

        // Lines are marked after the slips are built and saved with the log row. A second call
        // returns an empty list until new lines are added.
        foreach (ResOrderItem i in unsent)
        {
            i.SentToKitchen = true;
        }

        Log(order, order.TableId, order.WaiterId, order.WaiterName, "Mutfak", unsent.Count + " satir " + slips.Count + " yaziciya gonderildi.");
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        return slips;
    }

    /// <summary>Mutfağa henüz gönderilmemiş satır sayısı.</summary>
    public async Task<int> UnsentCountAsync(int orderId, CancellationToken ct = default)
    {
        // Counts by order id only, whatever the order's status.
        return await db.ResOrderItems.CountAsync(i => i.OrderId == orderId && !i.SentToKitchen, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the stored totals to the sums of the loaded collections. Callers must load both Items
    /// and Payments, and added or removed rows must already show in them, which is why
    /// RemoveItemAsync also removes the row from order.Items.
    /// </summary>
    private static void Recalc(ResOrder order)
    {
        order.GrandTotal = R2(order.Items.Sum(l => l.LineTotal));
        order.PaidTotal = R2(order.Payments.Sum(p => p.Amount));
    }
}
