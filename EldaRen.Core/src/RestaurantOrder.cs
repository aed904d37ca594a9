namespace EldaRen.Core;

public sealed class ResOrder
{
    public int Id { get; set; }

    /// <summary>"R-000123" — masa bağlamında sıra.</summary>
    public string OrderNo { get; set; } = string.Empty;

    public int TableId { get; set; }
    public DateTime OpenedAt { get; set; }
    /// <summary>
    /// Null while the order is open.
    /// </summary>
    public DateTime? ClosedAt { get; set; }

    /// <summary>OPEN / CLOSED / CANCELLED.</summary>
    public string Status { get; set; } = "OPEN";

    public int? WaiterId { get; set; }
    public string? WaiterName { get; set; }

    /// <summary>
    /// Version is stored for change tracking; its use is not shown here.
    /// </summary>
    public int Version { get; set; }

    public decimal GrandTotal { get; set; }

    /// <summary>Alınan ödemelerin toplamı. Kapanışta <see cref="GrandTotal"/>'a eşit olmalı.</summary>
    public decimal PaidTotal { get; set; }

    /// <summary>
    /// Links the closed table order to the sale it produced; null until then.
    /// </summary>
    public int? SaleId { get; set; }

    public ResTable Table { get; set; } = null!;
    public List<ResOrderItem> Items { get; set; } = new();
    public List<ResPayment> Payments { get; set; } = new();
}

public sealed class ResOrderItem
{
    public int Id { get; set; }
    public int OrderId { get; set; }

    /// <summary>Ürün silinse bile kalem kalır (ad snapshot'ı burada, ürün bağı null).</summary>
    public int? ProductId { get; set; }

    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Stored, not computed from Quantity times UnitPrice, so writers must keep it in step.
    /// </summary>
    public decimal LineTotal { get; set; }

    /// <summary>"az pişmiş", "acısız" gibi mutfak notu.</summary>
    public string? Note { get; set; }

    /// <summary>Adisyon ödeme popup'unda düşülen miktar; kalan (Quantity − PaidQuantity) henüz ödenmemiş demek.</summary>
    public decimal PaidQuantity { get; set; }

    /// <summary>false ise mutfak/bar monitörlerinde görünmez (ör. su, dilim ekmek).</summary>
    public bool SentToKitchen { get; set; }

    public bool IsSold { get; set; }

    /// <summary>
    /// FiscalQuantity is tracked apart from PaidQuantity, so the fiscalized share of a line can
    /// differ from the paid share.
    /// </summary>
    public decimal FiscalQuantity { get; set; }

    /// <summary>Kısmi fişle satışa aktarılmış miktar; kapanış yalnızca kalanını satar.</summary>
    public decimal SoldQuantity { get; set; }

    public ResOrder Order { get; set; } = null!;
}

public sealed class ResPayment
{
    public int Id { get; set; }
    public int OrderId { get; set; }

    /// <summary>
    /// Defaults to cash when no method is given.
    /// </summary>
    public string Method { get; set; } = "CASH";

    public decimal Amount { get; set; }
    public DateTime OccurredAt { get; set; }
    public string? Username { get; set; }

    /// <summary>EKO fişinin "Fiş No"su (ör. "Y013879"). Dolu = bu ödeme bir EKO fişine bağlı.</summary>
    public string? FiscalDocNo { get; set; }

    /// <summary>Kısmi fişle oluşan satış; doluysa bu ödeme kapanışta yeniden satışa girmez.</summary>
    public int? SaleId { get; set; }

    public ResOrder Order { get; set; } = null!;
}

public static class ResPayments
{
    /// <summary>
    /// Only a null FiscalDocNo counts as not fiscalized; an empty string counts as linked.
    /// </summary>
    public static bool IsFiscalized(ResPayment payment) => payment.FiscalDocNo is not null;
}

public sealed class ResActivity
{
    public int Id { get; set; }
    /// <summary>
    /// TableId and OrderId are optional, so entries can log actions not tied to a table or order.
    /// </summary>
    public int? TableId { get; set; }
    public int? OrderId { get; set; }
    public int? UserId { get; set; }
    public string? Username { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public DateTime OccurredAt { get; set; }
}
