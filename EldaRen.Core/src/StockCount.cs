/*
 * Models stock count documents that move from open to finalized, and batches that group counts
 * under a batch number and a finalize time.
 */
namespace EldaRen.Core;

public sealed class StockCountBatch
{
    public int Id { get; set; }
    public string BatchNumber { get; set; } = string.Empty;
    public DateTime FinalizedAt { get; set; }
    public string? Username { get; set; }
    /// <summary>
    /// The batch's count numbers are kept as one nullable string, next to the BatchId link on each
    /// count.
    /// </summary>
    public string? CountNumbers { get; set; }
}

public sealed class StockCount
{
    public int Id { get; set; }
    public string CountNumber { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }

    /// <summary>OPEN (Devam eden) / FINALIZED (Kesinleşmiş).</summary>
    public string Status { get; set; } = "OPEN";

    public string? Description { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? FinalizedAt { get; set; }
    public int? BatchId { get; set; }
public List<StockCountItem> Items { get; set; } = new();
}
