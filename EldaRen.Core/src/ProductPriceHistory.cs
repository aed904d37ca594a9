/*
 * Logs a product's buy and sale prices at a point in time, the source of the change, an optional
 * referencing record and the user involved.
 */
namespace EldaRen.Core;

public sealed class ProductPriceHistory
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public DateTime OccurredAt { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal SalePrice { get; set; }

    /// <summary>Source: IMPORT / UI / CMD / EDIT.</summary>
    public string Source { get; set; } = string.Empty;

    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
    public string? Username { get; set; }

    public Product Product { get; set; } = null!;
}
