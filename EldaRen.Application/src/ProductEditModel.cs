/*
 * Holds the editable fields of one product for the stock edit screen as a mutable class whose
 * properties can be set one at a time. Required text fields start as empty strings, not null. Unit
 * code, tax rate and active flag start with preset values, so a new instance already describes an
 * active product.
 */
namespace EldaRen.Application;

/// <summary>Stok düzenleme ekranı için genişletilmiş ürün modeli.</summary>
public sealed class ProductEditModel
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public int? CategoryId { get; set; }
    /// <summary>
    /// A new model starts with this unit code until the caller sets another one.
    /// </summary>
    public string UnitCode { get; set; } = "ADET";
    /// <summary>
    /// The tax rate defaults to 20 as a plain number, not a fraction such as 0.20.
    /// </summary>
    public decimal TaxRate { get; set; } = 20m;
    public string? Brand { get; set; }
    public string? MainGroup { get; set; }
    public string? SubGroup { get; set; }
    public string? SpecialCode1 { get; set; }
    public string? SpecialCode2 { get; set; }
    public string? SpecialCode3 { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal MinStock { get; set; }
    public decimal MaxStock { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Barcodes start empty rather than null, so code reading them needs no null check.
    /// </summary>
    public string PrimaryBarcode { get; set; } = string.Empty;
    public string SecondaryBarcode { get; set; } = string.Empty;
    public decimal WeightGrams { get; set; }
    public bool IsLocalProduction { get; set; }
    public bool IsScaleProduct { get; set; }
    public bool IsWeighted { get; set; }
    public string? Description { get; set; }
    public string? ImagePath { get; set; }
    public int Version { get; set; }
}
