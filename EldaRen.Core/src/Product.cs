/*
 * Product catalogue entities: products with prices, stock levels, grouping codes and an optional
 * category, plus barcodes, categories and units of measure. A Product refers to its Category
 * through CategoryId and holds a list of ProductBarcode rows, each of which points back through
 * ProductId.
 */
namespace EldaRen.Core;

public sealed class Product
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a product may have no category; the Category property below is nullable for the
    /// same reason.
    /// </summary>
    public int? CategoryId { get; set; }
    /// <summary>
    /// New products start with the unit code "ADET".
    /// </summary>
    public string UnitCode { get; set; } = "ADET";
    public decimal TaxRate { get; set; }
    public string? Brand { get; set; }
    public string? MainGroup { get; set; }
    public string? SubGroup { get; set; }
    public string? SpecialCode1 { get; set; }
    public string? SpecialCode2 { get; set; }
    public string? SpecialCode3 { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal SalePrice { get; set; }
    /// <summary>Ağırlıklı ortalama birim maliyet.</summary>
    public decimal AverageCost { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal MinStock { get; set; }
    public decimal MaxStock { get; set; }
    public bool IsActive { get; set; } = true;
    public decimal WeightGrams { get; set; }
    public bool IsLocalProduction { get; set; }
    public bool IsScaleProduct { get; set; }
    public bool IsWeighted { get; set; }
    public string? Description { get; set; }
    public string? ImagePath { get; set; }
    /// <summary>Optimistic concurrency: her kayıtta bir artar.</summary>
    public int Version { get; set; }

    public Category? Category { get; set; }
    /// <summary>
    /// Starts as an empty list, so barcodes can be added without a null check.
    /// </summary>
    public List<ProductBarcode> Barcodes { get; set; } = new();
}

public sealed class ProductBarcode
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string Barcode { get; set; } = string.Empty;
    /// <summary>
    /// Marks a barcode as the main one; nothing in this class limits it to one per product.
    /// </summary>
    public bool IsPrimary { get; set; }

    public Product Product { get; set; } = null!;
}

public sealed class Category
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class Unit
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public bool AllowsFraction { get; set; }
    public int DecimalPlaces { get; set; }
}
