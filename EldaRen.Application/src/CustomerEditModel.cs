namespace EldaRen.Application;

/// <summary>Cari kart ekranı için düzenleme modeli.</summary>
public sealed class CustomerEditModel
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
    public decimal CreditLimit { get; set; }
    public string? CardNo { get; set; }
    /// <summary>MUSTERI / SATICI / IKISI.</summary>
    public string CustomerType { get; set; } = "MUSTERI";
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The Version the card was loaded with; SaveAsync rejects the save when the stored row has moved on.
    /// </summary>
    public int Version { get; set; }
}
