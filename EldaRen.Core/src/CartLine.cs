/*
 * One cart row priced tax-inclusive, as CalculateCart and LineGross read it.
 */
namespace EldaRen.Core;

public sealed record CartLine(
    decimal Quantity,
    decimal UnitPrice,
    decimal TaxRatePercent,
    decimal DiscountAmount = 0m);
