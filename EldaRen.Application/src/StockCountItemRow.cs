/*
 * Immutable line of a stock count carrying product identity, unit, prices, on-hand and counted
 * quantities.
 */
namespace EldaRen.Application;

public sealed record StockCountItemRow(
    int ItemId,
    int ProductId,
    string Code,
    string Name,
    string UnitCode,
    decimal SalePrice,
    decimal BuyPrice,
    decimal OnHand,
    decimal Counted);
