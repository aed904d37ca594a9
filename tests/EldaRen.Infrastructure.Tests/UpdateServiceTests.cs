/*
 * Publishes update manifests through the licence server's root folder and checks UpdateService. A
 * higher version is found, its setup file downloads byte for byte and its SHA-256 is verified. An
 * equal or lower version gives no update.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EldaRen.Infrastructure;
using Xunit;

namespace EldaRen.Infrastructure.Tests;

public class UpdateServiceTests(LicenseServerStandIn server) : IClassFixture<LicenseServerStandIn>
{
    /// <summary>
    /// Adds to the Build part of the running version; for example, 1.0.127 plus 1 gives 1.0.128.
    /// </summary>
    private static string CurrentPlus(int builds)
    {
        var v = Version.Parse(UpdateService.CurrentVersion());
        return new Version(v.Major, v.Minor, v.Build + builds).ToString();
    }

    /// <summary>Kurulum dosyasını ve onu adlandıran version.json'u sunucunun klasörüne yazar; update.version_url değerini döndürür.</summary>
    private string Publish(string version, byte[] setup)
    {
        // Both files are overwritten in the fixture's shared folder on every Publish call.
        File.WriteAllBytes(Path.Combine(server.Root, "setup.exe"), setup);
        File.WriteAllText(Path.Combine(server.Root, "version.json"), JsonSerializer.Serialize(new
        {
            version,
            downloadUrl = server.BaseUrl + "/setup.exe",
            sha256 = Convert.ToHexStringLower(SHA256.HashData(setup)),
            fileSize = setup.Length,
            mandatory = false,
        }));
        return server.BaseUrl + "/version.json";
    }

    [Fact]
    public async Task NewerVersionIsFoundDownloadedAndItsHashChecked()
    {
        var setup = RandomNumberGenerator.GetBytes(300_000);
        var service = new UpdateService();

        // The "v" prefix on the manifest version is accepted.
        var manifest = await service.CheckAsync(Publish("v" + CurrentPlus(1), setup));

        Assert.NotNull(manifest);
        var path = await service.DownloadAsync(manifest);
        Assert.Equal(setup, File.ReadAllBytes(path));
        Assert.True(UpdateService.VerifySha256(path, manifest.Sha256));
        // A digest of different content (the first byte dropped) must not verify.
        Assert.False(UpdateService.VerifySha256(path, Convert.ToHexString(SHA256.HashData(setup[1..]))));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(0)]
    public async Task OlderOrEqualVersionIsNoUpdate(int builds) =>
        Assert.Null(await new UpdateService().CheckAsync(Publish(CurrentPlus(builds), [1, 2, 3])));
}
