/*
 * Device driver contract: every operation takes its settings per call, supports cancellation and
 * returns an OkcResult, and receipt printing can also report progress text through an optional
 * callback.
 */
namespace EldaRen.Devices;

public interface IOkcService
{
    string DriverName { get; }

    Task<OkcResult> TestConnectionAsync(
        OkcSettings settings,
        CancellationToken ct = default);

    Task<OkcResult> PrintReceiptAsync(
        OkcSettings settings,
        OkcReceipt receipt,
        CancellationToken ct = default,
        Action<string>? progress = null);

    Task<OkcResult> PrintEndOfDayAsync(
        OkcSettings settings,
        CancellationToken ct = default);

    Task<OkcResult> SetKeysAsync(
        OkcSettings settings,
        bool block,
        CancellationToken ct = default);
}
