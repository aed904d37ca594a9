/*
 * Result of CalculateCart: every amount is rounded to two decimals, and ChangeTotal and Remaining
 * are never negative.
 */
namespace EldaRen.Core;

public sealed record CartTotals(
    decimal GrossSubtotal,
    decimal CartDiscount,
    decimal TaxTotal,
    decimal NetTotal,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal ChangeTotal,
    decimal Remaining);
