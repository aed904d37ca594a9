/*
 * Immutable records for INPOS status snapshots, sale lines with an optional section, and payments.
 */
namespace EldaRen.Devices.Inpos;

public sealed record InposStatusSnapshot(bool Ok, string Ecr, string Sale, uint ItemCount, decimal Total, decimal ToPay, uint ReceiptNo, uint ZNo, string Message);
public sealed record InposSaleLine(string Name, string Barcode, decimal Quantity, decimal UnitPrice, decimal Discount, decimal TaxRate, byte? Section = null);
public sealed record InposSalePay(string Method, decimal Amount);
