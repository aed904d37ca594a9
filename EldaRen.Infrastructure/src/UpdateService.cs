/*
 * Checks a JSON version manifest for a newer release, downloads the installer into a temp folder
 * and checks its SHA-256 hash. CheckAsync turns every failure into null, so null means either no
 * newer version or a logged error. DownloadAsync streams the file to disk and reports progress.
 * VerifySha256 takes the downloaded path and an expected hash and reports whether they match.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldaRen.Infrastructure;

public sealed record UpdateManifest(
    string Version,
    string DownloadUrl,
    string? Sha256,
    long FileSize,
    bool Mandatory,
    string? ReleaseNotes);

/// <summary>Sürüm denetimi + güncelleme indirme ve SHA256 doğrulama.</summary>
public sealed class UpdateService
{
    public const string VersionUrlKey = "update.version_url";
    public const string SkipVersionKey = "update.skip_version";
    public static string DefaultVersionUrl => "http://203.0.113.10/updates/eko/version.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>candidate &gt; current ise true (örn. "1.2.3" vs "1.2.4", "v" öneki tolere edilir).</summary>
    public static bool IsNewer(string? current, string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        // An unparsable current version means no update is offered. Missing parts count as lower,
        // so 1.2 is older than 1.2.0. Current 1.0.127 against candidate v1.0.128 compares 1.0.127
        // < 1.0.128, so the result is true.
        if (!Version.TryParse((current ?? string.Empty).Trim(), out var c)) return false;
        if (!Version.TryParse(candidate.Trim().TrimStart('v', 'V'), out var n)) return false;
        return n > c;
    }

    public static string CurrentVersion() => "1.0.127".TrimStart('v', 'V');

    /// <summary>Sürüm denetimi; yeni sürüm varsa manifesti döndürür, yoksa null.</summary>
    public async Task<UpdateManifest?> CheckAsync(string? versionUrl, CancellationToken ct = default)
    {
        try
        {
            var url = string.IsNullOrWhiteSpace(versionUrl) ? DefaultVersionUrl : versionUrl.Trim();
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.UpdateManifest);
            // A manifest with no version or no download address counts as no update.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                return null;
            return IsNewer(CurrentVersion(), manifest.Version) ? manifest : null;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Update", "check-error", ex.Message);
            return null;
        }
    }

    public async Task<string> DownloadAsync(UpdateManifest manifest, Action<long, long?>? progress = null, CancellationToken ct = default)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "QuaveVelEkoUpdate");
        Directory.CreateDirectory(tempDir);
        var target = Path.Combine(tempDir, "QuavevelEkoSetup-" + manifest.Version + ".exe");
        // The temp folder is reused, so an earlier file for the same version is removed before
        // writing.
        if (File.Exists(target)) File.Delete(target);

        // ResponseHeadersRead lets the body be read in 80 KB chunks rather than held whole in
        // memory; a failing status throws instead of returning.
        using var response = await Http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // This is null when the server sends no length, and progress then gets null as its total.
        var total = response.Content.Headers.ContentLength;
        await using var net = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var file = File.Create(target);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await net.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            // Errors thrown by the progress callback are swallowed so the download goes on.
            try { progress?.Invoke(done, total); } catch { /* UI ilerleme geri bildirimi kritik degil */ }
        }
        return target;
    }

    public static bool VerifySha256(string path, string? expected)
    {
        try
        {
            // A missing expected hash counts as a mismatch, and an I/O error also returns false.
            if (string.IsNullOrWhiteSpace(expected)) return false;
            using var stream = File.OpenRead(path);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            // Characters other than letters and digits, such as spaces or colons, are removed from
            // the expected value and case is ignored, so "ab:cd…" matches the uppercase hex that
            // ToHexString gives.
            return string.Equals(new string(expected.Where(char.IsLetterOrDigit).ToArray()),
                actual, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
