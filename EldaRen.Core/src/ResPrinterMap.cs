namespace EldaRen.Core;

/// <summary>
/// Bir restoran ürününün hangi yazıcıdan çıkacağı. Birden fazla yazıcıya eşlenebilir.
/// </summary>
public sealed class ResPrinterMap
{
    public int Id { get; set; }
    /// <summary>
    /// One row per product-printer pair, so a product sent to two printers has two rows.
    /// </summary>
    public int ProductId { get; set; }
    public int PrinterId { get; set; }
}
