/*
 * Records one customer account entry whose Direction marks it as debit or credit, with a reference
 * type, an optional reference number and a link to the customer.
 */
namespace EldaRen.Core;

public sealed class CustomerTransaction
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public DateTime OccurredAt { get; set; }

    /// <summary>BORC = satış / borçlandırma, ALACAK = ödeme / iade.</summary>
    public string Direction { get; set; } = "BORC";

    /// <summary>SALE / PAYMENT / REFUND / ADJUSTMENT / OPENING.</summary>
    public string ReferenceType { get; set; } = string.Empty;

    public decimal Amount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? Description { get; set; }

    public Customer Customer { get; set; } = null!;
}
