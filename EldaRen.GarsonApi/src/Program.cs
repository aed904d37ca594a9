/*
 * Runs a small HTTP API for waiter handheld devices, either as a Windows service or as a console
 * Kestrel host. Every /api/waiter endpoint first calls LicenseDenyReason and answers 403 with the
 * reason when it is non-null, while /health only reports the license state. Each handler opens its
 * own database through EkoDatabase.Open and disposes it when the handler ends. Reads go straight
 * to the tables. Writes arrive through /api/waiter/sync, which skips TransactionIds it has already
 * seen and sends the request by Type to one Apply helper. That helper parses the JSON payload,
 * checks ownership and calls RestaurantService, and then a ResSync row records the outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace EldaRen.GarsonApi;

using Microsoft.EntityFrameworkCore;

// Garson API — port 5288. Masalar + ürünler + adisyona ekleme.
public static class Program
{
    /// <summary>
    /// Registers the service host, picks the listening address, maps all endpoints and then blocks
    /// in app.Run until the host stops.
    /// </summary>
    public static void Main(string[] args)
    {
        // Windows Service olarak çalışabilir; servis hostunda content root exe dizinidir.
        // Konsoldan çalışırken normal Kestrel host gibi davranır.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // The service name given here is the one the Windows service host runs under.
        builder.Services.AddWindowsService(o => o.ServiceName = "EkoGarsonApi");

        // --urls verilmemişse garson cihazlarının beklediği 5288 portu kullanılır.
        if (!args.Any(a => a.StartsWith("--urls", StringComparison.OrdinalIgnoreCase)))
            builder.WebHost.UseUrls("http://0.0.0.0:5288");

        var app = builder.Build();

        // wwwroot — statik dosyalar
        app.UseDefaultFiles();
        // UseDefaultFiles only rewrites a request for a directory, such as "/", to its default
        // file such as index.html. It must come before UseStaticFiles, which then serves the
        // rewritten path.
        app.UseStaticFiles();

        // Unlike the waiter endpoints, this one is never refused. It returns the two tuple parts
        // from GarsonLicenseGate.Status as license and licenseMsg.
        app.MapGet("/health", () =>
        {
            // Sağlık durumu + lisans durumu ve gerekçesi
            var licIdleH = GarsonLicenseGate.Status(EldaRen.Infrastructure.LicensePolicy.LoadCache(), DateTime.UtcNow);
            return Results.Json(new { status = "ok", host = Environment.MachineName,
                                      service = "eldaren_garson",
                                      version = "1.0.127",
                                      license = licIdleH.Item1, licenseMsg = licIdleH.Item2 });
        });

        // Login ekranı için kullanıcı adı listesi — sadece adlar (kategori/fiyat/masa yok)
        app.MapGet("/api/waiter/users", () =>
        {
            // Same gate as on every waiter endpoint: a non-null reason becomes a 403 with ok=false
            // and nothing else runs.
            var lic = LicenseDenyReason();
            if (lic != null) return Results.Json(new { ok = false, message = lic }, statusCode: 403);
            using var db = EldaRen.Persistence.EkoDatabase.Open();
            // Read-only query of active users whose role is GARSON or ADMIN, sorted by display
            // name. Only names and roles leave the server.
            var users = db.Users.AsNoTracking()
                .Where(u => u.IsActive && (u.Role == "GARSON" || u.Role == "ADMIN"))
                .OrderBy(u => u.DisplayName)
                .Select(u => new { userName = u.Username, displayName = u.DisplayName, role = u.Role })
                .ToList();
            return Results.Json(users);
        });

        // Kullanıcı + şifre doğrulama
        app.MapPost("/api/waiter/login", async (WaiterLoginRequest req) =>
        {
            var lic = LicenseDenyReason();
            if (lic != null) return Results.Json(new { ok = false, message = lic }, statusCode: 403);
            // A missing body or a blank user name is answered with 401 before the database is
            // opened.
            if (req is null || string.IsNullOrWhiteSpace(req.UserName))
                return Results.Json(new { ok = false, message = "Kullanıcı adı zorunludur." }, statusCode: 401);
            using var db = EldaRen.Persistence.EkoDatabase.Open();
            // The lookup only matches a stored Username equal to the trimmed, lower-cased input.
            // For example, " Ali " is looked up as "ali".
            var username = req.UserName.Trim().ToLowerInvariant();
            var user = await db.Users
                .FirstOrDefaultAsync(u => u.Username == username && u.IsActive && (u.Role == "GARSON" || u.Role == "ADMIN"));
            // A null password is checked as an empty string. An unknown user and a wrong password
            // get the same 401 message.
            if (user == null || !EldaRen.Application.PasswordHasher.Verify(req.Password ?? string.Empty, user.PasswordHash))
                return Results.Json(new { ok = false, message = "Garson olarak tanımlı değil veya şifre hatalı." }, statusCode: 401);
            EldaRen.Infrastructure.FileLogger.Write("GarsonApi", "login", $"Garson girişi: {username} ({req.DeviceId})");
            // A successful login uses the key success, not ok, and echoes the stored user name,
            // display name and role.
            return Results.Json(new { success = true, userName = user.Username, displayName = user.DisplayName, role = user.Role });
        });

        // Tüm masalar + ürünler + kategoriler tek istekte (login sonrası ilk açılış)
        app.MapGet("/api/waiter/bootstrap", async (string? userName) =>
        {
            var lic = LicenseDenyReason();
            if (lic != null) return Results.Json(new { ok = false, message = lic }, statusCode: 403);
            using var db = EldaRen.Persistence.EkoDatabase.Open();
            var svc = new EldaRen.Application.RestaurantService(db);
            var tables = await svc.ListTablesAsync();
            // Maps each category Id to its Name for the CatName lookups below.
            var catNames = await db.Categories.AsNoTracking().OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
                .ToDictionaryAsync(c => c.Id, c => c.Name);
            // Kategorisi olmayan ürünler "Diğer" grubunda gösterilir.
            var products = await db.Products.AsNoTracking()
                .Where(p => p.IsActive)
                .OrderBy(p => p.Name)
                .Select(p => new
                {
                    productId = p.Id,
                    code = p.Code,
                    name = string.IsNullOrWhiteSpace(p.ShortName) ? p.Name : p.ShortName,
                    price = p.SalePrice,
                    image = p.ImagePath,
                    categoryId = p.CategoryId
                })
                .ToListAsync();
            // Resolves a product's category label. A null id, an id missing from catNames or a
            // blank name all give "Diğer". For example, categoryId 7 with no category 7 shows as
            // "Diğer".
            string CatName(int? categoryId)
                => categoryId.HasValue && catNames.TryGetValue(categoryId.Value, out var n) && !string.IsNullOrWhiteSpace(n)
                    ? n
                    : "Diğer";
            // The category list is built from the resolved names of active products. A category
            // with no active product is therefore absent, and several unnamed or unknown
            // categories merge into a single "Diğer".
            var categoryNames = products.Select(p => CatName(p.categoryId)).Distinct().ToList();
            var areas = (await svc.ListAreasAsync()).Where(a => a.IsActive).Select(a => new { id = a.Id, name = a.Name });
            var features = (await svc.ListFeaturesAsync()).Select(f => new { id = f.Id, name = f.Name });
            // Table status is mapped for the device: OCCUPIED becomes busy, RESERVED becomes
            // reserved and any other value becomes free.
            return Results.Json(new {
                areas,
                categories = categoryNames,
                features, tables = tables.Select(t => new {
                    id = t.Id, areaName = t.AreaName, name = t.Name, code = t.Code,
                    status = t.Status == "OCCUPIED" ? "busy" : t.Status == "RESERVED" ? "reserved" : "free",
                    total = t.GrandTotal, paid = t.PaidTotal, waiter = t.WaiterName, since = t.OpenedAt
                }),
                products = products.Select(p => new { p.productId, p.code, p.name, p.price, p.image, categoryName = CatName(p.categoryId) }),
                userName });
        });

        // Açık sipariş detayı — masaya dokunulınca
        app.MapGet("/api/waiter/table/{id:int}/order", async (int id) =>
        {
            var lic = LicenseDenyReason();
            if (lic != null) return Results.Json(new { ok = false, message = lic }, statusCode: 403);
            using var db = EldaRen.Persistence.EkoDatabase.Open();
            // Loads the table's OPEN order together with its items and payments. If more than one
            // is open, FirstOrDefault returns one of them.
            var order = await db.ResOrders.AsNoTracking()
                .Include(o => o.Items).Include(o => o.Payments)
                .FirstOrDefaultAsync(o => o.TableId == id && o.Status == "OPEN");
            // Having no open order is not an error: the reply is a plain hasOpen=false.
            if (order == null) return Results.Json(new { hasOpen = false });
            // The table row may be missing, in which case tableName is null.
            var table = await db.ResTables.FindAsync(id);
            return Results.Json(new {
                hasOpen = true,
                orderId = order.Id,
                orderNo = order.OrderNo,
                tableName = table?.Name,
                waiter = order.WaiterName,
                items = order.Items.OrderBy(i => i.Id).Select(i => new {
                    itemId = i.Id, name = i.ProductName, qty = i.Quantity,
                    unitPrice = i.UnitPrice, lineTotal = i.LineTotal, note = i.Note
                }),
                payments = order.Payments.Select(p => new { method = p.Method, amount = p.Amount }),
                total = order.GrandTotal,
                paid = order.PaidTotal,
                remaining = Math.Round(order.GrandTotal - order.PaidTotal, 2)
            });
        });

        // Offline senkron — idempotent (TransactionId tekrarlanırsa ikincisi atlanır)
        app.MapPost("/api/waiter/sync", async (WaiterSyncRequest req) =>
        {
            var lic = LicenseDenyReason();
            if (lic != null) return Results.Json(new { ok = false, message = lic }, statusCode: 403);
            // A missing TransactionId or Type gets ok=false with status 200, and no ResSync row is
            // written.
            if (req is null || string.IsNullOrWhiteSpace(req.TransactionId) || string.IsNullOrWhiteSpace(req.Type))
                return Results.Json(new { ok = false, message = "Eksik istek." });
            // Garson hesap alamaz (ödeme kasiyer işi); bu istek tümden reddedilir.
            if (req.Type == "payment.close")
                return Results.Json(new { ok = false, message = "Garson ekranında hesap alınmaz. Ödeme kasadan yapılır." });
            using var db = EldaRen.Persistence.EkoDatabase.Open();
            // Any earlier ResSync row with this TransactionId, whether completed or error, makes a
            // resend return duplicate=true without running again.
            if (await db.ResSyncs.AnyAsync(s => s.TransactionId == req.TransactionId))
                return Results.Json(new { ok = true, duplicate = true });
            var svc = new EldaRen.Application.RestaurantService(db);
            try
            {
                // An unknown Type throws EkoValidationException. The catch below records it as an
                // error row.
                string detail = req.Type switch
                {
                    "kitchen.send" => await ApplyKitchenSendAsync(svc, db, req),
                    "table.transfer" => await ApplyTransferAsync(svc, db, req),
                    "item.remove" => await ApplyItemRemoveAsync(svc, db, req),
                    _ => throw new EldaRen.Core.EkoValidationException("Bilinmeyen işlem: " + req.Type)
                };
                // The completed sync row is added only after the helper has returned without
                // throwing.
                db.ResSyncs.Add(new EldaRen.Core.ResSync
                {
                    TransactionId = req.TransactionId, DeviceId = req.DeviceId, Username = req.UserName,
                    Type = req.Type, Status = "completed", OccurredAt = DateTime.Now
                });
                await db.SaveChangesAsync();
                return Results.Json(new { ok = true, detail });
            }
            catch (EldaRen.Core.EkoValidationException ex)
            {
                // Validation failures are also recorded, so a retry with the same TransactionId is
                // reported as a duplicate. Other exception types, such as a JsonException from a
                // malformed Payload, are not caught here and leave no ResSync row.
                db.ResSyncs.Add(new EldaRen.Core.ResSync
                {
                    TransactionId = req.TransactionId, DeviceId = req.DeviceId, Username = req.UserName,
                    Type = req.Type, Status = "error", Error = ex.Message, OccurredAt = DateTime.Now
                });
                await db.SaveChangesAsync();
                return Results.Json(new { ok = false, message = ex.Message });
            }
        });

        // Açık adisyonun yazdırma metni
        app.MapPost("/api/waiter/table/{id:int}/print-adisyon", async (int id) =>
        {
            var lic = LicenseDenyReason();
            if (lic != null) return Results.Json(new { ok = false, message = lic }, statusCode: 403);
            using var db = EldaRen.Persistence.EkoDatabase.Open();
            var order = await db.ResOrders.AsNoTracking()
                .Include(o => o.Items).Include(o => o.Payments)
                .FirstOrDefaultAsync(o => o.TableId == id && o.Status == "OPEN");
            // Unlike the order endpoint, having no open order is reported as ok=false.
            if (order == null) return Results.Json(new { ok = false, message = "Açık adisyon yok." });
            var table = await db.ResTables.FindAsync(id);
            // Shop name and phone come from Settings rows keyed by these strings. Either row may
            // be missing.
            var shop = await db.Settings.FindAsync("shop.name");
            var phone = await db.Settings.FindAsync("shop.phone");
            var lines = new System.Text.StringBuilder();
            lines.AppendLine((table?.Name ?? "Masa"));
            lines.AppendLine(order.OrderNo);
            foreach (var it in order.Items.OrderBy(x => x.Id))
            {
                // Quantity prints with at most two decimals, so 2 becomes "2" and 1.5 becomes
                // "1.5". Line totals use N2 in the server's current culture.
                lines.AppendLine($"{it.ProductName} x{it.Quantity:0.##} = {it.LineTotal:N2}");
                if (!string.IsNullOrWhiteSpace(it.Note)) lines.AppendLine($"  Not: {it.Note}");
            }
            lines.AppendLine($"TOPLAM: {order.GrandTotal:N2}");
            // KALAN is clamped at zero. Total 100 with 120 paid prints 0.00.
            lines.AppendLine($"KALAN: {Math.Max(0, order.GrandTotal - order.PaidTotal):N2}");
            // The shop name and phone lines are added only when their setting value is non-empty.
            if (!string.IsNullOrEmpty(shop?.Value)) lines.AppendLine(shop.Value);
            if (!string.IsNullOrEmpty(phone?.Value)) lines.AppendLine(phone.Value);
            return Results.Json(new { ok = true, body = lines.ToString() });
        });

        app.Run();
    }

    // --- Sync işlemleri: service API'sini kullanır (OpenOrder/AddItem/Transfer/RemoveItem).
    // Garson tarayıcısı sadece JSON ile gönderir; iş kuralları service katmanında garantilidir.
    static async Task<string> ApplyKitchenSendAsync(EldaRen.Application.RestaurantService svc,
        EldaRen.Persistence.EkoDbContext db, WaiterSyncRequest req)
    {
        // A null Payload is parsed as "{}", so every property lookup below falls back to its
        // default.
        using var doc = System.Text.Json.JsonDocument.Parse(req.Payload ?? "{}");
        var root = doc.RootElement;
        // A missing tableId becomes 0. A tableId that is not a number makes GetInt32 throw.
        int tableId = root.TryGetProperty("tableId", out var tid) ? tid.GetInt32() : 0;
        // Masada açık adisyon varsa önce sahiplik kontrolü yapılır.
        var existing = await db.ResOrders.AsNoTracking().FirstOrDefaultAsync(
            o => o.TableId == tableId && o.Status == "OPEN");
        // Ownership is checked only when the table already has an open order. Opening an order on
        // a free table skips the check.
        if (existing != null) await GarsonOwnership.DenyUnlessOwnerAsync(db, existing.WaiterName, req.UserName);
        // A request without a user name opens the order under "garson".
        var order = await svc.OpenOrderAsync(tableId, req.UserName ?? "garson");
        int added = 0;
        if (root.TryGetProperty("lines", out var lines) && lines.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var l in lines.EnumerateArray())
            {
                // productId is used only when it is a JSON number. Any other kind is treated as
                // absent.
                int? productId = l.TryGetProperty("productId", out var pid) && pid.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? pid.GetInt32() : (int?)null;
                string? name = l.TryGetProperty("name", out var n) ? n.GetString() : null;
                // Quantity defaults to 1 and price to 0 when the line omits them.
                decimal qty = l.TryGetProperty("qty", out var q) ? q.GetDecimal() : 1m;
                decimal price = l.TryGetProperty("price", out var pr) ? pr.GetDecimal() : 0m;
                // A known product replaces the sent name with its full Name. Its SalePrice is used
                // only when the sent price is 0 or less. For example, sent 0 with SalePrice 45
                // gives 45, while sent 50 keeps 50.
                if (productId is int prodId)
                {
                    var prod = await db.Products.FindAsync(prodId);
                    if (prod != null)
                    {
                        name = prod.Name;
                        if (price <= 0) price = prod.SalePrice;
                    }
                }
                // A line with no name, a quantity of 0 or less, or a negative price is skipped
                // silently and not counted in added.
                if (string.IsNullOrWhiteSpace(name) || qty <= 0 || price < 0) continue;
                string? note = l.TryGetProperty("note", out var nt) ? nt.GetString() : null;
                await svc.AddItemAsync(order.Id, productId, name!, qty, price, note);
                added++;
            }
        }
        // The detail reports the order number and how many lines were actually added.
        return $"{order.OrderNo}: {added} satır eklendi.";
    }

    static async Task<string> ApplyTransferAsync(EldaRen.Application.RestaurantService svc,
        EldaRen.Persistence.EkoDbContext db, WaiterSyncRequest req)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(req.Payload ?? "{}");
        var root = doc.RootElement;
        // Missing orderId or toTableId default to 0.
        int orderId = root.TryGetProperty("orderId", out var oid) ? oid.GetInt32() : 0;
        int toTableId = root.TryGetProperty("toTableId", out var ttid) ? ttid.GetInt32() : 0;
        // An order that cannot be found raises a validation error, which sync records as an error
        // row.
        var order = await svc.GetOrderAsync(orderId) ?? throw new EldaRen.Core.EkoValidationException("Adisyon bulunamadı.");
        // Only the order's owner may move it, as judged by GarsonOwnership. This check runs before
        // the transfer.
        await GarsonOwnership.DenyUnlessOwnerAsync(db, order.WaiterName, req.UserName);
        await svc.TransferAsync(orderId, toTableId, req.UserName ?? "garson");
        // The message names the target by table id, not by table name.
        return $"Adisyon {toTableId} nolu masaya taşındı.";
    }

    static async Task<string> ApplyItemRemoveAsync(EldaRen.Application.RestaurantService svc,
        EldaRen.Persistence.EkoDbContext db, WaiterSyncRequest req)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(req.Payload ?? "{}");
        var root = doc.RootElement;
        int orderId = root.TryGetProperty("orderId", out var oid) ? oid.GetInt32() : 0;
        int itemId = root.TryGetProperty("itemId", out var iid) ? iid.GetInt32() : 0;
        var order = await svc.GetOrderAsync(orderId) ?? throw new EldaRen.Core.EkoValidationException("Adisyon bulunamadı.");
        await GarsonOwnership.DenyUnlessOwnerAsync(db, order.WaiterName, req.UserName);
        // The item is searched only among this order's items, so an itemId from another order
        // gives "Satır bulunamadı."
        var item = order.Items.FirstOrDefault(x => x.Id == itemId) ?? throw new EldaRen.Core.EkoValidationException("Satır bulunamadı.");
        // A line already sent to the kitchen cannot be removed by a waiter.
        if (item.SentToKitchen)
            throw new EldaRen.Core.EkoValidationException("Mutfağa gönderilmiş satır çıkarılamaz. Kasiyere söyleyin.");
        await svc.RemoveItemAsync(itemId);
        return item.ProductName + " çıkarıldı.";
    }

    /// <summary>
    /// Request bodies bound from JSON for the login and sync endpoints.
    /// </summary>
    public sealed record WaiterLoginRequest(string UserName, string? Password, string? DeviceId);
    public sealed record WaiterSyncRequest(string TransactionId, string DeviceId, string? UserName, string Type, string? Payload);

    /// <summary>
    /// Garson lisans kapısı. Erişim reddedilecekse gerekçeyi döner; lisans denetlenemezse de reddeder.
    /// </summary>
    internal static string? LicenseDenyReason()
    {
        // Any exception while loading the license cache or evaluating it denies access with a
        // fixed message, so the gate fails closed.
        try
        {
            return GarsonLicenseGate.DenyReason(
                EldaRen.Infrastructure.LicensePolicy.LoadCache(), DateTime.UtcNow);
        }
        catch
        {
            return "Lisans denetlenemedi.";
        }
    }
}
