/*
 * Groups three records: a stock movement that signs its quantity with a +1 or -1 direction and
 * snapshots the resulting balance and unit cost, a product's PLU assignment on a named scale, and
 * a locally cached license state with per-module active flags and expiry dates.
 */
namespace EldaRen.Core;

public sealed class StockMovement
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public DateTime OccurredAt { get; set; }

    /// <summary>Direction: +1 (Giriş) / -1 (Çıkış).</summary>
    public int Direction { get; set; }

    /// <summary>Type: SALE / PURCHASE / ADJUSTMENT / SALE_RETURN.</summary>
    public string Type { get; set; } = string.Empty;

    public decimal Quantity { get; set; }
    public decimal? BalanceAfter { get; set; } // snapshot: hareket sonrası bakiye
    public decimal UnitCost { get; set; } // o anki birim maliyet
    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
    public string? Note { get; set; }

    public Product Product { get; set; } = null!;
}

public sealed class ScaleProduct
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ScaleName { get; set; } = string.Empty;
    /// <summary>
    /// Plu identifies the product on the scale named by ScaleName.
    /// </summary>
    public int Plu { get; set; }
    public DateTime? LastSentAt { get; set; }

    public Product Product { get; set; } = null!;
}

public sealed class LicenseCacheEntry
{
    public int Id { get; set; }
    public string ProgramCode { get; set; } = "eldaren";
    public string ModuleCode { get; set; } = "eldaren_okc";
    public string Status { get; set; } = string.Empty;
    public string? LicenseType { get; set; }
    public DateTime? StartsAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? CustomerName { get; set; }
    public string? LicenseKey { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Stored as UTC, going by its name; the other timestamps here carry no such suffix.
    /// </summary>
    public DateTime LastVerifiedAtUtc { get; set; }
    /// <summary>
    /// Each module has its own active flag and optional expiry, so modules can be licensed
    /// independently.
    /// </summary>
    public bool OkcActive { get; set; }
    public DateTime? OkcExpiresAt { get; set; }
    public bool EkoresActive { get; set; }
    public DateTime? EkoresExpiresAt { get; set; }
    public bool GarsonActive { get; set; }
    public DateTime? GarsonExpiresAt { get; set; }
}
