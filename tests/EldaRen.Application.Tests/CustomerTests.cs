/*
 * Exercises CustomerService and CustomerLimitService on the fresh database that DbTest provides.
 * The first test follows one customer through normalization on save, manual debit and collection
 * moves, statement and search, a limit voucher, and deletion. The second test checks how the limit
 * balance is floored, then checks a set of rejected inputs. Assertions read the tracked entity c
 * directly, so they see the values the services set on it.
 */
using EldaRen.Core;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EldaRen.Application.Tests;

public class CustomerTests : DbTest
{
    [Fact]
    public async Task CustomerSaveMovesStatementAndLimitVoucher()
    {
        var customers = new CustomerService(Db);
        var c = await customers.SaveAsync(new CustomerEditModel { Code = "c1", Name = " Ahmet ", CardNo = " k-9 ", CreditLimit = 100m, CustomerType = "ikisi" });
        // Code, card number and type come back trimmed and upper-cased, LimitBalance starts equal
        // to CreditLimit, and Version is 1 after the first save.
        Assert.Equal(("C1", "K-9", "IKISI", 100m, 1), (c.Code, c.CardNo, c.CustomerType, c.LimitBalance, c.Version));
        Assert.Equal(c.Id, (await customers.GetByCardNoAsync("k-9"))!.Id);
        // Giving a new customer a credit limit writes one DUZELTME limit move.
        Assert.Equal(["DUZELTME"], Db.CustomerLimitMoves.Select(m => m.Kind));

        await customers.AddManualMoveAsync(c.Id, isCollection: false, "NAKIT", 200m, DateTime.Now, "borç", "test");
        var collection = await customers.AddManualMoveAsync(c.Id, isCollection: true, "KART", 50m, DateTime.Now, "ödedi", "test");
        // Worked balance: a debit of 200 minus a collection of 50 gives 150; editing the
        // collection to 80 then gives 120.
        Assert.Equal(150m, c.Balance);
        await customers.UpdateManualMoveAsync(collection.Id, "KART", 80m, DateTime.Now, "ödedi");
        Assert.Equal(120m, c.Balance);
        Assert.Equal(["BORC", "ALACAK"], (await customers.ListAllTransactionsAsync(c.Id)).Select(t => t.Direction));
        // The lowercase "ahmet" still finds the customer saved as " Ahmet ", and only the
        // collection row comes back.
        var row = Assert.Single((await customers.SearchManualMovesAsync(null, null, "TAHSILAT", "ahmet", 1, 20)).Items);
        Assert.Equal(("KART", "ödedi", 80m), (row.Method, row.Description, row.Amount));
        // Recomputing from the stored transactions must agree with the running balance kept on the
        // entity.
        Assert.Equal(120m, await customers.RecalculateBalanceAsync(c.Id));
        Assert.Single((await customers.SearchAsync("K-9", true, 1, 20)).Items);

        var limits = new CustomerLimitService(Db);
        var voucher = await limits.CreateAsync([(c.Id, 25m)], "test", "not");
        // Worked: a voucher of 25 raises both CreditLimit and LimitBalance from 100 to 125; as the
        // first voucher it is numbered L000001.
        Assert.Equal(("L000001", 125m, 125m), (voucher.VoucherNo, c.LimitBalance, c.CreditLimit));
        Assert.Equal([("C1", 25m)], (await limits.LinesAsync(voucher.Id)).Select(l => (l.CustomerCode, l.Amount)));
        Assert.Equal(1, Assert.Single((await limits.SearchAsync(null, null, "ahm", 1, 20)).Items).LineCount);

        // Deleting the customer is expected to fail here; removing the 80 collection afterwards
        // takes the balance back to the 200 debit.
        await Assert.ThrowsAsync<EkoValidationException>(() => customers.DeleteAsync(c.Id));
        await customers.DeleteManualMoveAsync(collection.Id);
        Assert.Equal(200m, c.Balance);
    }

    [Fact]
    public async Task CustomerRulesRejectDuplicatesStaleCardsAndFloorLimitBalance()
    {
        var customers = new CustomerService(Db);
        var c = await NewCustomerAsync("C1", creditLimit: 100m);
        await new CustomerLimitService(Db).CreateAsync([(c.Id, 0.5m)], null);
        // Worked: a limit of 100 plus a 0.5 voucher gives 100.5, and an 80 sale paid from the
        // limit leaves 20.5.
        await Sales.CheckoutAsync([new SaleLineInput((await NewProductAsync("P", 80m)).Id, 1m)], [new PaymentInput("LIMIT", 80m)], c.Id, "kasa");
        Assert.Equal(20.5m, c.LimitBalance);

        // Lowering the limit by 60 takes the balance down to zero, not below.
        var saved = await customers.SaveAsync(new CustomerEditModel { Id = c.Id, Code = "C1", Name = "Cari", CreditLimit = 40.5m, Version = c.Version });
        Assert.Equal(0m, saved.LimitBalance);

        // Codes clash regardless of case: "c1" collides with the existing "C1".
        await Assert.ThrowsAsync<EkoValidationException>(() => NewCustomerAsync("c1"));
        // Rejected in turn: an unknown customer type, a negative credit limit, a stale Version and
        // a zero-amount manual move.
        await Assert.ThrowsAsync<EkoValidationException>(() => customers.SaveAsync(new CustomerEditModel { Code = "C2", Name = "X", CustomerType = "BAYI" }));
        await Assert.ThrowsAsync<EkoValidationException>(() => customers.SaveAsync(new CustomerEditModel { Code = "C2", Name = "X", CreditLimit = -1m }));
        await Assert.ThrowsAsync<EkoValidationException>(() => customers.SaveAsync(new CustomerEditModel { Id = c.Id, Code = "C1", Name = "X", Version = c.Version - 1 }));
        await Assert.ThrowsAsync<EkoValidationException>(() => customers.AddManualMoveAsync(c.Id, true, "NAKIT", 0m, DateTime.Now, null, null));
        // A voucher with one unknown customer id fails as a whole, so the voucher count stays at
        // the single earlier voucher.
        await Assert.ThrowsAsync<EkoValidationException>(() => new CustomerLimitService(Db).CreateAsync([(c.Id, 10m), (9999, 5m)], null));
        Assert.Equal(1, Db.CustomerLimitVouchers.Count());
    }
}
