using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace EldaRen.Infrastructure.Tests;

/// <summary>
/// stubs/LicenseServer'ı README'deki komutla (derlenmiş olduğu için --no-build ile) 127.0.0.1'de boş bir portta,
/// kendi boş --root klasörüyle başlatır; DisposeAsync onu durdurur.
/// </summary>
public sealed class LicenseServerStandIn : IAsyncLifetime
{
    private Process? _process;
    private readonly System.Text.StringBuilder _errors = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("eldaren-standin-").FullName;
    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "EldaRen.sln"))) repo = repo.Parent!;
        var configuration = typeof(LicenseServerStandIn).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;

        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = repo.FullName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "run", "--project", "stubs/LicenseServer", "--no-build", "-c", configuration,
                                    "--", "--urls", BaseUrl, "--root", Root })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += static (_, _) => { };
        _process.ErrorDataReceived += (_, e) => { lock (_errors) _errors.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !_process.HasExited; await Task.Delay(200))
        {
            try { (await http.GetAsync(BaseUrl + "/license-payment.html")).EnsureSuccessStatusCode(); return; }
            catch (HttpRequestException) { }
        }
        await DisposeAsync();
        throw new InvalidOperationException($"Lisans sunucusu yerine geçen program başlamadı ({BaseUrl}): {_errors}");
    }

    public async Task DisposeAsync()
    {
        if (_process is null) return;
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
        _process = null;
    }
}
