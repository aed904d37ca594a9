/*
 * One product line of a stock count, holding the on-hand and counted quantities side by side, with
 * the product's code and name stored on the line.
 */
namespace EldaRen.Core;

public sealed class StockCountItem
{
    public int Id { get; set; }
    public int CountId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal OnHandQuantity { get; set; }
    public decimal CountedQuantity { get; set; }

    public StockCount Count { get; set; } = null!;
}
