/*
 * One line of an invoice, tied to its Invoice through InvoiceId and the Invoice property. It holds
 * quantity, unit price, discount, tax and total amounts, plus the unit cost.
 */
namespace EldaRen.Core;

public sealed class InvoiceItem
{
    public int Id { get; set; }
    public int InvoiceId { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal UnitCost { get; set; }

    /// <summary>
    /// null! only silences nullable warnings; a newly constructed item holds null here until the
    /// property is set.
    /// </summary>
    public Invoice Invoice { get; set; } = null!;
}
