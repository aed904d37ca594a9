/*
 * Describes a sales or purchase invoice header with its number, date, payment status, subtotal,
 * discount, tax and grand totals, and its line items.
 */
namespace EldaRen.Core;

public sealed class Invoice
{
    public int Id { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }

    /// <summary>Direction: SALES (Satış Faturası) / PURCHASE (Alış Faturası).</summary>
    public string Direction { get; set; } = "SALES";

    /// <summary>Status: OPEN (Açık) / PAID (Ödenmiş) / PARTIAL (Kısmi Ödendi).</summary>
    public string Status { get; set; } = "OPEN";

    /// <summary>
    /// Nullable, so an invoice need not be tied to a customer.
    /// </summary>
    public int? CustomerId { get; set; }
    public decimal GrossSubtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Description { get; set; }

    public Customer? Customer { get; set; }
    public List<InvoiceItem> Items { get; set; } = new();
}
