/*
 * Loads the INPOS integration assembly at run time and calls it only through reflection. The
 * caller resolves the library folder and checks prerequisites first, because LoadContext needs
 * that path and every later call needs the context it returns. Each device call goes through
 * Invoke, which picks an overload by argument types and writes ref/out results back into the
 * argument array. The state helpers read those results and cache the latest receipt and Z numbers
 * on the context. Money helpers convert between decimals and minor units, and logging goes to
 * size-rotated files.
 */
namespace EldaRen.Devices.Inpos;

using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using EldaRen.Infrastructure;

internal static class InposNative
{
    /// <summary>
    /// Longest wait for the device's Close call; 8,000 ms appears as 8 sn in the timeout log line.
    /// </summary>
    private const int CloseCallTimeoutMs = 8_000;

    /// <summary>
    /// Serializes the size check, rotation and append, so concurrent writers in this process
    /// neither interleave lines nor rotate the same file twice.
    /// </summary>
    private static readonly Lock LogLock = new();

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string? lpPathName);

    /// <summary>
    /// Creates the folder on every read, so callers can combine paths without checking that it
    /// exists.
    /// </summary>
    internal static string LogDir { get { var logDir = AppPaths.InposLogDir; Directory.CreateDirectory(logDir); return logDir; } }

    /// <summary>
    /// Appends a timestamped tag line followed by the detail, and swallows any I/O failure so that
    /// logging does not interrupt the caller.
    /// </summary>
    internal static void WriteLog(string file, string tag, string detail)
    {
        try
        {
            string path = Path.Combine(LogDir, file);
            lock (LogLock)
            {
                FileInfo fi = new(path);
                // Past 10 MiB the file is renamed with a timestamped .bak suffix, and the append
                // below then starts a fresh file.
                if (fi.Exists && fi.Length > 10 * 1024 * 1024) File.Move(path, path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak");
                File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + tag + Environment.NewLine + detail + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Order of choice: the default folder if InposExt.Net.dll is there, else the trimmed
    /// configured folder if it exists, else the default; a blank configured path therefore yields
    /// the default.
    /// </summary>
    internal static string ResolveLibraryDirectory(InposDeviceSettings settings)
    {
        // DLL'ler varsayılan INPOS kurulum yolunda varsa ayarlanan klasör onu ezmesin.
        if (File.Exists(Path.Combine(InposDeviceSettings.DefaultLibraryDirectory, "InposExt.Net.dll")))
            return InposDeviceSettings.DefaultLibraryDirectory;
        string configured = (settings.LibraryDirectory ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(configured) || !Directory.Exists(configured))
            return InposDeviceSettings.DefaultLibraryDirectory;
        return configured;
    }

    /// <summary>
    /// Collects every failed check instead of stopping at the first one, so the single message
    /// lists all problems as dash-prefixed lines.
    /// </summary>
    internal static InposResult ValidatePrerequisites(string dllDir)
    {
        var errors = new List<string>();
        // The integration runs only in a 32-bit process, so a 64-bit process is reported as an
        // error.
        if (Environment.Is64BitProcess) errors.Add("Program x86 çalışmıyor. INPOS entegrasyonu x64 ile çalışmaz; x86 kurulum kullanılmalıdır.");
        if (string.IsNullOrWhiteSpace(dllDir) || !Directory.Exists(dllDir)) errors.Add("INPOS DLL klasörü bulunamadı: " + (string.IsNullOrWhiteSpace(dllDir) ? "-" : dllDir));
        else
        {
            foreach (string file in new[] { "InposExt.Net.dll", "inposext.dll", "libeay32.dll", "QtCore4.dll", "QtNetwork4.dll" })
                if (!File.Exists(Path.Combine(dllDir, file))) errors.Add(file + " eksik (" + dllDir + ").");
            // Searches subfolders as well; any .exe whose name contains gmp3 satisfies this check.
            if (!Directory.EnumerateFiles(dllDir, "*gmp3*.exe", SearchOption.AllDirectories).Any())
                errors.Add("GMP3 eşleme aracı bulunamadı. Cihaz-PC eşlemesi C:\\QUAVEVEL\\INPOS altındaki araçla yapılmalıdır.");
        }
        return errors.Count == 0 ? InposResult.Ok("INPOS önkoşulları tamam.") : InposResult.Fail("INPOS önkoşul hatası:" + Environment.NewLine + string.Join(Environment.NewLine, errors.Select(x => "- " + x)));
    }

    /// <summary>
    /// Non-positive means the 5000 ms default; other values are clamped to 1000–10000, so 500
    /// becomes 1000 and 30000 becomes 10000.
    /// </summary>
    internal static uint NormalizeTimeout(int timeoutMs) => (uint)Math.Clamp(timeoutMs <= 0 ? 5000 : timeoutMs, 1000, 10000);

    /// <summary>
    /// Does not throw: load and type-lookup failures come back as a failed context, with a message
    /// chosen by exception type.
    /// </summary>
    internal static InposContext LoadContext(string managedDllPath, InposDeviceSettings? settings = null)
    {
        try
        {
            string? dir = Path.GetDirectoryName(managedDllPath);
            // Adds the managed DLL's folder to the DLL search path so that its native dependencies
            // load from the same place.
            if (!string.IsNullOrWhiteSpace(dir)) SetDllDirectory(dir);
            Assembly asm = Assembly.LoadFrom(managedDllPath);
            Type? inposExt = asm.GetType("Inpos.InposExt"), ecrState = asm.GetType("Inpos.InposEcrState"), saleState = asm.GetType("Inpos.InposEcrSaleState"), error = asm.GetType("Inpos.InposExtError"), payment = asm.GetType("Inpos.PaymentType"), unit = asm.GetType("Inpos.Unit"), item = asm.GetType("Inpos.InposEcrSaleItem"), totals = asm.GetType("Inpos.InposEcrSaleTotals"), receipt = asm.GetType("Inpos.InposSaleReceipt");
            // All nine types are required, so a missing one fails here rather than later inside
            // Invoke.
            if (inposExt == null || ecrState == null || saleState == null || error == null || payment == null || unit == null || item == null || totals == null || receipt == null) return InposContext.Fail("INPOS assembly tipleri eksik.");
            return InposContext.Ok(new InposContext { Success = true, InposExtType = inposExt, EcrStateType = ecrState, SaleStateType = saleState, ErrorType = error, PaymentTypeType = payment, UnitType = unit, SaleItemType = item, SaleTotalsType = totals, ReceiptType = receipt, Settings = settings });
        }
        catch (DllNotFoundException ex) { return InposContext.Fail("INPOS DLL bulunamadı: " + managedDllPath + ". " + ex.Message); }
        catch (BadImageFormatException ex) { return InposContext.Fail("INPOS DLL mimari uyumsuzluğu (x86 gerekli). " + ex.Message); }
        catch (Exception ex) { return InposContext.Fail("INPOS assembly yüklenemedi: " + ex.Message); }
    }

    /// <summary>
    /// Picks a public static InposExt overload by name, arity and argument types. Reflection writes
    /// ref/out results back into args, which callers read after the call.
    /// </summary>
    internal static object? Invoke(InposContext context, string methodName, object?[] args)
    {
        List<MethodInfo> candidates = context.InposExtType.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => string.Equals(x.Name, methodName, StringComparison.Ordinal)).ToList();
        if (candidates.Count == 0) throw new MissingMethodException("InposExt." + methodName + " bulunamadı.");
        MethodInfo? selected = null;
        foreach (MethodInfo candidate in candidates)
        {
            ParameterInfo[] prms = candidate.GetParameters();
            if (prms.Length != args.Length) continue;
            bool match = true;
            for (int i = 0; i < prms.Length; i++)
            {
                // By-ref parameters are matched on their element type, so boxed enums or objects
                // can fill ref/out slots.
                Type pt = prms[i].ParameterType.IsByRef ? prms[i].ParameterType.GetElementType()! : prms[i].ParameterType;
                // A null argument fits only reference types and Nullable<T>; a non-nullable value
                // type rejects the candidate.
                if (args[i] == null) { if (pt.IsValueType && Nullable.GetUnderlyingType(pt) == null) { match = false; break; } continue; }
                if (!pt.IsAssignableFrom(args[i]!.GetType())) { match = false; break; }
            }
            if (match) { selected = candidate; break; }
        }
        // If no candidate matches by type, the first overload with the right arity is used anyway;
        // it throws only when no overload has that arity.
        selected ??= candidates.FirstOrDefault(x => x.GetParameters().Length == args.Length) ?? throw new MissingMethodException("InposExt." + methodName + " uygun imza bulunamadı.");
        // A null return, for example from a void method, becomes boxed 0, which IsNoError reads as
        // success. Exceptions thrown by the callee are unwrapped and rethrown with their original
        // stack trace.
        try { return selected.Invoke(null, args) ?? 0; }
        catch (TargetInvocationException ex) when (ex.InnerException != null) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }

    internal static object? Call(InposContext context, string methodName, params object?[] args) => Invoke(context, methodName, args);

    /// <summary>
    /// Waits at most CloseCallTimeoutMs for Close on a worker task. On timeout it logs and returns
    /// while the call keeps running, and exceptions from Close itself are discarded.
    /// </summary>
    internal static void CloseWithTimeout(InposContext context, string tag)
    {
        try
        {
            Task closeTask = Task.Run(() => { try { Call(context, "Close"); } catch { } });
            if (!closeTask.Wait(CloseCallTimeoutMs)) WriteLog("Error.log", tag + "_TIMEOUT", "inposext_close " + (CloseCallTimeoutMs / 1000) + "sn içinde dönmedi.");
        }
        catch (Exception ex) { WriteLog("Error.log", tag + "_EXCEPTION", ex.ToString()); }
    }

    /// <summary>
    /// Null counts as failure; otherwise an error value whose integer form is 0 means success.
    /// </summary>
    internal static bool IsNoError(InposContext context, object? error) => error != null && Convert.ToInt32(error) == 0;

    /// <summary>
    /// Returns false when the name is not defined on the enum; otherwise it compares integer
    /// values.
    /// </summary>
    internal static bool IsEnumValue(Type enumType, object value, string name)
        => Enum.IsDefined(enumType, name) && Convert.ToInt32(Enum.Parse(enumType, name)) == Convert.ToInt32(value);

    internal static string EnumName(object? value) => value?.ToString() ?? "Unknown";

    /// <summary>
    /// Case-insensitive substring match on the enum name; null becomes Unknown and so is never a
    /// connection error.
    /// </summary>
    internal static bool IsConnectionError(object? error) => EnumName(error).Contains("Connection", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a public field by name; a null value reads as 0.
    /// </summary>
    internal static uint ReadUInt(Type type, object? instance, string field) => Convert.ToUInt32(type.GetField(field)!.GetValue(instance) ?? 0u);

    internal static ulong ReadUInt64(Type type, object? instance, string field) => Convert.ToUInt64(type.GetField(field)!.GetValue(instance) ?? 0UL);

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    internal static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Converts to integer cents after rounding, and zero or negative amounts give 0; for example
    /// 12.345 rounds to 12.35 and returns 1235.
    /// </summary>
    internal static ulong ToMinor(decimal amount)
    {
        decimal value = RoundMoney(amount);
        return value <= 0 ? 0UL : Convert.ToUInt64(Math.Round(value * 100m, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Inverse of ToMinor: 1235 becomes 12.35.
    /// </summary>
    internal static decimal FromMinor(ulong amount) => RoundMoney(amount / 100m);

    /// <summary>
    /// Always uses two decimals and a dot separator whatever the current culture, so 12.5 gives
    /// 12.50.
    /// </summary>
    internal static string Money(decimal value) => RoundMoney(value).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Passes a zero-valued enum into the state slot and returns the state Invoke wrote back into
    /// args[1]; the call's own return value comes out as the error.
    /// </summary>
    internal static object GetEcrState(InposContext context, uint timeout, out object error)
    {
        object stateEnum = Enum.ToObject(context.EcrStateType, 0);
        var args = new object?[] { timeout, stateEnum };
        error = Invoke(context, "EcrState", args)!;
        return args[1]!;
    }

    internal static object GetSaleState(InposContext context, uint timeout, out object error)
    {
        object stateEnum = Enum.ToObject(context.SaleStateType, 0);
        // Placeholder instances fill the totals and receipt slots; after the call the versions
        // filled in by the device replace them in args.
        object saleTotals = Activator.CreateInstance(context.SaleTotalsType, new object[] { 0u })!;
        object receipt = Activator.CreateInstance(context.ReceiptType, new object[] { 0u, 0u, 0u, 0u })!;
        var args = new object?[] { timeout, stateEnum, saleTotals, receipt };
        error = Invoke(context, "SaleState", args)!;
        // Sıfır dönen fiş/Z numarası son geçerli numaraları ezmesin.
        if (IsNoError(context, error))
        {
            // Reads both numbers from the receipt object that the call wrote into args[3].
            uint rn = ReadUInt(context.ReceiptType, args[3], "receiptNo"), z = ReadUInt(context.ReceiptType, args[3], "zNo");
            if (rn > 0 || z > 0) { context.CurrentReceiptNo = rn; context.CurrentZNo = z; }
        }
        return args[1]!;
    }

    /// <summary>
    /// Sends the caller's current states in and replaces both refs with the values written back;
    /// the raw error is returned for the caller to test.
    /// </summary>
    internal static object? GetEcrSaleState(InposContext context, uint timeout, ref object ecrState, ref object saleState)
    {
        var args = new object?[] { timeout, ecrState, saleState };
        object? err = Invoke(context, "EcrSaleState", args);
        ecrState = args[1]!;
        saleState = args[2]!;
        return err;
    }

    /// <summary>
    /// Builds the message from the error name and the configured IP, port and serial number, then
    /// appends one hint per matching substring, so several hints can stack.
    /// </summary>
    internal static string ConnectionErrorMessage(InposDeviceSettings settings, string operation, object? error)
    {
        string errorName = EnumName(error);
        string message = $"INPOS {operation} hatası: {errorName}. IP={settings.IpAddress}, Port={settings.Port}, SeriNo={settings.SerialNo}";
        if (errorName.Contains("Connection", StringComparison.OrdinalIgnoreCase)) message += "\nCihaz IP/port, GMP3 eşleşme, seri no, firewall ve cihazın entegrasyon ekranını kontrol edin.";
        if (errorName.Contains("Gmp3Pairing", StringComparison.OrdinalIgnoreCase)) message += "\nGMP3 cihaz-PC eşlemesi yapılmadan satış başlatılamaz. C:\\QUAVEVEL\\INPOS altındaki araçla eşleyin.";
        if (errorName.Contains("NotInitialized", StringComparison.OrdinalIgnoreCase)) message += "\nSeri no/Application No ve INPOS DLL klasörünü kontrol edin.";
        return message;
    }
}
