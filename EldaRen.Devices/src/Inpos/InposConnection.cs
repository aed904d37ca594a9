/*
 * Keeps one INPOS native context open across calls and runs every command on it one at a time
 * through a single-slot semaphore. Each call takes the lock, closes the context if it was
 * poisoned, and reuses or rebuilds it in EnsureInitialized by comparing a settings signature. A
 * command whose failure message looks connection-related gets one reconnect and one retry. Any
 * exception closes the context, so the next call initializes afresh.
 */
using System.Globalization;

namespace EldaRen.Devices.Inpos;

/// <summary>
/// Tek InposManager örneği uygulama ömrü boyunca açık tutulur. Her tuş/DB sorgusu ayrı kapanış yapmaz.
/// </summary>
internal sealed class InposConnection
{
    /// <summary>
    /// The slot is held for the whole command, including the reconnect, the initialize attempts and
    /// their retry sleeps.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private InposContext? _context;
    private bool _initialized;
    /// <summary>
    /// Settings key of the open context; EnsureInitialized reuses the context only while this
    /// matches.
    /// </summary>
    private string _signature = string.Empty;
    /// <summary>
    /// Set by Poison or by a failed sale, and checked under the lock at the start of the next call,
    /// which closes and rebuilds the context; volatile so a write from another thread is seen
    /// there.
    /// </summary>
    private volatile bool _poisoned;

    internal void Poison() => _poisoned = true;
    internal InposResult Execute(InposDeviceSettings settings, Func<InposContext, uint, InposResult> action, uint? timeoutOverride = null)
        => ExecuteCore(settings, action, InposResult.Fail, r => !r.Success && IsConnectionMessage(r.Message), timeoutOverride);

    /// <summary>
    /// A sale is never rerun inside the call: a connection-like failure only sets _poisoned so the
    /// next call reconnects, and the predicate always returns false.
    /// </summary>
    internal InposSaleResult ExecuteSale(InposDeviceSettings settings, Func<InposContext, uint, InposSaleResult> action)
        => ExecuteCore(settings, action, InposSaleResult.Fail, r => { if (!r.Success && IsConnectionMessage(r.Message)) _poisoned = true; return false; });

    private T ExecuteCore<T>(InposDeviceSettings settings, Func<InposContext, uint, T> action, Func<string, T> fail, Func<T, bool> shouldReconnect, uint? timeoutOverride = null)
    {
        if (!settings.Enabled) return fail("INPOS entegrasyonu ayarlardan aktif değil.");
        // After 20 seconds without the slot the caller gets a failure result instead of waiting
        // longer.
        if (!_lock.Wait(TimeSpan.FromSeconds(20))) return fail("INPOS bağlantısı başka işlemde kullanılıyor. Tekrar deneyin.");
        try
        {
            var timeout = timeoutOverride ?? InposNative.NormalizeTimeout(settings.TimeoutMs);
            if (_poisoned)
            {
                Close("WATCHDOG_POISON");
                _poisoned = false;
            }
            var init = EnsureInitialized(settings, timeout);
            if (!init.Success || _context is null) return fail(init.Message);
            var result = action(_context, timeout);
            // At most one retry; a second connection failure is returned as it is.
            if (shouldReconnect(result))
            {
                InposNative.WriteLog("Connection.log", "RECONNECT_RETRY", "Bağlantı hatası; reconnect sonrası bir kez daha deneniyor.");
                Close("COMMAND_CONNECTION_ERROR");
                init = EnsureInitialized(settings, timeout);
                if (!init.Success || _context is null) return fail(init.Message);
                result = action(_context, timeout);
            }
            return result;
        }
        catch (Exception ex)
        {
            // Native context bozulmuş olabilir: bir sonraki çağrı yeniden initialize etmeli.
            Close("COMMAND_EXCEPTION");
            InposNative.WriteLog("Error.log", "COMMAND_EXCEPTION", ex.ToString());
            return fail("INPOS komut hatası: " + ex.Message);
        }
        finally { _lock.Release(); }
    }

    private InposResult EnsureInitialized(InposDeviceSettings settings, uint timeout)
    {
        var libraryDirectory = InposNative.ResolveLibraryDirectory(settings);
        var prerequisites = InposNative.ValidatePrerequisites(libraryDirectory);
        if (!prerequisites.Success) return prerequisites;

        // Parts are normalized like the Initialize arguments below: ApplicationNo 0 becomes 1 and
        // Port 70000 becomes 65535. The directory is upper-cased, so a path differing only in case
        // still reuses the context.
        var signature = string.Join("|", new[] {
            Path.GetFullPath(libraryDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant(),
            Math.Max(settings.ApplicationNo, 1).ToString(CultureInfo.InvariantCulture),
            (settings.SerialNo ?? string.Empty).Trim(),
            (settings.IpAddress ?? "127.0.0.1").Trim(),
            Math.Clamp(settings.Port, 1, ushort.MaxValue).ToString(CultureInfo.InvariantCulture)
        });
        if (_initialized && _context is not null && _signature == signature) return InposResult.Ok("INPOS bağlantısı hazır.");

        // Runs whenever reuse is refused, also on first use when no context exists yet.
        Close("SETTINGS_CHANGED");
        var context = InposNative.LoadContext(Path.Combine(libraryDirectory, "InposExt.Net.dll"), settings);
        if (!context.Success) return InposResult.Fail(context.ErrorMessage!);

        // Up to three attempts, sleeping 1 s after the first failure and 5 s after the second;
        // each failed attempt closes the loaded context before the next.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var error = InposNative.Call(context, "Initialize", new object[] {
                (uint)Math.Max(settings.ApplicationNo, 1),
                settings.SerialNo ?? string.Empty,
                settings.IpAddress ?? "127.0.0.1",
                (ushort)Math.Clamp(settings.Port, 1, ushort.MaxValue),
                timeout
            });
            InposNative.WriteLog("Connection.log", "INITIALIZE", $"Deneme={attempt} Hata={InposNative.EnumName(error)} IP={settings.IpAddress} Port={settings.Port}");
            if (InposNative.IsNoError(context, error))
            {
                _context = context;
                _signature = signature;
                _initialized = true;
                return InposResult.Ok("INPOS bağlantısı hazır.");
            }
            InposNative.CloseWithTimeout(context, "INITIALIZE_RETRY_CLOSE");
            if (attempt < 3) Thread.Sleep(attempt == 1 ? 1_000 : 5_000);
            else return InposResult.Fail(InposNative.ConnectionErrorMessage(settings, "Initialize", error));
        }
        return InposResult.Fail("INPOS initialize başarısız.");
    }

    /// <summary>
    /// Resets all connection state even when no context is open, so the next EnsureInitialized
    /// loads a new context.
    /// </summary>
    private void Close(string reason)
    {
        if (_context is not null) InposNative.CloseWithTimeout(_context, "MANAGER_CLOSE");
        _initialized = false;
        _context = null;
        _signature = string.Empty;
        InposNative.WriteLog("Connection.log", "CLOSE", "Reason=" + reason);
    }

    internal void KeepOpen()
    {
    }

    /// <summary>
    /// Case-insensitive substring match on English and Turkish words, with and without Turkish
    /// letters.
    /// </summary>
    private static bool IsConnectionMessage(string message)
        => message.Contains("Connection", StringComparison.OrdinalIgnoreCase)
           || message.Contains("NotInitialized", StringComparison.OrdinalIgnoreCase)
           || message.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
           || message.Contains("bağlant", StringComparison.OrdinalIgnoreCase)
           || message.Contains("baglanti", StringComparison.OrdinalIgnoreCase);
}
