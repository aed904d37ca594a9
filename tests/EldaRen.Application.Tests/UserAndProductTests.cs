/*
 * Checks user creation, login, permissions and password reset, then product saving, search, codes,
 * price history, scale PLUs and the rules that reject bad product data. User tests work through
 * UserService on Db. Product tests use ProductService, plus the base class's helpers for products
 * and sales.
 */
using EldaRen.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EldaRen.Application.Tests;

public class UserAndProductTests : DbTest
{
    [Fact]
    public async Task FirstUserLogsInAndPermissionsLimitOtherRoles()
    {
        var users = new UserService(Db);
        Assert.False(await users.HasAnyUserAsync());
        var admin = await users.CreateAsync(" Admin ", "Yönetici", "1234", "YÖNETİCİ");
        // The username is trimmed and lower-cased. The role "YÖNETİCİ" is stored as "ADMIN".
        Assert.Equal(("admin", "ADMIN"), (admin.Username, admin.Role));
        Assert.True(await users.HasAnyUserAsync());
        // Login ignores the case of the username.
        Assert.Equal(admin.Id, (await users.LoginAsync("ADMIN", "1234")).Id);
        await Assert.ThrowsAsync<EkoValidationException>(() => users.LoginAsync("admin", "12345"));

        var cashier = await users.CreateAsync("kasa", "Kasiyer", "abcd", "kasiyer", phone: "0555 111 22 33", identityNumber: "12345678901");
        // Permission names are trimmed and compared without regard to case.
        await users.UpdateUserAsync(cashier.Id, "Kasiyer", "CASHIER", true, new[] { "satis", " stok " }, admin.Id);
        Assert.True(UserService.HasPermission(cashier, "SATIS"));
        Assert.False(UserService.HasPermission(cashier, "raporlar"));
        // An admin passes a permission check it was never granted.
        Assert.True(UserService.HasPermission(admin, "raporlar"));

        // The identity number and phone are given with different spacing, and without the leading
        // 0, from what was stored, and the reset still succeeds.
        await users.ResetPasswordWithIdentityAsync("kasa", "123 456 789 01", "5551112233", "yeni1");
        Assert.Equal(cashier.Id, (await users.LoginAsync("kasa", "yeni1")).Id);
    }

    [Fact]
    public async Task UserRulesRejectBadInputAndProtectTheLastAdmin()
    {
        var users = new UserService(Db);
        var admin = await users.CreateAsync("admin", "Yönetici", "1234", "ADMIN");
        // The calls are refused in turn for: a two-letter username, a username taken in other
        // case, a three-character password, and a bad identity number.
        await Assert.ThrowsAsync<EkoValidationException>(() => users.CreateAsync("ab", "Ad", "1234", "ADMIN"));
        await Assert.ThrowsAsync<EkoValidationException>(() => users.CreateAsync("ADMIN", "Ad", "1234", "ADMIN"));
        await Assert.ThrowsAsync<EkoValidationException>(() => users.CreateAsync("kasa", "Ad", "123", "CASHIER"));
        await Assert.ThrowsAsync<EkoValidationException>(() => users.CreateAsync("kasa", "Ad", "1234", "CASHIER", identityNumber: "123"));
        var other = await users.CreateAsync("ikinci", "İkinci", "1234", "CASHIER");
        // Turning the only admin into a cashier is refused.
        await Assert.ThrowsAsync<EkoValidationException>(() => users.UpdateUserAsync(admin.Id, "Yönetici", "CASHIER", true, [], other.Id));
        // An admin cannot deactivate their own account.
        await Assert.ThrowsAsync<EkoValidationException>(() => users.SetActiveAsync(admin.Id, false, admin.Id));
        // Changing a password needs the current one.
        await Assert.ThrowsAsync<EkoValidationException>(() => users.ChangePasswordAsync(admin.Id, "yanlış", "9999"));
    }

    [Fact]
    public async Task ProductSaveSearchBarcodesCodesPriceHistoryGroupsAndPlu()
    {
        var products = new ProductService(Db);
        var cat = await products.SaveCategoryAsync(0, "gida", "Gıda");
        var m = new ProductEditModel
        {
            Code = " ulker.0007 ", Name = "Bisküvi", CategoryId = cat.Id, SalePrice = 10.005m, BuyPrice = 6m,
            StockQuantity = 4m, PrimaryBarcode = "8690000000017", SecondaryBarcode = "2712345", MainGroup = "Atıştırmalık",
            IsScaleProduct = true,
        };
        var p = await products.SaveAsync(m, "test");
        // The code is trimmed and upper-cased. 10.005 rounds up to 10.01. Average cost starts at
        // the buy price, and the version starts at 1.
        Assert.Equal(("ULKER.0007", 10.01m, 6m, 1), (p.Code, p.SalePrice, p.AverageCost, p.Version));
        var move = Db.StockMovements.Single();
        // Stock given on creation is booked as an opening movement into stock.
        Assert.Equal(("OPENING_STOCK", 1, 4m), (move.Type, move.Direction, move.Quantity));

        var row = Assert.Single((await products.SearchAsync("8690000000017", null, true, 1, 20)).Items);
        Assert.Equal(("8690000000017", "Gıda"), (row.PrimaryBarcode, row.CategoryName));
        // The main-group filter matches the start of the stored group.
        Assert.Single((await products.SearchAsync(null, null, null, 1, 20, stockZeroOrBelowOnly: false, new ProductFilter(MainGroup: "Atış"))).Items);
        // A barcode lookup trims the input and also finds the secondary barcode.
        Assert.Equal(p.Id, (await products.FindByBarcodeAsync(" 2712345 "))!.Id);
        // The next code keeps the prefix and the digit width: 0007 becomes 0008.
        Assert.Equal("ULKER.0008", await products.NextCodeAsync("ulker."));
        Assert.Equal(["Atıştırmalık"], (await products.DistinctGroupsAsync()).MainGroups);

        // Saving needs the current version, and this save lowers the stock from 4 to 3.
        m.Id = p.Id; m.SalePrice = 12m; m.StockQuantity = 3m; m.Version = p.Version;
        await products.SaveAsync(m, "test");
        var history = await products.ListPriceHistoryAsync(p.Id);
        // The history lists the newest price first, tagged by where it came from.
        Assert.Equal([("CARD", 12m), ("OPENING", 10.01m)], history.Select(h => (h.Source, h.SalePrice)));
        // A stock decrease from the product card is booked as an outgoing COUNT movement.
        Assert.Equal(["COUNT"], Db.StockMovements.Where(s => s.Direction == -1).Select(s => s.Type));

        await products.SavePluAsync(p.Id, 15);
        var plu = Assert.Single(await products.ListScaleProductsAsync());
        // A scale row carries its PLU and the primary barcode.
        Assert.Equal((15, "8690000000017"), (plu.Plu, plu.Barcode));
        await products.MarkScaleSentAsync([p.Id]);
        Assert.NotNull(Db.ScaleProducts.AsNoTracking().Single().LastSentAt);
    }

    [Fact]
    public async Task ScaleRowsCarryTheScaleName()
    {
        var products = new ProductService(Db);
        var p = await products.SaveAsync(new ProductEditModel { Code = "DK", Name = "Dana Kıyma Yağsız Özel Kasap Ürünü", ShortName = "DANA KIYMA", IsScaleProduct = true });
        await products.SavePluAsync(p.Id, 1);
        // The scale name comes from the short name, not the full name.
        Assert.Equal("DANA KIYMA", Assert.Single(await products.ListScaleProductsAsync()).ScaleName);
    }

    [Fact]
    public async Task ProductRulesRejectDuplicatesStaleCardsAndDeletesInUse()
    {
        var products = new ProductService(Db);
        var a = await NewProductAsync("A", 5m, barcode: "111");
        var b = await NewProductAsync("B", 5m);
        // The calls are refused in turn for: a code that differs only in case, a used barcode, a
        // negative price, and primary and secondary barcodes that are equal after trimming.
        await Assert.ThrowsAsync<EkoValidationException>(() => NewProductAsync("a", 5m));
        await Assert.ThrowsAsync<EkoValidationException>(() => NewProductAsync("C", 5m, barcode: "111"));
        await Assert.ThrowsAsync<EkoValidationException>(() => NewProductAsync("C", -1m));
        await Assert.ThrowsAsync<EkoValidationException>(() => products.SaveAsync(new ProductEditModel { Code = "C", Name = "C", PrimaryBarcode = "9", SecondaryBarcode = " 9" }));
        // An out-of-date version is refused.
        await Assert.ThrowsAsync<EkoValidationException>(() => products.SaveAsync(new ProductEditModel { Id = b.Id, Code = "B", Name = "B", Version = b.Version - 1 }));
        await products.SavePluAsync(a.Id, 7);
        // A PLU already given to another product is refused.
        await Assert.ThrowsAsync<EkoValidationException>(() => products.SavePluAsync(b.Id, 7));

        var cat = await products.SaveCategoryAsync(0, "K", "Kat");
        await products.SaveAsync(new ProductEditModel { Id = b.Id, Code = "B", Name = "B", CategoryId = cat.Id, Version = b.Version });
        // A category that a product uses cannot be deleted.
        await Assert.ThrowsAsync<EkoValidationException>(() => products.DeleteCategoryAsync(cat.Id));
        await Sales.CheckoutAsync([new SaleLineInput(a.Id, 1m)], [new PaymentInput("CASH", 5m)], null, "kasa");
        // A product that appears in a sale cannot be deleted. B was never sold, so it can be.
        await Assert.ThrowsAsync<EkoValidationException>(() => products.DeleteAsync(a.Id));

        await products.DeleteAsync(b.Id);
        Assert.Equal(["A"], Db.Products.Select(p => p.Code));
    }
}
