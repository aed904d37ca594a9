/*
 * Base xUnit fixture for child programs. InitializeAsync picks a port, finds the solution root,
 * runs the project with "dotnet run" and polls readyPath until it answers. Http's base address is
 * set before launch, so tests use relative paths. Derived fixtures supply the project, the ready
 * path and extra arguments.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace EldaRen.TestSupport;

/// <summary>
/// Bir programı README'deki komutla (derlenmiş olduğu için --no-build ile) 127.0.0.1'de boş bir portta,
/// ELDAREN_DATA_DIR kendi boş klasörünü gösterecek şekilde başlatır; readyPath cevap verince hazırdır.
/// DisposeAsync onu durdurur ve klasörü siler.
/// </summary>
public abstract class ChildProgram(string project, string readyPath, params string[] args) : IAsyncLifetime
{
    private Process? _process;
    private readonly System.Text.StringBuilder _errors = new();

    public string DataDir { get; } = Directory.CreateTempSubdirectory("eldaren-child-").FullName;
    public string BaseUrl { get; private set; } = string.Empty;
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        // A listener on port 0 gets a free port from the OS. It is stopped so the child can bind
        // that same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Http.BaseAddress = new Uri(BaseUrl);

        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "EldaRen.sln"))) repo = repo.Parent!;
        // Uses the test assembly's build configuration, so --no-build runs the output already
        // built in that configuration.
        var configuration = GetType().Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;

        // DOTNET_HOST_PATH, when set, names the dotnet host to use; otherwise "dotnet" is taken
        // from the path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = repo.FullName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["ELDAREN_DATA_DIR"] = DataDir;
        // Arguments after "--" go to the program itself, and any extra arguments follow --urls.
        foreach (var arg in new[] { "run", "--project", project, "--no-build", "-c", configuration, "--", "--urls", BaseUrl }.Concat(args))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Standard output is read and discarded so the pipe cannot fill. Standard error is kept
        // for the failure message and locked because its events arrive on another thread.
        _process.OutputDataReceived += static (_, _) => { };
        _process.ErrorDataReceived += (_, e) => { lock (_errors) _errors.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Polls every 200 ms for up to 60 seconds, or until the process exits, and returns on the
        // first success. EnsureSuccessStatusCode throws HttpRequestException on a non-success
        // code, so those replies keep it polling too.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !_process.HasExited; await Task.Delay(200))
        {
            try { (await Http.GetAsync(readyPath)).EnsureSuccessStatusCode(); return; }
            catch (HttpRequestException) { }
        }
        // Stops the process and removes its folder before throwing with the collected error
        // output.
        await DisposeAsync();
        throw new InvalidOperationException($"{project} başlamadı ({BaseUrl}): {_errors}");
    }

    public async Task DisposeAsync()
    {
        // A second call returns at once, because _process is cleared below.
        if (_process is null) return;
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
        _process = null;
        // An IOException while deleting is ignored and leaves the folder behind.
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
