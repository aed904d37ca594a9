/*
 * Immutable record holding one numbered line's item, price, VAT and discount values.
 */
namespace EldaRen.Devices.Inpos;

/// <summary>
/// Nothing here computes or checks the totals, so callers supply Gross, Discount and Net.
/// </summary>
internal sealed record FiscalLine(
    int LineNo,
    string Barcode,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    uint Multiplier,
    decimal VatRate,
    string VatGroup,
    byte Section,
    decimal Gross,
    decimal Discount,
    decimal Net);
