/*
 * Records carrying invoice input to save and invoice rows for display.
 */
namespace EldaRen.Application;

/// <summary>
/// UnitPrice may be left null, and the discount defaults to zero.
/// </summary>
public sealed record InvoiceLineInput(
    int ProductId,
    decimal Quantity,
    decimal? UnitPrice = null,
    decimal DiscountAmount = 0m);

public sealed record InvoiceSaveModel(
    int Id,
    string Direction,
    string InvoiceNumber,
    DateTime OccurredAt,
    int CustomerId,
    string? Description,
    IReadOnlyList<InvoiceLineInput> Lines);

public sealed record InvoiceRow(
    int Id,
    string InvoiceNumber,
    string Direction,
    DateTime OccurredAt,
    string? CustomerName,
    decimal GrandTotal,
    string Status);
