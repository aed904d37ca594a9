/*
 * Used when no fiscal device is configured. Every operation returns the same failed OkcResult,
 * telling the user to choose a device brand in settings, and ignores the settings, receipt, token
 * and progress arguments.
 */
namespace EldaRen.Devices;

/// <summary>ÖKC seçilmediğinde (marka YOK) kullanılan sürücü: hiçbir şey yazdırmaz.</summary>
public sealed class NullOkcService : IOkcService
{
    public string DriverName => "ÖKC yok";

    /// <summary>
    /// Builds a new, already completed task for each call, so callers can await it like a real
    /// device call.
    /// </summary>
    private static Task<OkcResult> None() =>
        Task.FromResult(new OkcResult(false, "ÖKC tanımlı değil. Ayarlar'dan cihaz markasını seçin."));

    public Task<OkcResult> TestConnectionAsync(OkcSettings settings, CancellationToken ct = default) => None();

    public Task<OkcResult> PrintReceiptAsync(OkcSettings settings, OkcReceipt receipt, CancellationToken ct = default, Action<string>? progress = null) => None();

    public Task<OkcResult> PrintEndOfDayAsync(OkcSettings settings, CancellationToken ct = default) => None();

    public Task<OkcResult> SetKeysAsync(OkcSettings settings, bool block, CancellationToken ct = default) => None();
}
