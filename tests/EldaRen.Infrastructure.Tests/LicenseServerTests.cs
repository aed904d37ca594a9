/*
 * Uses the licence server program to exercise LicenseClient over HTTP. It covers an identity check
 * the server refuses, the same client after the server stops, fallback across a list of endpoint
 * URLs, and building the payment page address from the server URL setting.
 */
using EldaRen.Core;
using EldaRen.Infrastructure;
using Xunit;

namespace EldaRen.Infrastructure.Tests;

public class LicenseServerTests(LicenseServerStandIn server) : IClassFixture<LicenseServerStandIn>
{
    // Masaüstü programı, imza anahtarı ayarlanmamışsa bununla imzalar (LicenseStartup, LicenseWindow).
    private const string Secret = "CHANGE_ME_VERIFY_SECRET";
    private const string Identity = "12345678901";

    [Fact]
    public async Task IdentityCheckIsRefusedAndDeniedThenFallsToCacheRulesOnceServerStops()
    {
        // A separate instance the test can stop, so the shared fixture keeps running for the other
        // tests.
        var own = new LicenseServerStandIn();
        await own.InitializeAsync();
        // Program license.server_url ayarını böyle verir (LicenseStartup, LicenseWindow).
        var client = new LicenseClient(Secret, serverBaseUrl: own.BaseUrl);
        LicenseInfo refused;
        // The finally block stops the server even if the call throws, so the second call below
        // reaches a closed port.
        try { refused = await client.VerifyByIdentityAsync(Identity); }
        finally { await own.DisposeAsync(); }

        // The refusal is KeyInvalid, the server is reachable and all modules are off. With no
        // cache, the policy passes the server's message through as the reason.
        Assert.Equal(LicenseCheckKind.KeyInvalid, refused.Kind);
        Assert.True(refused.ServerReachable);
        Assert.False(refused.OkcModule.IsActive || refused.EkoresModule.IsActive || refused.EkogarsonModule.IsActive);
        var denied = LicensePolicy.Evaluate(refused, null);
        Assert.False(denied.Allowed);
        Assert.False(string.IsNullOrWhiteSpace(denied.Reason));
        Assert.Equal(refused.Message, denied.Reason);

        // Once the server is gone, the result is NetworkError with the server unreachable. With no
        // cache entry, the policy refuses.
        var offline = await client.VerifyByIdentityAsync(Identity);
        Assert.Equal(LicenseCheckKind.NetworkError, offline.Kind);
        Assert.False(offline.ServerReachable);
        var noCache = LicensePolicy.Evaluate(offline, null);
        Assert.False(noCache.Allowed);
        Assert.Contains("kayıtlı lisans bulunamadı", noCache.Reason);
    }

    [Theory]
    [InlineData("/api/yok|/api/v1/license/verify-by-identity", LicenseCheckKind.Inactive)]
    [InlineData("/api/yok", LicenseCheckKind.NetworkError)]
    public async Task MissingEndpointFallsToTheNextAndNoneAnsweringIsNetworkError(string paths, LicenseCheckKind expected)
    {
        // The client tries the URLs in order, and a missing path moves on to the next one. When
        // the real endpoint comes next, this identity is judged Inactive; when no URL answers, the
        // result is NetworkError.
        var client = new LicenseClient(Secret, paths.Split('|').Select(p => server.BaseUrl + p).ToArray());

        Assert.Equal(expected, (await client.VerifyByIdentityAsync(Identity)).Kind);
    }

    [Fact]
    public async Task PaymentAddressIsBuiltFromServerUrlSetting()
    {
        // Spaces and the trailing slash are trimmed from the server URL, and spaces from the
        // identity. Only the text up to machine_id= is compared.
        var url = LicensePurchase.BuildUrl(LicensePurchase.ServerBase(" " + server.BaseUrl + "/ "), " " + Identity + " ", null, "ekores");

        Assert.StartsWith(server.BaseUrl + "/license-payment.html?single=1&source=eldaren&program_code=eldaren"
                          + "&target_program_code=ekores&identity=" + Identity + "&machine_id=", url);
        // The built address must load successfully from the server.
        using var http = new HttpClient();
        (await http.GetAsync(url)).EnsureSuccessStatusCode();
        // Sunucunun verdiği ödeme adresi olduğu gibi kullanılır.
        Assert.Equal("http://127.0.0.1/pay", LicensePurchase.BuildUrl(server.BaseUrl, Identity, " http://127.0.0.1/pay "));
    }
}
