/*
 * Drives an INPOS fiscal cash register through the InposNative helpers and reports results as
 * InposResult, InposStatusSnapshot or InposSaleResult values. Each public method passes its device
 * work as a lambda to the one static InposConnection: most use Execute, and SendSale uses
 * ExecuteSale after its local checks. The connection supplies a context and a timeout to that
 * lambda. A sale is validated and rounded locally, then the device is initialized and brought to
 * sale input, items are added and checked against the local count and total, payments are added,
 * and EndSale runs. The device is then polled until it shows the main menu or a finalized sale.
 * Device states and the sale item, totals and receipt objects are handled by enum and field name
 * through types held on the context, which also keeps the last known receipt and Z numbers that
 * TryTotals refreshes.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EldaRen.Devices.Inpos;

public sealed class InposFiscalService
{
    /// <summary>
    /// Static, so every InposFiscalService instance works through this single connection object.
    /// </summary>
    private static readonly InposConnection Connection = new();
    /// <summary>
    /// Time budget in milliseconds for the card approval loop and for WaitSaleEnd when a card
    /// payment is involved.
    /// </summary>
    private const int CardWaitMs = 25000;
    /// <summary>
    /// Time budget in milliseconds for WaitSaleEnd when no card payment is involved; it also sets
    /// that loop's limit of 90 polls.
    /// </summary>
    private const int CashFinalizeWaitMs = 45000;

    /// <summary>
    /// Forwards to the shared connection's Poison, so it affects every instance of the service at
    /// once.
    /// </summary>
    internal static void PoisonConnection() => Connection.Poison();

    /// <summary>
    /// Money rounding to 2 places with midpoint away from zero, so 2.345 becomes 2.35 rather than
    /// the banker's 2.34.
    /// </summary>
    static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Quantity rounding to 3 places, matching the thousandths resolution of Multiplier; 1.2345
    /// becomes 1.235.
    /// </summary>
    static decimal R3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
    static decimal R0(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Maps a VAT rate to a device section and tax group. Only 0, 1, 10 and 20 percent are known,
    /// and any other rate leaves section 0 and returns false. Each known rate has a built-in
    /// fallback (20 percent gives section 1 and group "A", 0 percent gives section 4 and group
    /// "D"), so those four rates always succeed even with empty settings.
    /// </summary>
    static bool TrySection(InposDeviceSettings s, decimal vatRate, out byte section, out string group)
    {
        // Rounding first lets a rate such as 9.999 match the 10 case, because decimal patterns
        // compare by value and 10.00m equals 10m.
        var kdv = Math.Round(vatRate, 2, MidpointRounding.AwayFromZero);
        (byte, string) pair = kdv switch
        {
            0m => (NormSection(s.Vat0Section, 4), NormGroup(s.Vat0Group, "D")),
            1m => (NormSection(s.Vat1Section, 3), NormGroup(s.Vat1Group, "C")),
            10m => (NormSection(s.Vat10Section, 2), NormGroup(s.Vat10Group, "B")),
            20m => (NormSection(s.Vat20Section, 1), NormGroup(s.Vat20Group, "A")),
            _ => (0, string.Empty)
        };
        section = pair.Item1;
        group = pair.Item2;
        // A nonzero section means one of the four known rates matched.
        return section > 0;
    }

    /// <summary>
    /// A configured section outside 1 to 99, including the default 0, is replaced by the rate's
    /// built-in section.
    /// </summary>
    static byte NormSection(byte v, byte fallback) => v is >= 1 and <= 99 ? v : fallback;

    static string NormGroup(string v, string fallback)
    {
        v = (v ?? string.Empty).Trim().ToUpperInvariant();
        // Null or blank falls back, and other values are trimmed and upper-cased, so " b " becomes
        // "B".
        return string.IsNullOrWhiteSpace(v) ? fallback : v;
    }

    /// <summary>
    /// Converts a quantity into thousandths for the device item's multiplier field. For example,
    /// 2.5 gives 2500 and 1.235 gives 1235. A result of 0 means the quantity can't be sent, and
    /// PrepareLines turns it into an error.
    /// </summary>
    static uint Multiplier(decimal qty)
    {
        // Zero or negative quantities have no valid multiplier.
        if (qty <= 0) return 0;
        var scaled = Math.Round(qty * 1000m, 0, MidpointRounding.AwayFromZero);
        // A very small quantity such as 0.0004 rounds to 0, and anything above uint.MaxValue
        // thousandths can't fit the field; both yield 0.
        if (scaled <= 0 || scaled > uint.MaxValue) return 0;
        return Convert.ToUInt32(scaled);
    }

    /// <summary>
    /// Chooses a member of the device's payment enum from a free-text method name. The result is
    /// null when the enum has no member of the chosen name, and AddPayment and SendSale both treat
    /// null as an unsupported method.
    /// </summary>
    internal static object? MapPayment(Type paymentType, string method)
    {
        // Folding makes matching independent of case, Turkish letters and separators. For example,
        // "Kredi Kartı" folds to "kredikarti" and matches "kart", and "Açık Hesap" folds to
        // "acikhesap" and maps to NoPayment.
        var k = Fold(method);
        // The checks run in order, and the first match wins. Meal card names are checked first.
        // Any other method containing "kart", "pos" or "card" is a card payment, even if it also
        // contains "nakit". An unmatched method falls back to cash.
        if (k.Contains("yemek") || k.Contains("multinet") || k.Contains("sodexo") || k.Contains("ticket"))
            return Named(paymentType, "MealCardPayment");
        if (k.Contains("kart") || k.Contains("pos") || k.Contains("card") || k.Contains("creditcard") || k.Contains("bankcard"))
            return Named(paymentType, "CreditCardPayment");
        if (k.Contains("nakit") || k.Contains("cash") || k.StartsWith("nak"))
            return Named(paymentType, "CashPayment");
        if (k.Contains("veresiye") || k.Contains("acikhesap"))
            return Named(paymentType, "NoPayment");
        if (k.Contains("havale") || k.Contains("eft"))
            return Named(paymentType, "MoneyTransfer");
        return Named(paymentType, "CashPayment");
    }

    /// <summary>
    /// Looks the name up on the enum type at run time, so a missing member gives null instead of an
    /// exception.
    /// </summary>
    static object? Named(Type t, string name)
        => Enum.IsDefined(t, name) ? Enum.Parse(t, name) : null;

    /// <summary>
    /// The order matters: lower-casing runs before the letter replacements, so upper-case Turkish
    /// letters are first lowered and then mapped. Spaces, hyphens, underscores and slashes are then
    /// removed.
    /// </summary>
    static string Fold(string? v)
        => (v ?? string.Empty).Trim().ToLowerInvariant()
            .Replace("ı", "i").Replace("ğ", "g").Replace("ü", "u").Replace("ş", "s").Replace("ö", "o").Replace("ç", "c")
            .Replace(" ", "").Replace("-", "").Replace("_", "").Replace("/", "");

    /// <summary>
    /// Card methods as OkcErrors.IsCardMethod reads them (e.g. "CARD", "kart") and "pos" trigger
    /// the card wait.
    /// </summary>
    static bool NeedsCardWait(string? method)
    {
        var k = Fold(method);
        // The card check gets the raw method, while the "pos" test uses the folded form, so
        // "P-O-S" also counts as a card method.
        return OkcErrors.IsCardMethod(method) || k.Contains("pos");
    }

    /// <summary>
    /// Reads the ECR and sale states once and reports both enum names. It does not log in or
    /// initialize, so it only shows whether the device answers in its current state.
    /// </summary>
    public InposResult TestConnection(InposDeviceSettings s)
    {
        return Connection.Execute(s, (ctx, timeout) =>
        {
            // Both state values start as the zero member of their enum and are filled by the
            // native call through ref.
            object ecr = Enum.ToObject(ctx.EcrStateType, 0);
            object sale = Enum.ToObject(ctx.SaleStateType, 0);
            var err = InposNative.GetEcrSaleState(ctx, timeout, ref ecr, ref sale);
            if (!InposNative.IsNoError(ctx, err))
                return InposResult.Fail(InposNative.ConnectionErrorMessage(s, "EcrSaleState", err));
            return InposResult.Ok($"Bağlantı başarılı. ECR: {InposNative.EnumName(ecr)} | Satış: {InposNative.EnumName(sale)}");
        });
    }

    /// <summary>
    /// Like TestConnection, but it also reads totals. If the totals read fails, the message shows
    /// zero counts and amounts instead of failing.
    /// </summary>
    public InposResult CheckStatus(InposDeviceSettings s)
    {
        return Connection.Execute(s, (ctx, timeout) =>
        {
            object ecr = Enum.ToObject(ctx.EcrStateType, 0);
            object sale = Enum.ToObject(ctx.SaleStateType, 0);
            var err = InposNative.GetEcrSaleState(ctx, timeout, ref ecr, ref sale);
            if (!InposNative.IsNoError(ctx, err))
                return InposResult.Fail($"Durum okunamadı: {InposNative.EnumName(err)}");
            // TryTotals also refreshes ctx.CurrentReceiptNo and ctx.CurrentZNo when the device
            // reports a nonzero value, so the numbers printed below come from this read when it
            // succeeds.
            TryTotals(ctx, timeout, out uint count, out decimal total, out decimal toPay);
            return InposResult.Ok($"ECR={InposNative.EnumName(ecr)} Satış={InposNative.EnumName(sale)} " +
                                  $"Kalem={count} Toplam={InposNative.Money(total)} Kalan={InposNative.Money(toPay)} " +
                                  $"FişNo={ctx.CurrentReceiptNo} ZNo={ctx.CurrentZNo}");
        });
    }

    /// <summary>
    /// Gives the same status as CheckStatus as a structured snapshot. The snapshot is set inside
    /// the lambda and returned afterwards, so callers get a value even when the device work fails.
    /// </summary>
    public InposStatusSnapshot QueryStatus(InposDeviceSettings s)
    {
        InposStatusSnapshot? snapshot = null;
        var result = Connection.Execute(s, (ctx, timeout) =>
        {
            object ecr = Enum.ToObject(ctx.EcrStateType, 0);
            object sale = Enum.ToObject(ctx.SaleStateType, 0);
            var err = InposNative.GetEcrSaleState(ctx, timeout, ref ecr, ref sale);
            var ecrName = InposNative.EnumName(ecr);
            var saleName = InposNative.EnumName(sale);
            if (!InposNative.IsNoError(ctx, err))
            {
                // A failed state read still keeps the state names that were read, with zero totals
                // and receipt numbers.
                snapshot = new InposStatusSnapshot(false, ecrName, saleName, 0, 0m, 0m, 0, 0,
                    $"Durum okunamadı: {InposNative.EnumName(err)}");
                return InposResult.Fail(snapshot.Message);
            }
            // A state read that succeeds but a totals read that fails gives Success false. It
            // keeps the last known receipt and Z numbers from the context.
            if (!TryTotals(ctx, timeout, out uint count, out decimal total, out decimal toPay))
            {
                snapshot = new InposStatusSnapshot(false, ecrName, saleName, 0, 0m, 0m,
                    ctx.CurrentReceiptNo, ctx.CurrentZNo, "Toplamlar okunamadı.");
                return InposResult.Fail(snapshot.Message);
            }
            snapshot = new InposStatusSnapshot(true, ecrName, saleName, count, total, toPay,
                ctx.CurrentReceiptNo, ctx.CurrentZNo,
                $"ECR={ecrName} Satış={saleName} Kalem={count} Toplam={total:N2} Kalan={toPay:N2}");
            return InposResult.Ok(snapshot.Message);
        });
        // When the lambda set no snapshot, an empty failed snapshot is built around the
        // connection's result message.
        return snapshot ?? new InposStatusSnapshot(false, string.Empty, string.Empty, 0, 0m, 0m, 0, 0, result.Message);
    }

    /// <summary>
    /// Cancels only an open, unfinished sale. It readies the device, checks that the ECR is in a
    /// sale state, and checks that the sale is waiting for input or for a transaction to finish.
    /// Then it sends CancelSale and waits briefly for the device to settle.
    /// </summary>
    public InposResult CancelReceipt(InposDeviceSettings s)
    {
        return Connection.Execute(s, (ctx, timeout) =>
        {
            var prep = EnsureReady(ctx, timeout);
            if (!prep.Success) return prep;
            // EnsureReady may log in or run a required Z report, so the sale check comes after it
            // and reads the resulting state.
            if (!InSale(ctx, timeout, out var why)) return InposResult.Fail(why);
            if (!SaleInputState(ctx, timeout, out var saleState, out why)) return InposResult.Fail(why);
            if (!Is(ctx.SaleStateType, saleState, "InposSaleWaitingForInput")
                && !Is(ctx.SaleStateType, saleState, "InposSaleWaitingForTransactionCompleted"))
                return InposResult.Fail("Fiş iptal yalnız aktif satış açıkken çalışır. Basılmış mali fiş bu yolla iptal edilemez.");

            var err = InposNative.Call(ctx, "CancelSale", timeout);
            if (!InposNative.IsNoError(ctx, err))
                return InposResult.Fail($"Fiş iptal başarısız: {InposNative.EnumName(err)}");

            // The result does not depend on how settling ends; WaitSettle gives up silently after
            // its polls.
            WaitSettle(ctx, timeout);
            return InposResult.Ok("Fiş iptal komutu gönderildi.");
        });
    }

    /// <summary>
    /// Resends a card payment for an already open sale, then waits for the sale to finish. The end
    /// payment type comes from the same method, so WaitSaleEnd can retry EndSale once if the device
    /// stays in input with nothing left to pay.
    /// </summary>
    public InposResult RetryCardPayment(InposDeviceSettings s, decimal amount, string method)
    {
        return Connection.Execute(s, (ctx, timeout) =>
        {
            var prep = EnsureReady(ctx, timeout);
            if (!prep.Success) return prep;
            if (!InSale(ctx, timeout, out var why)) return InposResult.Fail($"Açık INPOS satışı bulunamadı. {why}");

            var pay = AddPayment(ctx, timeout, method, amount);
            if (!pay.Success) return InposResult.Fail(pay.Message);

            var end = WaitSaleEnd(ctx, timeout, hasCard: true, endPayment: MapPayment(ctx.PaymentTypeType, method));
            if (!end.Success) return InposResult.Fail(end.Message);

            // The receipt and Z numbers are best-effort. On any read failure they stay 0 and the
            // result is still Ok.
            ReadReceipt(ctx, timeout, out uint rNo, out uint z);
            return InposResult.Ok($"Kart ödemesi tamamlandı. FişNo={rNo} ZNo={z}");
        });
    }

    /// <summary>
    /// Prints again the last receipt of the current Z period. The receipt number comes from
    /// CurrentSlipNo, and a zero number is refused before anything is printed.
    /// </summary>
    public InposResult PrintLastReceipt(InposDeviceSettings s)
    {
        return Connection.Execute(s, (ctx, timeout) =>
        {
            var prep = EnsureReady(ctx, timeout);
            if (!prep.Success) return prep;
            try
            {
                uint z = 0;
                object[] a1 = [timeout, z];
                // Invoke fills the out value into the array, so the Z number is read back from
                // a1[1] and not from the local variable.
                var err0 = InposNative.Invoke(ctx, "CurrentZ", a1);
                if (!InposNative.IsNoError(ctx, err0)) return InposResult.Fail($"CurrentZ: {InposNative.EnumName(err0)}");
                z = Convert.ToUInt32(a1[1]);

                uint slip = 0;
                object[] a2 = [timeout, slip];
                var err1 = InposNative.Invoke(ctx, "CurrentSlipNo", a2);
                if (!InposNative.IsNoError(ctx, err1)) return InposResult.Fail($"CurrentSlipNo: {InposNative.EnumName(err1)}");
                slip = Convert.ToUInt32(a2[1]);
                // Zero means the device reported no slip to copy.
                if (slip == 0) return InposResult.Fail("Yazdırılacak son fiş numarası bulunamadı.");

                // EruSDK PrintEruCopy(timeout, format, z, receiptNo) — aynı fişten ikinci nüsha.
                var err2 = InposNative.Call(ctx, "PrintEruCopy", Math.Max(4000u, timeout * 2u), (ushort)1, (ushort)Math.Clamp((int)z, 0, ushort.MaxValue), (ushort)Math.Clamp((int)slip, 0, ushort.MaxValue));
                // The copy call gets at least 4000 ms or twice the timeout, format 1, and the Z
                // and slip numbers clamped into the ushort range. If it fails, PrinterSlip is
                // tried with true and then with false. Only the last attempt's error is reported.
                if (!InposNative.IsNoError(ctx, err2))
                {
                    // PrintEruCopy başarısızsa PrinterSlip ile son fiş yazdırmayı dene.
                    var err3 = InposNative.Call(ctx, "PrinterSlip", Math.Max(2000u, timeout * 2u), true);
                    if (!InposNative.IsNoError(ctx, err3))
                    {
                        // Son çare: PrinterSlip(false) — son slip.
                        var err4 = InposNative.Call(ctx, "PrinterSlip", Math.Max(2000u, timeout * 2u), false);
                        if (!InposNative.IsNoError(ctx, err4))
                            return InposResult.Fail($"Son fiş yazdırma başarısız: {InposNative.EnumName(err4)}");
                    }
                }
            }
            catch (Exception ex)
            {
                return InposResult.Fail(ex.Message);
            }
            // The settle wait runs only after one of the print calls succeeded; exceptions return
            // earlier.
            WaitSettle(ctx, timeout);
            return InposResult.Ok("Son fiş yazdırma komutu gönderildi.");
        });
    }

    /// <summary>
    /// Sends XReport without EnsureReady and without a timeout argument, and returns as soon as the
    /// call reports no error.
    /// </summary>
    public InposResult XReport(InposDeviceSettings s) => Connection.Execute(s, (ctx, timeout) =>
    {
        var err = InposNative.Call(ctx, "XReport");
        if (!InposNative.IsNoError(ctx, err))
            return InposResult.Fail($"X raporu başarısız: {InposNative.EnumName(err)}");
        // Kısa bekleme yok; fiş çıktısı cihazda akıyor.
        return InposResult.Ok("X raporu komutu gönderildi.");
    });

    /// <summary>
    /// Same pattern as XReport. No login or state check runs first, so a device in login state
    /// reports that through the returned error.
    /// </summary>
    public InposResult ZReport(InposDeviceSettings s) => Connection.Execute(s, (ctx, timeout) =>
    {
        var err = InposNative.Call(ctx, "ZReport");
        if (!InposNative.IsNoError(ctx, err))
            return InposResult.Fail($"Z raporu başarısız: {InposNative.EnumName(err)}");
        return InposResult.Ok("Z raporu komutu gönderildi.");
    });

    // Yazarkasa tuşlarını kilitle/aç — HW kontrolü (fiziksel onaysız satış yapılmasın diye).
    public InposResult SetKeys(InposDeviceSettings s, bool block) => Connection.Execute(s, (ctx, timeout) =>
    {
        // Login and any required Z report happen before the key lock changes.
        var prep = EnsureReady(ctx, timeout);
        if (!prep.Success) return prep;
        // Bazı EruSDK sürümlerinde BlockEcrKeys(timeout) şeklinde alır; yoksa argümansız.
        object err;
        try
        {
            // The call is first tried with no arguments; a MissingMethodException retries it with
            // the timeout as the only argument. Other exceptions are not caught here.
            err = block
                ? InposNative.Call(ctx, "BlockEcrKeys")
                : InposNative.Call(ctx, "UnblockEcrKeys");
        }
        catch (System.MissingMethodException)
        {
            err = block
                ? InposNative.Call(ctx, "BlockEcrKeys", timeout)
                : InposNative.Call(ctx, "UnblockEcrKeys", timeout);
        }
        if (!InposNative.IsNoError(ctx, err))
            return InposResult.Fail($"Tuşlar {(block ? "pasif" : "aktif")} yapılamadı: {InposNative.EnumName(err)}");
        // A short fixed pause after the key change before the result is returned.
        System.Threading.Thread.Sleep(300);
        return InposResult.Ok(block ? "ÖKC tuşları pasif yapıldı." : "ÖKC tuşları aktif yapıldı.");
    });

    // Cihazdaki tanımlı KDV kısımlarını oku (1-8). EruSDK SectionData(timeout, saleItem{section=n}).
    public (bool Success, string Message, List<(byte Section, string Name, decimal? VatRate)> Sections) ReadVatSections(InposDeviceSettings s)
    {
        // Filled inside the lambda and returned even when Execute fails, so callers can get a
        // partial or empty list with Success false.
        var sections = new List<(byte, string, decimal?)>();
        var result = Connection.Execute(s, (ctx, timeout) =>
        {
            // Exactly sections 1 to 8 are queried. Each one adds exactly one entry, and a failed
            // section adds "-" and a null rate.
            for (byte i = 1; i <= 8; i++)
            {
                try
                {
                    // The sale item is built by reflection from the context's type; its
                    // constructor takes a name string, and only its section field is set for the
                    // query.
                    var item = Activator.CreateInstance(ctx.SaleItemType, string.Empty)!;
                    ctx.SaleItemType.GetField("section")!.SetValue(item, i);
                    object?[] args = [timeout, item];
                    var err = InposNative.Invoke(ctx, "SectionData", args);
                    if (!InposNative.IsNoError(ctx, err))
                    {
                        sections.Add((i, "-", null));
                        continue;
                    }
                    // The device writes the filled item back into the argument array.
                    item = args[1]!;
                    // A null name field falls back to a generated label with the section number.
                    var name = Convert.ToString(ctx.SaleItemType.GetField("name")?.GetValue(item)) ?? $"Kısım {i}";
                    decimal? rate = null;
                    // The field names are tried in order with case ignored, and the first field
                    // that converts to decimal gives the rate. A field that throws on conversion
                    // is skipped.
                    foreach (var fieldName in new[] { "vatRate", "VatRate", "taxRate", "TaxRate", "kdvRate", "KdvRate" })
                    {
                        var f = ctx.SaleItemType.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
                        if (f is null) {continue;}
                        try
                        {
                            var raw = Convert.ToDecimal(f.GetValue(item), System.Globalization.CultureInfo.InvariantCulture);
                            // Values above 100 are read as hundredths. For example, a raw 1800
                            // becomes 18.00 and a raw 18 stays 18.
                            rate = raw > 100 ? Math.Round(raw / 100, 2) : raw;
                            break;
                        }
                        catch { }
                    }
                    sections.Add((i, name, rate));
                }
                catch { sections.Add((i, "-", null)); }
            }
            // Ok is returned whatever the per-section results were; failures show only as "-"
            // entries.
            return InposResult.Ok("INPOS kısım bilgileri okundu.");
        });
        return (result.Success, result.Message, sections);
    }

    /// <summary>
    /// Sends one complete fiscal sale and returns the receipt and Z numbers. Lines and payments are
    /// checked locally before the device is touched. Every failure path returns a failed result
    /// with a message, and most of them also write a Fiscal.log entry. When BlockKeysOnConnect is
    /// set, the device keys are released in the finally block on every exit.
    /// </summary>
    public InposSaleResult SendSale(InposDeviceSettings s, string? cashierName, IReadOnlyList<InposSaleLine> lines, IReadOnlyList<InposSalePay> payments, Action<string>? progress = null, CancellationToken ct = default)
    {
        // Progress goes to the optional callback and to Fiscal.log. A throwing callback is ignored
        // so it can't break the sale.
        void Step(string message)
        {
            try { progress?.Invoke(message); } catch { }
            InposNative.WriteLog("Fiscal.log", "STEP", message);
        }

        if (!s.Enabled) return InposSaleResult.Fail("INPOS entegrasyonu ayarlardan aktif değil.");
        // PrepareLines rounds amounts and resolves sections. It also refuses an empty line list,
        // so the item loop below always adds at least one item.
        var prepared = PrepareLines(s, lines);
        if (!prepared.Ok) return InposSaleResult.Fail(prepared.Message);

        // Only positive payments count toward the total, and only they are later sent. Zero and
        // negative amounts are skipped.
        decimal paidTotal = R2(payments.Where(p => p.Amount > 0).Sum(p => p.Amount));
        if (paidTotal <= 0m) return InposSaleResult.Fail("INPOS ödeme tutarı yok.");
        decimal netTotal = R2(prepared.Lines.Sum(l => l.Net));
        // A difference of up to 0.01 is accepted here. For example, lines of 99.99 against
        // payments of 100.00 pass, but 99.98 against 100.00 fails.
        if (Math.Abs(netTotal - paidTotal) > 0.01m)
            return InposSaleResult.Fail($"Toplam uyuşmazlığı: satır {netTotal:N2} TL, ödeme {paidTotal:N2} TL.");

        return Connection.ExecuteSale(s, (ctx, timeout) =>
        {
            // Set only just before the success return; the finally block reads it to decide
            // whether to close the device connection.
            bool success = false;
            try
            {
                Step("Bağlanıyor...");
                // The device is initialized on every sale, before keys, cashier and sale state are
                // handled.
                var init = InitializeDevice(ctx, s, timeout);
                if (!InposNative.IsNoError(ctx, init))
                    return InposSaleResult.Fail(InposNative.ConnectionErrorMessage(s, "Initialize", init));

                // The lock is taken before any sale command, and it is released in the finally
                // block whatever the outcome.
                if (s.BlockKeysOnConnect)
                {
                    object blk;
                    try { blk = InposNative.Call(ctx, "BlockEcrKeys"); }
                    catch (MissingMethodException) { blk = InposNative.Call(ctx, "BlockEcrKeys", timeout); }
                    if (!InposNative.IsNoError(ctx, blk))
                        return InposSaleResult.Fail($"INPOS tuş kilidi hatası: {InposNative.EnumName(blk)}");
                }

                // A blank cashier name is replaced by "EKO"; other names are trimmed.
                var cn = InposNative.Call(ctx, "SetCashierName", timeout, string.IsNullOrWhiteSpace(cashierName) ? "EKO" : cashierName.Trim());
                if (!InposNative.IsNoError(ctx, cn))
                    return InposSaleResult.Fail($"INPOS kasiyer adı ayarlanamadı: {InposNative.EnumName(cn)}");

                Step("Satış hazırlanıyor...");
                var prepare = PrepareSale(ctx, timeout, s);
                if (!prepare.Success)
                {
                    InposNative.WriteLog("Fiscal.log", "PREPARE_FAIL", prepare.Message);
                    return InposSaleResult.Fail(prepare.Message);
                }

                // PrepareSale can leave the device in a sale that is not yet ready for input, so
                // this waits until the device is ready for the first item.
                var ready = WaitInputReady(ctx, timeout, "Satış");
                if (!ready.Success)
                {
                    InposNative.WriteLog("Fiscal.log", "INPUT_READY_FAIL", ready.Message);
                    return ready;
                }

                Step("Kalemler yazılıyor...");
                uint itemCount = 0;
                decimal deviceTotal = 0m;
                int sent = 0;
                foreach (var line in prepared.Lines)
                {
                    // Cancellation is checked only between items. After the first item has been
                    // sent, a cancellation raises an exception that is caught below as a failure.
                    ct.ThrowIfCancellationRequested();
                    sent++;
                    var item = AddItem(ctx, timeout, line);
                    if (!item.Success)
                    {
                        InposNative.WriteLog("Fiscal.log", "ADD_ITEM_FAIL", $"Kalem={line.LineNo} {line.Name}: {item.Message}");
                        return InposSaleResult.Fail(item.Message);
                    }

                    // Each AddItem returns the device's running totals, so after the loop these
                    // hold the device's figures after the last item.
                    itemCount = item.Count;
                    deviceTotal = item.ToPay;
                }
                // The device's item count must equal the number of prepared lines before any
                // payment is sent.
                bool itemCountOk = itemCount == (uint)prepared.Lines.Count;
                if (!itemCountOk)
                {
                    string msg = $"INPOS kalem sayısı doğrulanamadı. Eko={prepared.Lines.Count}, INPOS={itemCount}. Ödeme gönderilmedi.";
                    InposNative.WriteLog("Fiscal.log", "ITEM_COUNT_MISMATCH", msg);
                    return InposSaleResult.Fail(msg);
                }
                // The device total must match the local net total to the cent. Unlike the earlier
                // payment check, no 0.01 tolerance applies here.
                if (R2(deviceTotal - netTotal) != 0m)
                {
                    string msg = $"Ekran toplamı ile ÖKC toplamı uyuşmuyor. Eko={netTotal:N2} TL, INPOS={deviceTotal:N2} TL. Ödeme gönderilmedi.";
                    InposNative.WriteLog("Fiscal.log", "TOTAL_MISMATCH", msg);
                    return InposSaleResult.Fail(msg);
                }

                // Any positive payment whose method needs a card wait makes hasCard true. This
                // turns on the card approval step and the shorter card budget in WaitSaleEnd.
                bool hasCard = false;
                foreach (var p in payments.Where(p => p.Amount > 0))
                {
                    // Payments go to the device in the caller's order. A failed payment stops the
                    // loop, and earlier payments stay on the device.
                    if (NeedsCardWait(p.Method)) hasCard = true;
                    Step(NeedsCardWait(p.Method) ? "Kart bekleniyor..." : "Ödeme yazılıyor...");
                    var pay = AddPayment(ctx, timeout, p.Method, p.Amount);
                    if (!pay.Success)
                    {
                        InposNative.WriteLog("Fiscal.log", "ADD_PAYMENT_FAIL", pay.Message);
                        return pay;
                    }
                }

                if (hasCard)
                {
                    // WaitCardApproval runs once, after all payments, not after each card payment.
                    var card = WaitCardApproval(ctx, timeout);
                    if (!card.Success)
                    {
                        InposNative.WriteLog("Fiscal.log", "CARD_WAIT_FAIL", card.Message);
                        return card;
                    }
                }

                Step("Fiş kapatılıyor...");
                object ecrPre = Enum.ToObject(ctx.EcrStateType, 0);
                object salePre = Enum.ToObject(ctx.SaleStateType, 0);
                object? endPayment = null;
                var preErr = InposNative.GetEcrSaleState(ctx, timeout, ref ecrPre, ref salePre);
                // A device already at the main menu has closed the receipt itself. EndSale is
                // skipped, and endPayment stays null, so WaitSaleEnd will not retry EndSale.
                if (InposNative.IsNoError(ctx, preErr) && IsMainMenu(ctx, ecrPre))
                {
                    InposNative.WriteLog("Fiscal.log", "END_SALE_SKIPPED", "Cihaz satışı zaten kapatmış.");
                }
                else
                {
                    // EndSale gets the payment type of the last positive payment.
                    var lastPay = payments.LastOrDefault(p => p.Amount > 0);
                    endPayment = lastPay is null ? null : MapPayment(ctx.PaymentTypeType, lastPay.Method);
                    if (endPayment == null)
                    {
                        var fail = $"EndSale ödeme tipi eşlenemedi: {lastPay?.Method}";
                        InposNative.WriteLog("Fiscal.log", "END_SALE_FAIL", fail);
                        return InposSaleResult.Fail(fail);
                    }
                    var end = InposNative.Call(ctx, "EndSale", endPayment);
                    // An EndSale error is tolerated when a fresh state read shows the main menu or
                    // a finalized sale; otherwise the sale fails here.
                    if (!InposNative.IsNoError(ctx, end))
                    {
                        object ecrChk = Enum.ToObject(ctx.EcrStateType, 0);
                        object saleChk = Enum.ToObject(ctx.SaleStateType, 0);
                        var chkErr = InposNative.GetEcrSaleState(ctx, timeout, ref ecrChk, ref saleChk);
                        if (InposNative.IsNoError(ctx, chkErr) && (IsMainMenu(ctx, ecrChk) || IsFinalized(ctx, saleChk)))
                        {
                            InposNative.WriteLog("Fiscal.log", "END_SALE_ALREADY_CLOSED", $"Cihaz kapatmış: {InposNative.EnumName(end)}");
                        }
                        else
                        {
                            var fail = $"INPOS fiş kapatılamadı: {InposNative.EnumName(end)}";
                            InposNative.WriteLog("Fiscal.log", "END_SALE_FAIL", fail);
                            return InposSaleResult.Fail(fail);
                        }
                    }
                }

                // The wait still runs after EndSale, so success requires the device to report the
                // main menu or a finalized sale.
                var done = WaitSaleEnd(ctx, timeout, hasCard, endPayment);
                if (!done.Success)
                {
                    InposNative.WriteLog("Fiscal.log", "WAIT_END_FAIL", done.Message);
                    return done;
                }

                // Receipt numbers are read best-effort. They can be 0 even on the success path.
                ReadReceipt(ctx, timeout, out uint rno, out uint zno);
                InposNative.WriteLog("Fiscal.log", "SALE_OK", $"ReceiptNo={rno} ZNo={zno} Net={netTotal:N2}");
                success = true;
                return InposSaleResult.Ok(rno, zno);
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation from the item loop, is logged in full to
                // Error.log and turned into a failed result.
                InposNative.WriteLog("Error.log", "SALE_EXCEPTION", ex.ToString());
                return InposSaleResult.Fail($"INPOS işlem hatası: {ex.Message}");
            }
            finally
            {
                // Releasing keys is best-effort. The no-argument form is tried first, as in
                // SetKeys, and any other exception is swallowed.
                if (s.BlockKeysOnConnect)
                {
                    try
                    {
                        object uerr;
                        try { uerr = InposNative.Call(ctx, "UnblockEcrKeys"); }
                        catch (MissingMethodException) { uerr = InposNative.Call(ctx, "UnblockEcrKeys", timeout); }
                        InposNative.WriteLog("Fiscal.log", "KEYS_RELEASED", InposNative.EnumName(uerr));
                    }
                    catch { }
                }
                // The device connection is closed only when the sale did not reach success; a
                // successful sale leaves it open.
                if (!success) InposNative.CloseWithTimeout(ctx, "SEND_SALE_CLOSE");
            }
        });
    }

    (bool Ok, string Message, List<FiscalLine> Lines) PrepareLines(InposDeviceSettings s, IReadOnlyList<InposSaleLine> lines)
    {
        // Errors are collected across all lines, so one message lists every problem, one per line.
        var errors = new List<string>();
        var prepared = new List<FiscalLine>();
        int line = 0;
        foreach (var src in lines)
        {
            line++;
            string name = (src.Name ?? string.Empty).Trim();
            // Names are trimmed and cut to 48 characters.
            if (name.Length > 48) name = name[..48];
            decimal qty = R3(src.Quantity);
            decimal unitPrice = R2(src.UnitPrice);
            decimal discount = R2(src.Discount);
            // Gross and net are rounded separately. For example, a quantity of 1.2345 becomes
            // 1.235, at a unit price of 10.00 the gross is 12.35, and a discount of 0.35 gives a
            // net of 12.00 with multiplier 1235.
            decimal gross = R2(qty * unitPrice);
            decimal net = R2(gross - discount);
            // This uses the default midpoint rule, unlike the other roundings. TrySection rounds
            // the rate again to two places.
            decimal rate = Math.Round(src.TaxRate, 2);
            byte section;
            string group;
            // An explicit section from 1 to 99 overrides the VAT mapping and leaves the group
            // empty. Otherwise the rate must map through TrySection.
            if (src.Section is >= 1 and <= 99) { section = src.Section.Value; group = string.Empty; }
            else if (!TrySection(s, rate, out section, out group))
            { errors.Add($"Kalem {line} ({name}): %{rate:0.##} için INPOS kısım eşleşmiyor. Ayarlar → ÖKC'den kısım tanımlayın."); continue; }
            if (string.IsNullOrWhiteSpace(name)) errors.Add($"Kalem {line}: Ürün adı boş.");
            if (discount < 0) errors.Add($"Kalem {line} ({name}): İndirim negatif.");
            // A discount larger than the gross would make the line net negative.
            if (discount > gross) errors.Add($"Kalem {line} ({name}): İndirim satırı aşıyor.");
            uint mult = Multiplier(qty);
            if (mult == 0) errors.Add($"Kalem {line} ({name}): miktar çarpanı oluşturulamadı.");
            // A missing barcode becomes an empty string.
            prepared.Add(new FiscalLine(line, (src.Barcode ?? string.Empty).Trim(), name, qty, unitPrice, mult, rate, group, section, gross, discount, net));
        }
        // An empty input list is itself an error. A list whose lines were all skipped already has
        // errors, so this message is not added.
        if (prepared.Count == 0 && errors.Count == 0) errors.Add("INPOS'a gönderilecek satır yok.");
        // The prepared lines are returned even on failure; SendSale only uses them when Ok is
        // true.
        return errors.Count == 0
            ? (true, string.Empty, prepared)
            : (false, "INPOS mali kontrol başarısız:\n" + string.Join("\n", errors), prepared);
    }

    /// <summary>
    /// ApplicationNo is raised to at least 1, a null serial becomes empty, a null IP falls back to
    /// the loopback address, and the port is clamped to 1 through 65535 before Initialize is
    /// called.
    /// </summary>
    static object InitializeDevice(InposContext ctx, InposDeviceSettings s, uint timeout)
        => InposNative.Call(ctx, "Initialize",
            (uint)Math.Max(s.ApplicationNo, 1),
            s.SerialNo ?? string.Empty,
            s.IpAddress ?? "127.0.0.1",
            (ushort)Math.Clamp(s.Port, 1, ushort.MaxValue),
            timeout);

    static bool Is(Type t, object? v, string name) => InposNative.IsEnumValue(t, v, name);

    /// <summary>
    /// True only when the ECR state is Sale or SaleWithInvoice. whyNot holds the reason otherwise,
    /// including a failed state read.
    /// </summary>
    static bool InSale(InposContext ctx, uint timeout, out string whyNot)
    {
        whyNot = string.Empty;
        var ecr = InposNative.GetEcrState(ctx, timeout, out var e1);
        if (!InposNative.IsNoError(ctx, e1)) { whyNot = "Yazarkasa durumu alınamadı."; return false; }
        if (!InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrSale")
            && !InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrSaleWithInvoice"))
        { whyNot = "INPOS üzerinde açık satış görünmüyor."; return false; }
        return true;
    }

    /// <summary>
    /// Brings the device out of login and required Z report states before an operation. Any other
    /// state is returned as Ok("Hazır") without further checks.
    /// </summary>
    InposResult EnsureReady(InposContext ctx, uint timeout)
    {
        var ecr = InposNative.GetEcrState(ctx, timeout, out var e1);
        if (!InposNative.IsNoError(ctx, e1))
            return InposResult.Fail($"INPOS durum alınamadı: {InposNative.EnumName(e1)}");

        if (InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrLogin"))
        {
            var le = InposNative.Call(ctx, "Login", timeout);
            if (!InposNative.IsNoError(ctx, le))
                return InposResult.Fail($"INPOS login hatası: {InposNative.EnumName(le)}");
        }

        // The state is read again because Login can change it.
        var ecrState = InposNative.GetEcrState(ctx, timeout, out var e2);
        if (InposNative.IsEnumValue(ctx.EcrStateType, ecrState, "InposEcrZReportRequired"))
        {
            var ze = InposNative.Call(ctx, "ZReport");
            if (!InposNative.IsNoError(ctx, ze))
                return InposResult.Fail($"INPOS Z raporu hatası: {InposNative.EnumName(ze)}");
            // A fixed one second pause lets the device finish the Z report before the caller goes
            // on.
            System.Threading.Thread.Sleep(1000);
        }

        return InposResult.Ok("Hazır");
    }

    /// <summary>
    /// Polls the ECR state up to 40 times, 250 ms apart, which is about 10 s plus call time. It
    /// stops early on a read error or on main menu, idle or sale states. It never reports which of
    /// these happened.
    /// </summary>
    static void WaitSettle(InposContext ctx, uint timeout)
    {
        for (int i = 0; i < 40; i++)
        {
            var ecr = InposNative.GetEcrState(ctx, timeout, out var e);
            if (!InposNative.IsNoError(ctx, e)) return;
            if (InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrMainMenu")
                || InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrIdle")
                || InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrSale"))
                return;
            System.Threading.Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Drives the device from its current state to an open sale. It waits out NotUsable,
    /// initializes, logs in and runs a required Z report as needed. It refuses a device that
    /// already has an open receipt, and it starts a new sale only from the main menu.
    /// </summary>
    InposSaleResult PrepareSale(InposContext ctx, uint timeout, InposDeviceSettings s)
    {
        // SafeEcr turns an exception into an error value, so a broken connection ends as a failed
        // result instead of an exception.
        object ecr = SafeEcr(ctx, timeout, out var e1, "PREPARE");
        InposNative.WriteLog("Fiscal.log", "PREPARE_ECR_STATE", $"EcrState={InposNative.EnumName(ecr)} Hata={InposNative.EnumName(e1)}");
        if (!InposNative.IsNoError(ctx, e1))
            return InposSaleResult.Fail("INPOS bağlantısı yok; IP/port, ağ ve cihaz durumunu kontrol edin. Teknik: " + InposNative.EnumName(e1));
        // Up to 60 s is spent waiting for the device to leave NotUsable before any command is
        // sent.
        var usable = WaitUsableEcr(ctx, timeout, ref ecr, out e1);
        if (!usable.Success) return usable;

        if (Is(ctx.EcrStateType, ecr, "InposEcrInitialization"))
        {
            var init = InitializeDevice(ctx, s, timeout);
            if (!InposNative.IsNoError(ctx, init)) return InposSaleResult.Fail($"INPOS initialize hatası: {InposNative.EnumName(init)}");
            ecr = SafeEcr(ctx, timeout, out e1, "PREPARE_AFTER_INIT");
            if (!InposNative.IsNoError(ctx, e1)) return InposSaleResult.Fail($"INPOS initialize sonrası durum alınamadı: {InposNative.EnumName(e1)}");
        }

        if (Is(ctx.EcrStateType, ecr, "InposEcrLogin"))
        {
            // Login goes through ReconnectCall, so an exception gets one close, reinitialize and
            // retry.
            var login = ReconnectCall(ctx, timeout, s, "Login", timeout);
            InposNative.WriteLog("Fiscal.log", "PREPARE_LOGIN", InposNative.EnumName(login));
            if (!InposNative.IsNoError(ctx, login)) return InposSaleResult.Fail($"INPOS login hatası: {InposNative.EnumName(login)}");
            ecr = SafeEcr(ctx, timeout, out e1, "PREPARE_AFTER_LOGIN");
            if (!InposNative.IsNoError(ctx, e1)) return InposSaleResult.Fail($"INPOS login sonrası durum alınamadı: {InposNative.EnumName(e1)}");
        }

        if (Is(ctx.EcrStateType, ecr, "InposEcrZReportRequired"))
        {
            var z = InposNative.Call(ctx, "ZReport");
            if (!InposNative.IsNoError(ctx, z))
                return InposSaleResult.Fail($"INPOS zorunlu Z raporu alınamadı: {InposNative.EnumName(z)}. Z raporunu cihazdan alıp tekrar deneyin.");
            // After the Z report the state is polled again. A device still asking for a Z report
            // fails without starting a sale.
            usable = WaitUsableEcr(ctx, timeout, ref ecr, out e1);
            if (!usable.Success) return usable;
            if (Is(ctx.EcrStateType, ecr, "InposEcrZReportRequired"))
                return InposSaleResult.Fail("INPOS Z raporu alınması gerekiyor. Cihazdan Z raporunu tamamlayın; yeni satış gönderilmedi.");
        }

        // The state is read fresh here because each branch above may have changed it.
        ecr = SafeEcr(ctx, timeout, out e1, "PREPARE_PRE_SALE");
        if (!InposNative.IsNoError(ctx, e1)) return InposSaleResult.Fail($"INPOS satış öncesi durum alınamadı: {InposNative.EnumName(e1)}");

        // An open sale found here existed before this call, so it is reported with its receipt
        // number, Z number and totals instead of being reused or cancelled.
        if (Is(ctx.EcrStateType, ecr, "InposEcrSale") || Is(ctx.EcrStateType, ecr, "InposEcrSaleWithInvoice"))
        {
            // Önceki uygulama mali işlem yarıda kaldıysa cihazda açık fiş olabilir. Ödeme alınmış
            // olabileceği için otomatik iptal ticari/fiş veri bütünlüğü açısından güvenli değil.
            Snapshot(ctx, timeout, out uint rno, out uint z, out string totalsText);
            return InposSaleResult.Fail($"INPOS üzerinde açık fiş bulundu. Ödeme alınmış olabilir; fiş otomatik iptal edilmedi. " +
                                        $"ECR: {InposNative.EnumName(ecr)}, fiş: {rno}, Z: {z}, veri: {totalsText}. " +
                                        "Önce Ayarlar → ÖKC'den 'Açık Fişi İptal' ile kapatın veya cihazdan tamamlayın.");
        }

        // StartSale runs only from the main menu; every other state not handled above is refused.
        if (Is(ctx.EcrStateType, ecr, "InposEcrMainMenu"))
        {
            var start = ReconnectCall(ctx, timeout, s, "StartSale", timeout);
            InposNative.WriteLog("Fiscal.log", "START_SALE_RESULT", InposNative.EnumName(start));
            if (!InposNative.IsNoError(ctx, start))
                return InposSaleResult.Fail($"INPOS satış başlatılamadı: {InposNative.EnumName(start)}");
        }
        else if (!Is(ctx.EcrStateType, ecr, "InposEcrSale") && !Is(ctx.EcrStateType, ecr, "InposEcrSaleWithInvoice"))
        {
            return InposSaleResult.Fail($"INPOS satışa uygun değil. ECR durumu: {InposNative.EnumName(ecr)}");
        }
        // The zero receipt and Z numbers are placeholders; callers check only Success.
        return InposSaleResult.Ok(0, 0);
    }

    /// <summary>
    /// On an exception, the error out value is the exception itself and the state is the enum's
    /// zero member. The exception is written to Error.log under the tag given by the caller.
    /// </summary>
    static object SafeEcr(InposContext ctx, uint timeout, out object error, string tag)
    {
        try { return InposNative.GetEcrState(ctx, timeout, out error); }
        catch (Exception ex) { error = ex; InposNative.WriteLog("Error.log", $"{tag}_ECR_EXCEPTION", ex.ToString()); return Enum.ToObject(ctx.EcrStateType, 0); }
    }

    /// <summary>
    /// Polls every 500 ms for up to 60 s while the ECR state is NotUsable. A read error ends the
    /// wait at once, and the last state read is returned through ecr.
    /// </summary>
    InposSaleResult WaitUsableEcr(InposContext ctx, uint timeout, ref object ecr, out object error)
    {
        error = Enum.ToObject(ctx.ErrorType, 0);
        var limitRead = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < limitRead)
        {
            ecr = SafeEcr(ctx, timeout, out error, "USABLE_WAIT");
            if (!InposNative.IsNoError(ctx, error)) return InposSaleResult.Fail($"INPOS durum alınamadı: {InposNative.EnumName(error)}");
            if (!Is(ctx.EcrStateType, ecr, "InposEcrNotUsable")) return InposSaleResult.Ok(0, 0);
            Thread.Sleep(500);
        }
        return InposSaleResult.Fail("INPOS cihazı komut kabul etmiyor (slip/rapor/kağıt?). Cihaz ekranını kontrol edin.");
    }

    /// <summary>
    /// Retries the call once, and only when it threw and ctx.Settings is set. The device is closed
    /// and initialized again first. If initialization reports an error, the original exception is
    /// rethrown, and an exception from the retry propagates to the caller.
    /// </summary>
    static object ReconnectCall(InposContext ctx, uint timeout, InposDeviceSettings s, string method, params object?[] args)
    {
        try { return InposNative.Call(ctx, method, args); }
        catch (Exception) when (ctx.Settings is not null)
        {
            InposNative.CloseWithTimeout(ctx, "RECONNECT_CALL");
            var init = InitializeDevice(ctx, s, timeout);
            if (!InposNative.IsNoError(ctx, init)) throw;
            return InposNative.Call(ctx, method, args);
        }
    }

    /// <summary>
    /// Best-effort summary for the open receipt error message. Every value stays 0 or empty when
    /// the totals read fails or throws.
    /// </summary>
    static void Snapshot(InposContext ctx, uint timeout, out uint receiptNo, out uint zNo, out string totalsText)
    {
        receiptNo = 0; zNo = 0; totalsText = string.Empty;
        try
        {
            if (TryTotals(ctx, timeout, out _, out var total, out var toPay))
            {
                receiptNo = ctx.CurrentReceiptNo;
                zNo = ctx.CurrentZNo;
                totalsText = $"Toplam={total:N2} Kalan={toPay:N2}";
            }
        }
        catch { }
    }

    /// <summary>
    /// Waits until the ECR is in a sale state and the sale is waiting for input. The total limit is
    /// at least 20 s or four times the timeout, so a 3000 ms timeout gives 20 s and an 8000 ms
    /// timeout gives 32 s.
    /// </summary>
    InposSaleResult WaitInputReady(InposContext ctx, uint timeout, string operation)
    {
        var limit = DateTime.UtcNow.AddMilliseconds(Math.Max(timeout * 4, 20000));
        // Each state read uses the timeout clamped to 700 to 1500 ms, so a 3000 ms timeout reads
        // with 1500 ms.
        uint wait = (uint)Math.Clamp((int)timeout, 700, 1500);
        while (DateTime.UtcNow < limit)
        {
            // A failed read ends the wait at once; only a wrong state is retried, every 250 ms.
            var ecr = InposNative.GetEcrState(ctx, wait, out var e1);
            if (!InposNative.IsNoError(ctx, e1))
                return InposSaleResult.Fail($"{operation} öncesi INPOS durum okunamadı: {InposNative.EnumName(e1)}");

            var sale = InposNative.GetSaleState(ctx, wait, out var e2);
            if (!InposNative.IsNoError(ctx, e2))
                return InposSaleResult.Fail($"{operation} öncesi satış durumu okunamadı: {InposNative.EnumName(e2)}");

            if ((InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrSale")
                 || InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrSaleWithInvoice"))
                && InposNative.IsEnumValue(ctx.SaleStateType, sale, "InposSaleWaitingForInput"))
                return InposSaleResult.Ok(0, 0);

            Thread.Sleep(250);
        }
        return InposSaleResult.Fail($"{operation} çalıştırılamaz. INPOS satış girişine hazır değil; cihaz ekranını kontrol edin.");
    }

    (bool Success, string Message, uint Count, decimal TotalAmount, decimal ToPay) AddItem(InposContext ctx, uint timeout, FiscalLine line)
    {
        // Each item waits for input readiness first, because the device may still be processing
        // the previous item.
        var ready = WaitInputReady(ctx, timeout, "AddSaleItem");
        if (!ready.Success) return (false, ready.Message, 0, 0, 0);

        // The sale item is built by reflection with the line name in its constructor. Prices go in
        // minor units, the quantity goes as the thousandths multiplier, and the discount is sent
        // only as an amount with the rate fixed at 0.
        var item = Activator.CreateInstance(ctx.SaleItemType, line.Name)!;
        ctx.SaleItemType.GetField("unitPrice")!.SetValue(item, InposNative.ToMinor(line.UnitPrice));
        ctx.SaleItemType.GetField("multiplier")!.SetValue(item, line.Multiplier);
        ctx.SaleItemType.GetField("discountRate")!.SetValue(item, 0);
        ctx.SaleItemType.GetField("discountAmount")!.SetValue(item, InposNative.ToMinor(line.Discount));
        ctx.SaleItemType.GetField("section")!.SetValue(item, line.Section);
        ctx.SaleItemType.GetField("unit")!.SetValue(item, Enum.Parse(ctx.UnitType, "Quantity"));

        // The totals object is passed in the argument array and read back from it after the call,
        // because the device fills it.
        object totals = Activator.CreateInstance(ctx.SaleTotalsType, 0u)!;
        object?[] args = [timeout, item, totals];
        var err = InposNative.Invoke(ctx, "AddSaleItem", args);
        totals = args[2]!;
        if (!InposNative.IsNoError(ctx, err))
            return (false, $"INPOS kalem ekleme hatası. Kalem {line.LineNo} - {line.Name}: {InposNative.EnumName(err)}", 0, 0, 0);

        // totalAmount and amountToPay are converted back from minor units. SendSale compares
        // amountToPay from the last item with the local net total.
        decimal deviceTotal = InposNative.FromMinor(InposNative.ReadUInt64(ctx.SaleTotalsType, totals, "totalAmount"));
        decimal toPay = InposNative.FromMinor(InposNative.ReadUInt64(ctx.SaleTotalsType, totals, "amountToPay"));
        uint count = InposNative.ReadUInt(ctx.SaleTotalsType, totals, "itemCount");
        InposNative.WriteLog("Fiscal.log", "ADD_ITEM_OK", $"Kalem={line.LineNo} {line.Name} Kısım={line.Section} CihazToplam={deviceTotal:N2} Kalan={toPay:N2} Adet={count}");
        return (true, string.Empty, count, deviceTotal, toPay);
    }

    /// <summary>
    /// Sends one payment in minor units. The method must map to a member of the device's payment
    /// enum, or the payment fails before any call.
    /// </summary>
    InposSaleResult AddPayment(InposContext ctx, uint timeout, string method, decimal amount)
    {
        var payType = MapPayment(ctx.PaymentTypeType, method);
        if (payType == null) return InposSaleResult.Fail($"INPOS desteklemeyen ödeme tipi: {method}");
        var minor = InposNative.ToMinor(amount);
        var err = InposNative.Call(ctx, "AddPayment", payType, minor);
        if (!InposNative.IsNoError(ctx, err))
            return InposSaleResult.Fail($"INPOS ödeme hatası ({method}): {InposNative.EnumName(err)}");
        InposNative.WriteLog("Payment.log", "PAYMENT_OK", $"{method} {amount:N2} → {payType}");
        return InposSaleResult.Ok(0, 0);
    }

    /// <summary>
    /// Polls the combined state every 500 ms for up to CardWaitMs. It stops on a cancel state, on
    /// an input state after an in-progress transaction with nothing left to pay, on the main menu,
    /// on a finalized sale, or on a read error.
    /// </summary>
    InposSaleResult WaitCardApproval(InposContext ctx, uint timeout)
    {
        var limitRead = DateTime.UtcNow.AddMilliseconds(CardWaitMs);
        // Each read waits at most 2000 ms, or less when the connection timeout is lower.
        uint waitRead = Math.Min(timeout, 2000);
        // Input state alone means nothing until the device has shown a transaction in progress.
        // Without this flag, the input state seen right after adding payments would be judged at
        // once.
        bool sawTransactionCompleted = false;
        while (DateTime.UtcNow < limitRead)
        {
            object ecr = Enum.ToObject(ctx.EcrStateType, 0);
            object sale = Enum.ToObject(ctx.SaleStateType, 0);
            var err = InposNative.GetEcrSaleState(ctx, waitRead, ref ecr, ref sale);
            if (!InposNative.IsNoError(ctx, err))
                return InposSaleResult.Fail($"Kart durum hatası: {InposNative.EnumName(err)}");
            if (InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrSaleWithCardPaymentCanceled"))
                return new InposSaleResult(false, "Kredi kartı işlemi yazarkasa üzerinden iptal edildi.", 0, 0);
            if (InposNative.IsEnumValue(ctx.SaleStateType, sale, "InposSaleWaitingForTransactionCompleted"))
            {
                sawTransactionCompleted = true;
            }
            else if (sawTransactionCompleted &&
                     InposNative.IsEnumValue(ctx.SaleStateType, sale, "InposSaleWaitingForInput"))
            {
                // After a card transaction has been seen in progress, a return to input state is
                // approval only if nothing is left to pay. For example, toPay 0.00 ends the wait
                // so the receipt can be closed. toPay 12.50 is treated as a declined or cancelled
                // card.
                if (TryTotals(ctx, waitRead, out _, out _, out var toPay) && toPay <= 0)
                {
                    return InposSaleResult.Ok(0, 0);
                }
                return InposSaleResult.Fail("Kredi kartı işlemi tamamlanamadı. Red/iptal/yetersiz bakiye olabilir.");
            }
            // The device may close the receipt itself after approval, and that also counts as
            // success.
            if (IsMainMenu(ctx, ecr) || IsFinalized(ctx, sale)) return InposSaleResult.Ok(0, 0);
            Thread.Sleep(500);
        }
        return InposSaleResult.Fail("Kart ödemesi beklenen sürede tamamlanmadı.");
    }

    /// <summary>
    /// Polls until the device shows the main menu or a finalized sale. The poll count and the
    /// deadline both limit the loop, and whichever runs out first ends it.
    /// </summary>
    InposSaleResult WaitSaleEnd(InposContext ctx, uint timeout, bool hasCard, object? endPayment = null)
    {
        var wait = hasCard ? TimeSpan.FromMilliseconds(CardWaitMs) : TimeSpan.FromMilliseconds(CashFinalizeWaitMs);
        var deadline = DateTime.UtcNow + wait;
        // The counts come out as 50 polls for card sales (25000/500) and 90 for cash (45000/500).
        // Each iteration also sleeps 500 ms.
        int maxTry = hasCard ? Math.Max(CardWaitMs / 500, 50) : Math.Max(CashFinalizeWaitMs / 500, 90);
        bool reEndTried = false;

        for (int i = 0; i < maxTry; i++)
        {
            if (DateTime.UtcNow >= deadline) break;

            object ecr = Enum.ToObject(ctx.EcrStateType, 0);
            object sale = Enum.ToObject(ctx.SaleStateType, 0);
            var err = InposNative.GetEcrSaleState(ctx, timeout, ref ecr, ref sale);
            if (!InposNative.IsNoError(ctx, err))
                return InposSaleResult.Fail($"INPOS satış bitiş durum hatası: {InposNative.EnumName(err)}");

            if (hasCard && InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrSaleWithCardPaymentCanceled"))
                return new InposSaleResult(false, "Kredi kartı işlemi yazarkasa üzerinden iptal edildi.", 0, 0);

            if (IsMainMenu(ctx, ecr) || IsFinalized(ctx, sale))
                return InposSaleResult.Ok(0, 0);

            // When EndSale was given a payment type and the device waits for input with nothing
            // left to pay, EndSale is sent once more. Its result is only logged, and polling
            // continues.
            if (!reEndTried && endPayment != null
                && InposNative.IsEnumValue(ctx.SaleStateType, sale, "InposSaleWaitingForInput")
                && TryTotals(ctx, timeout, out _, out _, out var toPay) && toPay <= 0)
            {
                reEndTried = true;
                var again = InposNative.Call(ctx, "EndSale", endPayment);
                InposNative.WriteLog("Fiscal.log", "END_SALE_RETRY", $"Satış-bekliyor + kalan 0, kapatma tekrarı: {InposNative.EnumName(again)}");
            }

            Thread.Sleep(500);
        }
        // A timeout without a card tells the operator not to resend the sale until the device is
        // back at the main menu.
        return InposSaleResult.Fail(hasCard
            ? "INPOS kart ödemesi beklenen sürede tamamlanmadı."
            : "INPOS fiş bitirme cevabı alınamadı. Cihaz ana menüye dönmeden satış tekrar gönderilmemeli.");
    }

    static bool IsMainMenu(InposContext ctx, object ecr) => InposNative.IsEnumValue(ctx.EcrStateType, ecr, "InposEcrMainMenu");
    static bool IsFinalized(InposContext ctx, object sale) => InposNative.IsEnumValue(ctx.SaleStateType, sale, "InposSaleDataFinalized");

    /// <summary>
    /// Reads the sale totals and current receipt through SaleState. It returns false on a device
    /// error or on any exception, with every out value 0.
    /// </summary>
    static bool TryTotals(InposContext ctx, uint timeout, out uint count, out decimal total, out decimal toPay)
    {
        count = 0; total = 0; toPay = 0;
        try
        {
            object sale = Enum.ToObject(ctx.SaleStateType, 0);
            object totals = Activator.CreateInstance(ctx.SaleTotalsType, 0u)!;
            // The receipt object starts with four zero values and is filled by the call.
            object receipt = Activator.CreateInstance(ctx.ReceiptType, 0u, 0u, 0u, 0u)!;
            object?[] args = [timeout, sale, totals, receipt];
            var err = InposNative.Invoke(ctx, "SaleState", args);
            if (!InposNative.IsNoError(ctx, err)) return false;
            uint receiptNo = InposNative.ReadUInt(ctx.ReceiptType, args[3], "receiptNo");
            uint z = InposNative.ReadUInt(ctx.ReceiptType, args[3], "zNo");
            // The context numbers are updated only when at least one value is nonzero, so a zero
            // read does not erase the last known receipt and Z numbers.
            if (receiptNo > 0 || z > 0)
            {
                ctx.CurrentReceiptNo = receiptNo;
                ctx.CurrentZNo = z;
            }
            count = InposNative.ReadUInt(ctx.SaleTotalsType, args[2], "itemCount");
            total = InposNative.FromMinor(InposNative.ReadUInt64(ctx.SaleTotalsType, args[2], "totalAmount"));
            toPay = InposNative.FromMinor(InposNative.ReadUInt64(ctx.SaleTotalsType, args[2], "amountToPay"));
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the receipt and Z numbers after a sale. It refreshes the context numbers with
    /// TryTotals, then asks ReceiptData for that receipt. When that yields zeros, the context
    /// values are used. On any failure or exception, both outputs stay 0.
    /// </summary>
    static void ReadReceipt(InposContext ctx, uint timeout, out uint receiptNo, out uint zNo)
    {
        receiptNo = 0; zNo = 0;
        try
        {
            if (!TryTotals(ctx, timeout, out _, out _, out _)) return;
            // ReceiptData is not asked when no receipt or Z number is known.
            if (ctx.CurrentReceiptNo == 0 && ctx.CurrentZNo == 0) return;
            object receipt = Activator.CreateInstance(ctx.ReceiptType, ctx.CurrentReceiptNo, ctx.CurrentZNo, 0u, 0u)!;
            // ReceiptData is tried up to 10 times, 200 ms apart, only while its error name
            // contains "InvalidArgument". Success or any other error ends the loop.
            for (int attempt = 1; attempt <= 10; attempt++)
            {
                receipt = Activator.CreateInstance(ctx.ReceiptType, ctx.CurrentReceiptNo, ctx.CurrentZNo, 0u, 0u)!;
                object totals = Activator.CreateInstance(ctx.SaleTotalsType, 0u)!;
                object?[] args = [timeout, receipt, totals];
                var err = InposNative.Invoke(ctx, "ReceiptData", args);
                receipt = args[1]!;
                if (InposNative.IsNoError(ctx, err)
                    || !InposNative.EnumName(err).Contains("InvalidArgument", StringComparison.OrdinalIgnoreCase))
                    break;
                System.Threading.Thread.Sleep(200);
            }
            // The receipt from the last attempt's argument array is read, whether that attempt
            // succeeded or not.
            receiptNo = Convert.ToUInt32(ctx.ReceiptType.GetField("receiptNo")!.GetValue(receipt) ?? 0u);
            zNo = Convert.ToUInt32(ctx.ReceiptType.GetField("zNo")!.GetValue(receipt) ?? 0u);
            if (receiptNo == 0 && zNo == 0)
            {
                receiptNo = ctx.CurrentReceiptNo;
                zNo = ctx.CurrentZNo;
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads the current sale state for CancelReceipt. The ECR state is read first and its result
    /// is discarded. Only the sale state error decides success, and an exception gives "Durum
    /// okunamadı." with the zero sale state.
    /// </summary>
    bool SaleInputState(InposContext ctx, uint timeout, out object saleState, out string whyNot)
    {
        whyNot = string.Empty;
        saleState = Enum.ToObject(ctx.SaleStateType, 0);
        try
        {
            InposNative.GetEcrState(ctx, timeout, out _);
            saleState = InposNative.GetSaleState(ctx, timeout, out var sErr);
            if (!InposNative.IsNoError(ctx, sErr)) { whyNot = "Satış durumu alınamadı."; return false; }
            return true;
        }
        catch { whyNot = "Durum okunamadı."; return false; }
    }
}
