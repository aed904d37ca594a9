namespace EldaRen.Devices.Inpos;

/// <summary>Outcome of an inpos pass-through call.</summary>
public sealed record InposResult(bool Success, string Message)
{
    public static InposResult Ok(string message) => new(true, message);
    public static InposResult Fail(string message) => new(false, message);
}
/// <summary>Outcome of an INPOS sale attempt, including fiscal receipt data.</summary>
/// <param name="Success"><c>true</c> when the ECR is done with the operation (or no INPOS library is in use).</param>
/// <param name="Message">ECR response message or local error.</param>
/// <param name="ReceiptNo">ECR fiscal receipt number (receiptNo).</param>
/// <param name="ZNo">ECR fiscal Z number (zNo).</param>
public sealed record InposSaleResult(bool Success, string Message, uint ReceiptNo, uint ZNo)
{
    public static InposSaleResult Ok(uint receiptNo, uint zNo) => new(true, string.Empty, receiptNo, zNo);
    /// <summary>
    /// A failure always reports zero for both receipt and Z numbers.
    /// </summary>
    public static InposSaleResult Fail(string message) => new(false, message, 0, 0);
    /// <summary>
    /// Success is true with zero numbers. This cannot be told apart from Ok(0, 0), so callers can
    /// check the numbers for zero to see whether a fiscal receipt was actually made.
    /// </summary>
    public static InposSaleResult Skipped() => new(true, string.Empty, 0, 0);
}
