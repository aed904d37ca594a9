namespace EldaRen.Core;

public sealed class Customer
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Contact { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxOffice { get; set; }
    public string? TaxNumber { get; set; }
    public string? IdentityNumber { get; set; }
    /// <summary>Cari bakiye: BORC hareketleri artırır, ALACAK hareketleri azaltır.</summary>
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
    /// <summary>MUSTERI / SATICI / IKISI.</summary>
    public string CustomerType { get; set; } = "MUSTERI";
    public string? CardNo { get; set; }
    /// <summary>Limit yüklemelerinden kalan harcanabilir bakiye.</summary>
    public decimal LimitBalance { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Optimistic concurrency: her kayıtta bir artar.</summary>
    public int Version { get; set; }
}
