/*
 * Starts the waiter API as a child process with an empty data folder, so no verified licence cache
 * exists. Over HTTP, it checks that health reports a passive licence with the gate's reason. Each
 * waiter endpoint must answer 403 with that same reason and write no licence file. Malformed
 * requests must get client errors without stopping the service.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace EldaRen.GarsonApi.Tests;

/// <summary>Kasada doğrulanmış lisans önbelleği yokken API'nin HTTP üzerinden verdiği cevaplar.</summary>
public sealed class GarsonApiTests(GarsonApiProcess api) : IClassFixture<GarsonApiProcess>
{
    /// <summary>
    /// The expected text comes from the gate itself with a null cache entry, so these tests follow
    /// any change to the wording.
    /// </summary>
    private static readonly string NoCacheReason = GarsonLicenseGate.DenyReason(null, DateTime.UtcNow)!;

    [Fact]
    public async Task HealthAnswersWithPassiveLicenceAndItsReason()
    {
        // Health succeeds even while the licence is passive, and it reports the reason in
        // licenseMsg.
        var health = await api.Http.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("passive", health.GetProperty("license").GetString());
        Assert.Equal(NoCacheReason, health.GetProperty("licenseMsg").GetString());
    }

    [Theory]
    [InlineData("GET", "/api/waiter/users", null)]
    [InlineData("POST", "/api/waiter/login", """{"userName":"garson","password":"1234","deviceId":"t1"}""")]
    [InlineData("GET", "/api/waiter/bootstrap?userName=garson", null)]
    [InlineData("GET", "/api/waiter/table/1/order", null)]
    [InlineData("POST", "/api/waiter/sync", """{"transactionId":"t-1","deviceId":"t1","userName":"garson","type":"kitchen.send","payload":"{\"tableId\":1}"}""")]
    [InlineData("POST", "/api/waiter/table/1/print-adisyon", null)]
    public async Task WaiterEndpointsAreRefusedWithTheGateReason(string method, string path, string? body)
    {
        // Each case covers a different verb and route. A JSON body is attached only when the case
        // gives one.
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await api.Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.Equal(NoCacheReason, json.GetProperty("message").GetString());
        // A refused call must not create license.json in the API's data folder.
        Assert.False(File.Exists(Path.Combine(api.DataDir, "license.json")));
    }

    [Theory]
    [InlineData("POST", "/api/waiter/login", """{"userName": """, HttpStatusCode.BadRequest)]
    [InlineData("GET", "/api/waiter/table/abc/order", null, HttpStatusCode.NotFound)]
    public async Task MalformedRequestsGetAClientError(string method, string path, string? body, HttpStatusCode expected)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await api.Http.SendAsync(request);
        Assert.Equal(expected, response.StatusCode);
        // Truncated JSON should give 400, and a non-numeric table id should give 404. Health must
        // still succeed afterwards, showing the process kept serving.
        Assert.True((await api.Http.GetAsync("/health")).IsSuccessStatusCode);
    }
}
