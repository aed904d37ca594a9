/*
 * Immutable records carry checkout data: sale line and payment inputs go in, and a result with
 * receipt number and totals comes out.
 */
namespace EldaRen.Application;

public sealed record SaleLineInput(
    int ProductId,
    decimal Quantity,
    decimal? UnitPrice = null,
    decimal DiscountAmount = 0m
);

public sealed record PaymentInput(
    string Method,
    decimal Amount,
    decimal ReceivedAmount = 0m
);

public sealed record CheckoutResult(
    int SaleId,
    string ReceiptNumber,
    decimal GrandTotal,
    decimal ChangeTotal
);
