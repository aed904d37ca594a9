/*
 * Checks MoneyCalculationService: rounding, tax included in prices, cart totals with change, price
 * per kilogram, and guards against bad lines and oversized discounts. It also checks
 * UpdateService.IsNewer's version comparison.
 */
using EldaRen.Core;
using EldaRen.Infrastructure;
using Xunit;

namespace EldaRen.Infrastructure.Tests;

public class MoneyAndVersionTests
{
    [Fact]
    public void CartTotalsRoundHalfAwayAndExtractIncludedTax()
    {
        // Rounding goes half away from zero: 0.125 becomes 0.13 and −0.125 becomes −0.13.
        Assert.Equal(0.13m, MoneyCalculationService.Round(0.125m));
        Assert.Equal(-0.13m, MoneyCalculationService.Round(-0.125m));
        // For 120 with 20% tax included, the tax is 120 − 120 / 1.2 = 20.
        Assert.Equal(20m, MoneyCalculationService.ExtractTax(120m, 20m));

        var totals = MoneyCalculationService.CalculateCart(
            [new CartLine(2m, 60m, 20m), new CartLine(1m, 11m, 10m, DiscountAmount: 1m)],
            cartDiscount: 5m, paid: 200m);

        // The gross is 2×60 + (11 − 1) = 130. The grand total is 130 − 5 = 125, and the change is
        // 200 − 125 = 75.
        Assert.Equal(130m, totals.GrossSubtotal);
        Assert.Equal(20.11m, totals.TaxTotal);
        Assert.Equal(125m, totals.GrandTotal);
        Assert.Equal(75m, totals.ChangeTotal);
        Assert.True(MoneyCalculationService.IsFullyPaid(totals));
        Assert.Equal(16.65m, MoneyCalculationService.KgPrice(3.33m, 200m));
    }

    [Fact]
    public void CartRejectsNegativeLinesAndOversizedDiscount()
    {
        // A zero quantity is out of range. A line discount of 11 on a gross of 10 is invalid, as
        // is a cart discount of 11 on a total of 10.
        Assert.Throws<ArgumentOutOfRangeException>(() => MoneyCalculationService.LineGross(0m, 10m));
        Assert.Throws<InvalidOperationException>(() => MoneyCalculationService.LineGross(1m, 10m, 11m));
        Assert.Throws<InvalidOperationException>(() => MoneyCalculationService.CalculateCart([new CartLine(1m, 10m, 20m)], cartDiscount: 11m));
    }

    /// <summary>
    /// Versions compare by number, so 1.0.99 is below 1.0.127. A leading "v" is accepted, and text
    /// that does not parse is never newer.
    /// </summary>
    [Theory]
    [InlineData("1.0.127", "1.0.128", true)]
    [InlineData("1.0.127", "v1.1", true)]
    [InlineData("1.0.127", "1.0.127", false)]
    [InlineData("1.0.127", "1.0.99", false)]
    [InlineData("1.0.127", "yeni", false)]
    public void UpdateIsOfferedOnlyForAHigherVersion(string current, string candidate, bool newer)
        => Assert.Equal(newer, UpdateService.IsNewer(current, candidate));
}
