/*
 * Tax-inclusive POS arithmetic. LineGross validates and prices one row, and ExtractTax pulls the
 * tax share out of a gross amount. CalculateCart sums rows through both, then applies a cart
 * discount and payment and returns CartTotals. KgPrice and KgPriceText derive a per-kilogram label
 * price, with amounts rounded through Round.
 */
namespace EldaRen.Core;

/// <summary>
/// POS para hesaplamaları için ortak çekirdek — UI/bağlantıdan bağımsız.
/// </summary>
public static class MoneyCalculationService
{
    /// <summary>
    /// Two decimals, with midpoints going away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    public static decimal Round(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// KDV dahil (brüt) tutardan KDV payını ayrıştırır.
    /// </summary>
    public static decimal ExtractTax(decimal grossIncludingTax, decimal taxRatePercent)
    {
        if (grossIncludingTax <= 0m || taxRatePercent <= 0m)
            return 0m;

        // Gross equals net × (1 + rate/100), so tax is gross − gross/denominator; 118 at 18% gives
        // 118 − 100 = 18.
        var denominator = 1m + taxRatePercent / 100m;
        return Round(grossIncludingTax - grossIncludingTax / denominator);
    }

    /// <summary>
    /// Satır toplamı: miktar × birim fiyat − iskonto (KDV dahil brüt).
    /// </summary>
    public static decimal LineGross(decimal quantity, decimal unitPrice, decimal discountAmount = 0m)
    {
        if (quantity <= 0m)
            throw new ArgumentOutOfRangeException(nameof(quantity), "Miktar sıfırdan büyük olmalı.");

        if (unitPrice < 0m)
            throw new ArgumentOutOfRangeException(nameof(unitPrice), "Fiyat negatif olamaz.");

        if (discountAmount < 0m)
            throw new ArgumentOutOfRangeException(nameof(discountAmount), "İskonto negatif olamaz.");

        // The discount is a per-line amount, not a percentage: 3 × 10 − 5 = 25.
        var gross = quantity * unitPrice - discountAmount;
        if (gross < 0m)
            throw new InvalidOperationException("Satır toplamı negatif olamaz.");

        return Round(gross);
    }

    /// <summary>
    /// Sepet toplamları — tüm satırlar brüt (KDV dahil) girilir.
    /// </summary>
    public static CartTotals CalculateCart(IEnumerable<CartLine> lines, decimal cartDiscount = 0m, decimal paid = 0m)
    {
        if (cartDiscount < 0m)
            throw new ArgumentOutOfRangeException(nameof(cartDiscount));

        if (paid < 0m)
            throw new ArgumentOutOfRangeException(nameof(paid));

        decimal grossSubtotal = 0m;
        decimal taxTotal = 0m;

        // Each line passes through LineGross, so one invalid line throws and no totals are
        // returned.
        foreach (var line in lines)
        {
            var lineGross = LineGross(line.Quantity, line.UnitPrice, line.DiscountAmount);
            grossSubtotal += lineGross;
            taxTotal += ExtractTax(lineGross, line.TaxRatePercent);
        }

        grossSubtotal = Round(grossSubtotal);
        taxTotal = Round(taxTotal);

        // Checked after summing, so an empty cart with any positive discount throws.
        if (cartDiscount > grossSubtotal)
            throw new InvalidOperationException("Sepet iskontosu ara toplamı aşamaz.");

        var grandTotal = Round(grossSubtotal - cartDiscount);
        // The cart discount scales tax proportionally: subtotal 100 with tax 18 and discount 10
        // gives grand 90 and tax 18 × 90 / 100 = 16.20.
        if (cartDiscount > 0m && grossSubtotal > 0m)
            taxTotal = Round(taxTotal * grandTotal / grossSubtotal);
        var change = paid > grandTotal ? Round(paid - grandTotal) : 0m;
        var remaining = grandTotal > paid ? Round(grandTotal - paid) : 0m;

        return new CartTotals(
            GrossSubtotal: grossSubtotal,
            CartDiscount: Round(cartDiscount),
            TaxTotal: taxTotal,
            NetTotal: Round(grandTotal - taxTotal),
            GrandTotal: grandTotal,
            PaidTotal: Round(paid),
            ChangeTotal: change,
            Remaining: remaining);
    }

    /// <summary>
    /// True when payment covers the grand total; an empty cart with no payment also counts as paid.
    /// </summary>
    public static bool IsFullyPaid(CartTotals totals) => totals.Remaining <= 0m;

    /// <summary>
    /// Ekores etiket fiyatı: fiyat × (1000 ÷ gramaj).
    /// </summary>
    public static decimal KgPrice(decimal salePrice, decimal weightGrams)
    {
        if (salePrice <= 0m || weightGrams <= 0m)
            return 0m;

        // 25 for 500 g gives 25 / 500 × 1000 = 50.00 per kg.
        return Round(salePrice / weightGrams * 1000m);
    }

    public static string KgPriceText(decimal salePrice, decimal weightGrams)
    {
        var kg = KgPrice(salePrice, weightGrams);
        if (kg <= 0m)
            return string.Empty;

        // Whole values print with no decimals, as in 50 ₺; others use N2 in the current culture.
        return kg == Math.Floor(kg)
            ? $"{kg:0} ₺"
            : $"{kg:N2} ₺";
    }
}
