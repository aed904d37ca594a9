namespace EldaRen.Devices;

/// <summary>
/// The neutral receipt payload from the cashier app: receipt number, time,
/// lines, payments, grand total and an optional customer name.
/// </summary>
public sealed record OkcReceipt(
    string ReceiptNumber,
    DateTime OccurredAt,
    IReadOnlyList<OkcReceiptLine> Lines,
    IReadOnlyList<OkcReceiptPayment> Payments,
    decimal GrandTotal,
    string? CustomerName = null);
