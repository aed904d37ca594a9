/*
 * Sales records: a Sale header with its totals and status, its SaleItem lines and its Payment
 * rows, plus an optional Customer. Lines and payments point back to their sale through SaleId and
 * the Sale property.
 */
namespace EldaRen.Core;

public sealed class Sale
{
    public int Id { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }

    /// <summary>COMPLETED / CANCELLED / RETURN.</summary>
    public string Status { get; set; } = "COMPLETED";

    /// <summary>
    /// Nullable, so a sale can be made without a customer.
    /// </summary>
    public int? CustomerId { get; set; }
    public decimal GrossSubtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidTotal { get; set; }
    /// <summary>
    /// PaidTotal and ChangeTotal sit alongside GrandTotal, recording what was handed over and what
    /// was given back.
    /// </summary>
    public decimal ChangeTotal { get; set; }
    public string? FiscalDocumentNo { get; set; }
    public string? CancelReason { get; set; }

    public Customer? Customer { get; set; }
    public List<SaleItem> Items { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();
}

public sealed class SaleItem
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// Code, name and unit are stored on the line itself as well as ProductId.
    /// </summary>
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal UnitCost { get; set; }

    public Sale Sale { get; set; } = null!;
}

public sealed class Payment
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    public DateTime OccurredAt { get; set; }
    /// <summary>CASH / KART / VERESIYE ...</summary>
    public string Method { get; set; } = "CASH";
    public decimal Amount { get; set; }
    /// <summary>
    /// ReceivedAmount and ChangeAmount record the cash handed over and the change returned for this
    /// single payment.
    /// </summary>
    public decimal ReceivedAmount { get; set; }
    public decimal ChangeAmount { get; set; }
    /// <summary>
    /// Marks a payment that pays money back rather than taking it in.
    /// </summary>
    public bool IsRefund { get; set; }

    public Sale Sale { get; set; } = null!;
}
