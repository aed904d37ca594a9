/*
 * Adapts the driver-neutral OKC calls to INPOS by creating a new InposFiscalService for each
 * operation, converting OkcSettings through Map and running the blocking device call on Task.Run.
 * Most methods simply copy the device result's success flag and message into an OkcResult with no
 * receipt number. Receipt printing is the one path with its own logic: it derives line discounts,
 * passes them through FiscalDiscount.Distribute, normalizes payments against the distributed total
 * and sends the sale under the FiscalTimeout watchdog. The class keeps no instance state.
 */
using EldaRen.Devices.Inpos;
using EldaRen.Infrastructure;

namespace EldaRen.Devices;

/// <summary>
/// INPOS ÖKC sürücüsü.
/// Watchdog ([FiscalTimeout]): cihaz cevap vermezse çağrı ~90 sn (kart ödemesinde 60) sonra
/// bağlantı kirli işaretlenir, sonucu bilinmeyen işlem olarak döner.
/// </summary>
public sealed class InposOkcService : IOkcService
{
    public string DriverName => "INPOS";

    private static InposDeviceSettings Map(OkcSettings s) => InposDeviceSettings.FromOkc(s);

    public Task<OkcResult> TestConnectionAsync(OkcSettings settings, CancellationToken ct = default)
        => InposTestAsync(settings, ct);

    /// <summary>
    /// The token given to Task.Run only stops the work from starting; once running, the device call
    /// itself never sees it.
    /// </summary>
    public Task<OkcResult> InposTestAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().TestConnection(Map(settings));
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    /// <summary>
    /// INPOS mali fişi: indirimler satırlara dağıtılır, ödemeler normalize edilir ve
    /// satış [InposFiscalService.SendSale] ile watchdog altında gönderilir.
    /// </summary>
    public Task<OkcResult> PrintReceiptAsync(OkcSettings settings, OkcReceipt receipt, CancellationToken ct = default,
        Action<string>? progress = null)
    {
        var task = Task.Run(() =>
        {
            var fiscal = new InposFiscalService();
            // The discount for each line is its gross minus its line total, rounded to two places
            // and never negative. For example, 3 × 10.00 with LineTotal 27.50 gives 2.50, while a
            // LineTotal of 31.00 gives 0.
            var raw = receipt.Lines.Select(l => new FiscalDiscount.In(l.Name, l.Quantity, l.UnitPrice,
                l.TaxRate, l.LineTotal,
                Math.Max(0, Math.Round(l.Quantity * l.UnitPrice - l.LineTotal, 2)), l.Barcode, l.Section));
            var distributed = FiscalDiscount.Distribute(raw, receipt.GrandTotal);
            var lines = distributed.Select(l => new InposSaleLine(
                l.Name, l.Barcode, l.Quantity, l.UnitPrice, l.LineDiscount, l.TaxRate, l.Section)).ToList();
            // Payments are checked against the sum of the distributed line totals, not
            // receipt.GrandTotal. For a total of 100, card 60 plus cash 50 becomes card 60 plus
            // cash 40; card 110 alone fails.
            var norm = FiscalPayments.Normalize(distributed.Sum(l => l.LineTotal),
                receipt.Payments.Select(p => new FiscalPayments.Pay(p.Method, p.Amount)));
            // Returning here means a rejected payment set never reaches the device.
            if (!norm.Ok) return new OkcResult(false, norm.Message, null);
            var sent = norm.Payments.Select(p => new InposSalePay(p.Method, p.Amount)).ToList();
            var r = fiscal.SendSale(Map(settings), settings.KasaNo, lines, sent, progress, ct);
            if (!r.Success)
                return new OkcResult(false, "INPOS fişi yazdırılamadı:\n" + r.Message, null);
            return new OkcResult(true,
                $"INPOS mali fişi yazdırıldı. FişNo={r.ReceiptNo} ZNo={r.ZNo}",
                r.ReceiptNo > 0 ? r.ReceiptNo.ToString() : receipt.ReceiptNumber);
        }, ct);
        // If the limit passes first, this callback's result is returned at once; the Task.Run work
        // is not cancelled by the watchdog and may still finish on the device afterwards.
        return FiscalTimeout.RunAsync(task, WatchdogLimit(receipt), () =>
        {
            // Cihaz cevap vermezse bağlantı kirli işaretlenir (bkz. InposFiscalService.PoisonConnection).
            InposFiscalService.PoisonConnection();
            FileLogger.Write("Okc", "watchdog", "Cihaz watchdog süresinde cevap vermedi; bağlantı kirli işaretlendi.");
            return new OkcResult(false,
                "Cihaz beklenen sürede cevap vermedi. Ödeme alınmış olabilir; cihazdan fiş durumunu kontrol etmeden tekrar göndermeyin.",
                null);
        });
    }

    /// <summary>
    /// Only positive card payments, as judged by OkcErrors.IsCardMethod, select the shorter limit,
    /// matching Normalize, which drops zero and negative amounts.
    /// </summary>
    private static TimeSpan WatchdogLimit(OkcReceipt receipt)
        => receipt.Payments.Any(p => p.Amount > 0 && OkcErrors.IsCardMethod(p.Method))
            ? TimeSpan.FromSeconds(60)
            : TimeSpan.FromSeconds(90);

    /// <summary>
    /// Sends the same ZReport command as InposZAsync.
    /// </summary>
    public Task<OkcResult> PrintEndOfDayAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().ZReport(Map(settings));
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    public Task<OkcResult> SetKeysAsync(OkcSettings settings, bool block, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().SetKeys(Map(settings), block);
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    public Task<OkcResult> InposCancelAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().CancelReceipt(Map(settings));
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    /// <summary>
    /// The amount and method are passed through as given, with no normalization and no watchdog.
    /// </summary>
    public Task<OkcResult> InposRetryCardAsync(OkcSettings settings, decimal amount, string method,
        CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().RetryCardPayment(Map(settings), amount, method);
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    /// <summary>
    /// Returns the device snapshot directly instead of wrapping it in an OkcResult.
    /// </summary>
    public Task<InposStatusSnapshot> InposQueryStatusAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() => new InposFiscalService().QueryStatus(Map(settings)), ct);

    public Task<OkcResult> InposLastReceiptAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().PrintLastReceipt(Map(settings));
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    public Task<OkcResult> InposXAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().XReport(Map(settings));
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    public Task<OkcResult> InposZAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().ZReport(Map(settings));
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    public Task<OkcResult> InposStatusAsync(OkcSettings settings, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var r = new InposFiscalService().CheckStatus(Map(settings));
            return new OkcResult(r.Success, r.Message, null);
        }, ct);

    /// <summary>
    /// Each call builds its own InposFiscalService, so there is nothing held here to release.
    /// </summary>
    public void Dispose()
    {
    }
}
