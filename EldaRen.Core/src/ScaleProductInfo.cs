namespace EldaRen.Core;

/// <summary>
/// OKC-dan tortib olingan tarozi uchun qisqa mahsulot ma'lumoti.
/// </summary>
public sealed record ScaleProductInfo(
    int Plu,
    string Barcode,
    string Name,
    decimal Price,
    string UnitCode,
    decimal TaxRate);
