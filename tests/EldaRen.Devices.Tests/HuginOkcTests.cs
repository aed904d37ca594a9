/*
 * Runs the HuginOkc program as a child process on a free loopback port and drives HuginOkcService
 * against it over HTTP. HuginStandIn finds the program's DLL through assembly metadata, starts it
 * with "dotnet", and reads its output until a listening address appears. The xUnit class fixture
 * shares that one process across the tests, and each test builds settings that point at its Url.
 * The tests cover a card-and-cash receipt followed by an end-of-day report, a refused finish that
 * must leave no open document, and a register that does not answer.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace EldaRen.Devices.Tests;

/// <summary>stubs/HuginOkc'u 127.0.0.1 üzerinde boş bir portta başlatır; adresi kendi çıktısından okur.</summary>
public sealed class HuginStandIn : IDisposable
{
    private readonly Process _process;
    public string Url { get; }

    public HuginStandIn()
    {
        // The DLL path comes from the AssemblyMetadataAttribute keyed "HuginOkcDll". Single throws
        // if that key is missing or repeated. Backslashes become the platform separator, so a
        // Windows-style path still resolves elsewhere.
        var dll = Path.GetFullPath(typeof(HuginStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "HuginOkcDll").Value!.Replace('\\', Path.DirectorySeparatorChar));
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(dll)!, RedirectStandardOutput = true };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add("--urls");
        // Port 0 lets the program choose a free port, so the real address is known only from what
        // it prints at startup.
        psi.ArgumentList.Add("http://127.0.0.1:0");
        _process = Process.Start(psi)!;
        var url = Task.Run(() =>
        {
            // Reads lines until the first one that holds a loopback http address with a port. If
            // the output ends first, for example because the process exited, the task returns
            // null.
            while (_process.StandardOutput.ReadLine() is { } line)
                if (Regex.Match(line, @"http://127\.0\.0\.1:\d+") is { Success: true } m) return m.Value;
            return null;
        });
        // Waits at most 30 seconds. A timeout or a null result throws, so the fixture fails
        // instead of leaving tests with no address.
        Url = url.Wait(TimeSpan.FromSeconds(30)) && url.Result is { } u ? u : throw new InvalidOperationException("HuginOkc başlamadı.");
        // Keeps draining standard output in the background, so the child never blocks on a full
        // redirected pipe.
        _ = _process.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        // WaitForExit ensures the process has ended before its handle is released.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}

public sealed class HuginOkcTests(HuginStandIn device) : IClassFixture<HuginStandIn>
{
    private readonly HuginOkcService _okc = new();

    /// <summary>
    /// A new settings object is built on every access, all pointing at the fixture's Url.
    /// </summary>
    private OkcSettings Settings => new()
    {
        Enabled = true, Brand = "HUGIN", ServiceUrl = device.Url,
        HuginTokenId = "00-11-22-33-44-55", HuginOkcId = "ELDAREN", SerialNo = "HG0001",
    };

    /// <summary>
    /// The line totals are 20 + 85.50 = 105.50 against a receipt total of 100m. Each test supplies
    /// its own payments.
    /// </summary>
    private static OkcReceipt Receipt(params OkcReceiptPayment[] payments) => new(
        "F-1", DateTime.Now,
        [new("Ekmek", 2, 10m, 1m, 20m), new("Deterjan", 1, 85.50m, 20m, 85.50m)],
        payments, 100m);

    [Fact]
    public async Task PrintsReceiptWithCardAndCashThenZReport()
    {
        Assert.True((await _okc.TestConnectionAsync(Settings)).Ok);

        // 5,50 indirim satırlara dağılır; 10 TL fazla nakit düşülür: kart 60 + nakit 40 = 100.
        var result = await _okc.PrintReceiptAsync(Settings, Receipt(new("CARD", 60m), new("CASH", 50m)));

        Assert.True(result.Ok, result.Message);
        Assert.True(int.Parse(result.DocumentNo!) > 0);
        // A null DocumentNo after a successful print means no document was left open on the
        // register.
        Assert.Null((await _okc.HuginQueryActiveDocumentAsync(Settings)).DocumentNo);
        Assert.True((await _okc.PrintEndOfDayAsync(Settings)).Ok);
    }

    [Fact]
    public async Task RefusedFinishFailsAndCancelsTheOpenDocument()
    {
        // Cash of 50 is below the total of 100, so the finish is refused with HTTP 422. The open
        // document must also be cancelled, which the null DocumentNo checks.
        var result = await _okc.PrintReceiptAsync(Settings, Receipt(new OkcReceiptPayment("CASH", 50m)));

        Assert.False(result.Ok);
        Assert.StartsWith("Fiş tamamlanamadı (HTTP 422: Ödeme toplamı", result.Message);
        Assert.Null((await _okc.HuginQueryActiveDocumentAsync(Settings)).DocumentNo);
    }

    /// <summary>
    /// Port 1 on loopback is expected to have no listener. The query must come back with Ok false,
    /// not as a success with no document.
    /// </summary>
    [Fact]
    public async Task ARegisterThatDoesNotAnswerIsNotReportedAsHavingNoOpenDocument() =>
        Assert.False((await _okc.HuginQueryActiveDocumentAsync(Settings with { ServiceUrl = "http://127.0.0.1:1" })).Ok);
}
