namespace EldaRen.Core;

/// <summary>
/// Cari ekranındaki "Limit Yükle" işlemlerinin hareketi (satış/cari hareketinden ayrı).
/// </summary>
public sealed class CustomerLimitMove
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public DateTime OccurredAt { get; set; }

    /// <summary>YUKLEME veya IADE.</summary>
    public string Kind { get; set; } = "YUKLEME";

    public decimal Amount { get; set; }

    /// <summary>
    /// Unlike CustomerTransaction, no default category is set, so an unset value stays empty.
    /// </summary>
    public string ReferenceType { get; set; } = string.Empty;

    public string? ReferenceNo { get; set; }
    public string? Description { get; set; }

    public Customer Customer { get; set; } = null!;
}
