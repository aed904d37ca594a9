/*
 * Defines the read-only row shown in the stock grid, a wrapper for one page of results, and the
 * group and special-code filter for that screen. The filter reports whether it is empty and builds
 * a short text summary from its non-blank values.
 */
using System.Collections.Generic;
using System.Linq;

namespace EldaRen.Application;

/// <summary>Stok gridi için salt-okunur satır modeli.</summary>
public sealed record ProductRow(
    int Id,
    string Code,
    string Name,
    string PrimaryBarcode,
    string CategoryName,
    string UnitCode,
    decimal SalePrice,
    decimal TaxRate,
    decimal StockQuantity,
    decimal MinStock,
    bool IsActive,
    string? MainGroup = null,
    string? SubGroup = null,
    string? SpecialCode1 = null,
    string? SpecialCode2 = null,
    string? SpecialCode3 = null,
    string? Brand = null);

/// <summary>
/// Carries one page of items together with the total count and the paging values it was built with;
/// it does not compute pages itself.
/// </summary>
public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int Page,
    int PageSize);

/// <summary>Stok ekranındaki grup + özel-kod filtresi. Boşsa filtre uygulanmaz.</summary>
public sealed record ProductFilter(
    string? MainGroup = null,
    string? SubGroup = null,
    string? SpecialCode1 = null,
    string? SpecialCode2 = null,
    string? SpecialCode3 = null)
{
    /// <summary>
    /// Whitespace-only values count as blank, so a filter of "  " for every field is still empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(MainGroup)
        && string.IsNullOrWhiteSpace(SubGroup)
        && string.IsNullOrWhiteSpace(SpecialCode1)
        && string.IsNullOrWhiteSpace(SpecialCode2)
        && string.IsNullOrWhiteSpace(SpecialCode3);

    /// <summary>
    /// Skips blank values, trims the rest and joins them in field order: MainGroup " Food " and
    /// SpecialCode2 "A" give "Food • A", and an empty filter gives "".
    /// </summary>
    public string Summary() =>
        string.Join(" • ", new[] { MainGroup, SubGroup, SpecialCode1, SpecialCode2, SpecialCode3 }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim()));
}
