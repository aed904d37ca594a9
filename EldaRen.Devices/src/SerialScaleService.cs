/*
 * Reads an RS232 scale through a serial port opened anew for each call and closed afterwards. Both
 * reading methods build the port from settings, send the driver's request commands unless it is
 * read-only, then poll in short read timeouts inside a fixed window, collecting ASCII text until
 * line breaks arrive. TestConnectionAsync waits up to 4 seconds and ReadStableWeightAsync up to 8
 * seconds. Work runs on the thread pool and checks the cancellation token between reads.
 */
using System.IO.Ports;
using System.Text;
using EldaRen.Core;
using EldaRen.Infrastructure;

namespace EldaRen.Devices;

public sealed class SerialScaleService : IScaleService, IDisposable
{
    public string DriverName => "RS232 Kasa Terazisi";
    public void Dispose() { }
    public Task<bool> TestConnectionAsync(ScaleConnectionSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var driver = ScaleDriverFactory.Create(settings.Brand);
            using var port = CreatePort(settings);
            // Open failures are rethrown with the port name in the message.
            try { port.Open(); }
            catch (Exception ex) { throw new InvalidOperationException("Port açılamadı (" + settings.PortOrIp + "): " + ex.Message, ex); }
            SendCommands(port, driver);
            var deadline = DateTime.UtcNow.AddMilliseconds(4000);
            var buffer = new StringBuilder();
            var chunk = new byte[256];
            try
            {
                while (DateTime.UtcNow < deadline)
                {
                    ct.ThrowIfCancellationRequested();
                    int count;
                    // ReadTimeout is 300 ms, so an idle port throws here; the timeout is swallowed
                    // and the loop rechecks cancellation and the deadline.
                    try { count = port.Read(chunk, 0, chunk.Length); }
                    catch (TimeoutException) { continue; }
                    if (count <= 0) continue;
                    buffer.Append(Encoding.ASCII.GetString(chunk, 0, count));
                    var raw = buffer.ToString();
                    if (!raw.Contains('\r') && !raw.Contains('\n')) continue;
                    if (driver.Brand == ScaleBrands.Seles)
                        foreach (var l in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                            FileLogger.Write("Scale", "seles-raw", l.Trim());
                    foreach (var line in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                        if (driver.TryParse(line, out _)) return true;
                    return true;
                }
            }
            finally
            {
                if (port.IsOpen) port.Close();
            }
            // Reached only when the deadline passes without any line break in the received text.
            throw new TimeoutException("Teraziden yanıt alınamadı. Port ve baud hızını kontrol edin.");
        }, ct);

    public Task SendProductsAsync(ScaleConnectionSettings settings, IReadOnlyList<ScaleProductInfo> products, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task<decimal?> ReadStableWeightAsync(ScaleConnectionSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var driver = ScaleDriverFactory.Create(settings.Brand);
            using var port = CreatePort(settings);
            // Unlike the test method, an open failure here propagates unwrapped.
            port.Open();
            try
            {
                SendCommands(port, driver);
                const int readWindowMs = 8000;
                var deadline = DateTime.UtcNow.AddMilliseconds(readWindowMs);
                var buffer = new StringBuilder();
                var chunk = new byte[256];
                while (DateTime.UtcNow < deadline)
                {
                    ct.ThrowIfCancellationRequested();
                    int count;
                    try { count = port.Read(chunk, 0, chunk.Length); }
                    catch (TimeoutException) { continue; }
                    if (count <= 0) continue;
                    buffer.Append(Encoding.ASCII.GetString(chunk, 0, count));
                    var text = buffer.ToString();
                    // Only text up to the last CR or LF is parsed and the tail stays buffered.
                    // Example: "12.50kg\r\n1" yields the line "12.50kg" and leaves "1" for the
                    // next read.
                    var lastNewline = text.LastIndexOfAny(['\r', '\n']);
                    if (lastNewline < 0) continue;
                    var completeLines = text[..lastNewline].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                    buffer.Clear();
                    buffer.Append(text[(lastNewline + 1)..]);
                    // Restarts for each batch of complete lines, so at most five unparsed Seles
                    // lines are logged per batch.
                    var unparsedCount = 0;
                    foreach (var line in completeLines)
                    {
                        if (driver.TryParse(line, out var reading))
                        {
                            // Unstable readings and weights of zero or less are skipped, so an
                            // empty pan keeps the loop waiting.
                            if (reading is { IsStable: true, WeightKg: > 0 }) return reading.WeightKg;
                        }
                        else if (driver.Brand == ScaleBrands.Seles && unparsedCount < 5)
                        {
                            unparsedCount++;
                            FileLogger.Write("Scale", "seles-unparsed", line.Trim());
                        }
                    }
                }
                // No stable reading before the deadline gives null.
                return (decimal?)null;
            }
            finally
            {
                if (port.IsOpen) port.Close();
            }
        }, ct);

    private static SerialPort CreatePort(ScaleConnectionSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.PortOrIp))
            throw new InvalidOperationException("Terazi portu seçilmedi.");
        // Port name is trimmed and upper-cased; a baud rate of zero or less falls back to 9600,
        // with 8 data bits, no parity, one stop bit, and DTR and RTS off.
        return new SerialPort(
            settings.PortOrIp.Trim().ToUpperInvariant(),
            settings.BaudRateOrPort > 0 ? settings.BaudRateOrPort : 9600,
            Parity.None, 8, StopBits.One)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\r\n",
            ReadTimeout = 300,
            WriteTimeout = 1000,
            DtrEnable = false,
            RtsEnable = false
        };
    }
    private static void SendCommands(SerialPort port, IScaleDriver driver)
    {
        if (driver.IsReadOnly) return;
        foreach (var c in driver.DefaultRequestCommands)
            try { port.Write(c.Replace("\\r", "\r").Replace("\\n", "\n")); Thread.Sleep(120); }
            catch { }
    }
}
