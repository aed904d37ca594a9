/*
 * Models a limit voucher as a header with total, user and note, holding line items that each
 * assign an amount to one customer.
 */
namespace EldaRen.Core;

public sealed class CustomerLimitVoucher
{
    public int Id { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }
    public string? Username { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Note { get; set; }

    public List<CustomerLimitItem> Items { get; set; } = new();
}

public sealed class CustomerLimitItem
{
    public int Id { get; set; }
    public int VoucherId { get; set; }
    public int CustomerId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// The customer name is stored on the line itself, alongside CustomerId.
    /// </summary>
    public string CustomerName { get; set; } = string.Empty;

    public CustomerLimitVoucher Voucher { get; set; } = null!;
}
