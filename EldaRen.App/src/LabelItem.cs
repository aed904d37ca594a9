namespace EldaRen.App;

/// <summary>Etikete basılacak tek ürünün değerleri.</summary>
public sealed record LabelItem(
    int ProductId,
    string Name,
    string Barcode,
    string Code,
    string UnitCode,
    decimal Price,
    decimal TaxRate,
    decimal Quantity,
    decimal WeightGrams,
    bool IsLocalProduction);
