/*
 * Holds a stored end-of-day summary for one day: sale, cancellation and return counts, plus gross,
 * discount, tax and grand totals split by payment kind, with who created it and when.
 */
namespace EldaRen.Core;

public sealed class DayEnd
{
    public int Id { get; set; }
    public DateTime Day { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public int SaleCount { get; set; }
    public int CancelledCount { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal CashTotal { get; set; }
    public decimal CardTotal { get; set; }
    public decimal OtherTotal { get; set; }
    public decimal CreditTotal { get; set; }
    public int ReturnCount { get; set; }
    public decimal ReturnTotal { get; set; }
    public decimal ChangeTotal { get; set; }
    public decimal CancelledTotal { get; set; }
    /// <summary>
    /// Both Z fields are nullable, so a day-end record can exist without a Z status or time.
    /// </summary>
    public string? ZStatus { get; set; }
    public DateTime? ZTakenAt { get; set; }
}
