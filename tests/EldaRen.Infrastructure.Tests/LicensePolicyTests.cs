/*
 * Checks how LicensePolicy decides whether the program may run. A server answer decides directly,
 * while a network error falls back to the cached entry, which must belong to this product, be
 * unexpired and be recently verified. It also checks that LicenseClient maps a module as active
 * only when both a module record and a valid licence exist.
 */
using EldaRen.Core;
using EldaRen.Infrastructure;
using Xunit;

namespace EldaRen.Infrastructure.Tests;

public class LicensePolicyTests
{
    /// <summary>
    /// Builds an active cache entry for "eldaren", verified one day ago by default, with the OKC
    /// and waiter modules on. Each parameter changes one property per case.
    /// </summary>
    private static LicenseCacheEntry Cache(string program = "eldaren", DateTime? expires = null, double verifiedDaysAgo = 1) => new()
    {
        ProgramCode = program,
        Status = "active",
        ExpiresAt = expires,
        LastVerifiedAtUtc = DateTime.UtcNow.AddDays(-verifiedDaysAgo),
        OkcActive = true,
        GarsonActive = true,
    };

    [Fact]
    public void ServerYesIsAllowedAndServerNoIsRefusedWithItsMessage()
    {
        // LicenseClient sets Valid / Inactive from the server's "valid" flag.
        Assert.True(LicensePolicy.Evaluate(new LicenseInfo { Kind = LicenseCheckKind.Valid }, null).Allowed);

        // An Inactive answer is refused with the server's message, even though a good cache entry
        // is passed in.
        var no = LicensePolicy.Evaluate(new LicenseInfo { Kind = LicenseCheckKind.Inactive, Message = "Lisans bulunamadı." }, Cache());
        Assert.False(no.Allowed);
        Assert.Equal("Lisans bulunamadı.", no.Reason);
    }

    [Theory]
    [InlineData("none")]
    [InlineData("other-product")]
    [InlineData("expired")]
    [InlineData("stale")]
    public void NetworkErrorFallsBackToCacheRules(string cacheCase)
    {
        // Each case breaks a single cache rule. Eight days since the last verification counts as
        // stale.
        var cached = cacheCase switch
        {
            "none" => null,
            "other-product" => Cache(program: "baska"),
            "expired" => Cache(expires: DateTime.UtcNow.AddDays(-1)),
            _ => Cache(verifiedDaysAgo: 8),
        };

        var decision = LicensePolicy.Evaluate(new LicenseInfo { Kind = LicenseCheckKind.NetworkError }, cached);

        Assert.False(decision.Allowed);
        Assert.False(string.IsNullOrWhiteSpace(decision.Reason));
    }

    [Fact]
    public void NetworkErrorWithFreshCacheIsAllowedOfflineWithCachedModules()
    {
        // A fresh cache entry expiring in 30 days is allowed. The effective licence becomes
        // Verified and takes its module flags from the cache; the restaurant module is not set
        // there and comes out inactive.
        var decision = LicensePolicy.Evaluate(
            new LicenseInfo { Kind = LicenseCheckKind.NetworkError }, Cache(expires: DateTime.UtcNow.AddDays(30)));

        Assert.True(decision.Allowed);
        Assert.Equal(LicenseCheckKind.Verified, decision.EffectiveLicense.Kind);
        Assert.True(decision.EffectiveLicense.OkcModule.IsActive);
        Assert.False(decision.EffectiveLicense.EkoresModule.IsActive);
        Assert.Contains("Çevrimdışı", decision.Reason);
    }

    [Fact]
    public void ModuleGrantNeedsBothTheModuleRecordAndAValidLicence()
    {
        // Only an "ekores" record exists, so it can grant only that module.
        var modules = new Dictionary<string, LicenseModuleGrantResponse> { ["ekores"] = new() { Active = true } };

        Assert.True(LicenseClient.MapEkoresModule(new LicenseServerResponse { Valid = true, Modules = modules }).IsActive);
        Assert.False(LicenseClient.MapEkoresModule(new LicenseServerResponse { Valid = false, Modules = modules }).IsActive);
        // No matching record: the restaurant module stays passive even on a valid licence.
        Assert.False(LicenseClient.MapEkogarsonModule(new LicenseServerResponse { Valid = true, Modules = modules }).IsActive);
    }
}
