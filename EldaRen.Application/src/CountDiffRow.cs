/*
 * Immutable row pairing a product's on-hand and counted quantities with quantity and price-based
 * differences.
 */
namespace EldaRen.Application;

public sealed record CountDiffRow(
    string Code,
    string Name,
    decimal OnHand,
    decimal Counted,
    decimal DiffQty,
    decimal DiffSale,
    decimal DiffBuy);
