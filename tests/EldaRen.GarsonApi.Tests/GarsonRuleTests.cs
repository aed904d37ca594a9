/*
 * Tests two waiter rules without HTTP. GarsonLicenseGate turns an in-memory licence cache entry
 * into a deny reason and a status pair. GarsonOwnership lets only the bill's opener or an active
 * admin change a bill, checked against a real database opened through EkoDatabase.
 */
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Persistence;
using Microsoft.Data.Sqlite;
using EldaRen.TestSupport;
using Xunit;

namespace EldaRen.GarsonApi.Tests;

public sealed class GarsonLicenseGateTests
{
    /// <summary>
    /// A fixed UTC instant makes the expiry and staleness checks deterministic.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(null, null)]
    [InlineData("other", "Kayıtlı lisans bu ürüne ait değil.")]
    [InlineData("module-off", "Android Garson lisansı pasif. Kasadan lisans alın.")]
    [InlineData("expired", "Android Garson lisans süresi dolmuş. Lisansı yenileyin.")]
    [InlineData("stale", "Lisans doğrulaması eski. Kasayı internete bağlayıp doğrulayın.")]
    [InlineData("no-cache", "Kasa lisansı doğrulanamadı. Kasada lisans doğrulaması yapın.")]
    public void GateRefusesEachFaultWithItsReasonAndStatusFollows(string? fault, string? reason)
    {
        // Bellekteki bir kayıt; hiçbir yere lisans önbelleği yazılmaz.
        var entry = fault == "no-cache" ? null : new LicenseCacheEntry
        {
            ProgramCode = fault == "other" ? "baska" : "ELDAREN",
            GarsonActive = fault != "module-off",
            GarsonExpiresAt = fault == "expired" ? Now.AddMinutes(-1) : null,
            LastVerifiedAtUtc = Now.AddDays(fault == "stale" ? -7.01 : -6.9),
        };
        // Stale verification is set 7.01 days back and fresh verification 6.9 days back, so the
        // cut-off lies between them, at about seven days.
        Assert.Equal(reason, GarsonLicenseGate.DenyReason(entry, Now));
        // Status is ("active", a fixed text) when there is no reason, and otherwise ("passive",
        // the reason).
        Assert.Equal(reason == null ? ("active", "Android Garson lisansı aktif.") : ("passive", reason),
            GarsonLicenseGate.Status(entry, Now));
    }
}

public sealed class GarsonOwnershipTests : IDisposable
{
    /// <summary>
    /// Each test gets its own context. Dispose clears the SQLite pools, which releases the files
    /// before the ELDAREN_DATA_DIR folder is deleted.
    /// </summary>
    private readonly EkoDbContext _db = EkoDatabase.Open();

    public void Dispose()
    {
        _db.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Environment.GetEnvironmentVariable("ELDAREN_DATA_DIR")!, recursive: true);
    }

    [Fact]
    public async Task OnlyTheOpenerOrAnActiveAdminMayTouchABill()
    {
        var users = new UserService(_db);
        var boss = await users.CreateAsync("mudur", "Müdür", "1234", "ADMIN");
        var formerBoss = await users.CreateAsync("eskimudur", "Eski Müdür", "1234", "ADMIN");
        // The false flag in this update makes this admin one whose actions are refused further
        // down.
        await users.UpdateUserAsync(formerBoss.Id, "Eski Müdür", "ADMIN", false, [], boss.Id);
        await users.CreateAsync("ayse", "Ayşe", "1234", "GARSON");

        // A bill with no opener passes. Names match after trimming and ignoring case, and an admin
        // who is not the opener passes.
        await GarsonOwnership.DenyUnlessOwnerAsync(_db, null, "ayse");
        await GarsonOwnership.DenyUnlessOwnerAsync(_db, " ayse ", "AYSE");
        await GarsonOwnership.DenyUnlessOwnerAsync(_db, "ali", "Mudur");
        // The other waiter, the changed admin and a null actor each get the same refusal, which
        // names the opener.
        foreach (var actor in new[] { "ayse", "eskimudur", null })
        {
            var ex = await Assert.ThrowsAsync<EkoValidationException>(() => GarsonOwnership.DenyUnlessOwnerAsync(_db, "ali", actor));
            Assert.Equal("Bu adisyon ali tarafından açılmış. Müdahale edemezsiniz.", ex.Message);
        }
    }
}
