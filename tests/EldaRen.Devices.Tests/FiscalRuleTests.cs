/*
 * Checks pure fiscal rules with no database: spreading a discount over receipt lines, fitting
 * payments to a total, classifying device errors and card keywords, matching totals, and INPOS
 * setup failures.
 */
using Xunit;

namespace EldaRen.Devices.Tests;

public class FiscalRuleTests
{
    [Fact]
    public void DiscountIsSpreadOverLinesAndTheLastLineTakesTheRest()
    {
        // Builds a one-unit line whose price and total are both the given amount. Only the total
        // varies between test lines.
        FiscalDiscount.In Line(decimal total) => new("X", 1, total, 20, total, 0, null, null);

        // The second argument is the target total, not the discount. Lines of 2 and 1 are cut from
        // 3 to 2, so the discount of 1 is spread: 2/3 of it gives 0.67, and the last line takes
        // the remaining 0.33.
        var spread = FiscalDiscount.Distribute([Line(2m), Line(1m)], 2m);
        Assert.Equal([1.33m, 0.67m], spread.Select(l => l.LineTotal));
        Assert.Equal([0.67m, 0.33m], spread.Select(l => l.LineDiscount));

        // A target above the lines' total of 3 leaves every line as it is.
        Assert.Equal([2m, 1m], FiscalDiscount.Distribute([Line(2m), Line(1m)], 3.5m).Select(l => l.LineTotal));

        // 0,07 over ten lines of 1,00: shares stop at the target, so no line gets a negative one.
        var small = FiscalDiscount.Distribute(Enumerable.Repeat(Line(1m), 10), 9.93m);
        Assert.Equal([.. Enumerable.Repeat(0.01m, 7), 0m, 0m, 0m], small.Select(l => l.LineDiscount));
    }

    [Theory]
    [InlineData(100, "CARD:60 CASH:50", true, "CARD:60 CASH:40")]
    [InlineData(60, "CARD:60 CASH:10", true, "CARD:60")]
    [InlineData(100, "CASH:0 CASH:100.004", true, "CASH:100.004")]
    [InlineData(100, "CASH:30", true, "CASH:30")]
    [InlineData(100, "CARD:110 CASH:5", false, "")]
    [InlineData(100, "CASH:0 CARD:-5", false, "")]
    public void PaymentsAreNormalizedAgainstTheTotal(decimal total, string given, bool ok, string expected)
    {
        static IEnumerable<FiscalPayments.Pay> Parse(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(':')).Select(p => new FiscalPayments.Pay(p[0], decimal.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture)));

        var result = FiscalPayments.Normalize(total, Parse(given));

        Assert.Equal(ok, result.Ok);
        Assert.Equal(Parse(expected), result.Payments);
        // The message is empty exactly when the payments are accepted.
        Assert.Equal(ok, result.Message.Length == 0);
    }

    [Fact]
    public void RefusedOverpaymentNamesTheNonCashAmount() =>
        Assert.StartsWith($"Kart/diğer ödeme ({110m:N2} TL)",
            FiscalPayments.Normalize(100m, [new("CARD", 110m), new("CASH", 5m)]).Message);

    [Theory]
    [InlineData("Cihaz zaman aşımı", true)]
    [InlineData("BAĞLANTI HATASI", true)]
    [InlineData("Cihaz yanıt vermedi", true)]
    [InlineData("Connection refused", true)]
    [InlineData("İşlem başarısız", false)]
    [InlineData(null, false)]
    public void UncertainFailuresAreTimeoutsAndLostConnections(string? message, bool uncertain) =>
        Assert.Equal(uncertain, FiscalRecovery.IsUncertainFailure(message));

    [Fact]
    public void DeviceTotalMatchesWithinOneLira()
    {
        // A difference of exactly 1 still matches, while 1.01 does not.
        Assert.True(FiscalRecovery.TotalsMatch(101m, 100m));
        Assert.False(FiscalRecovery.TotalsMatch(98.99m, 100m));
    }

    [Theory]
    [InlineData("Kredi Kartı reddedildi", true)]
    [InlineData("KART HATASI", true)]
    [InlineData("EFT-POS iptal", true)]
    [InlineData("Kağıt bitti", false)]
    [InlineData("", false)]
    public void CardFailuresAndMethodsShareOneKeywordRule(string text, bool card)
    {
        // The same text gives the same answer from both checks.
        Assert.Equal(card, OkcErrors.IsCardFailure(text));
        Assert.Equal(card, OkcErrors.IsCardMethod(text));
    }

    [Fact]
    public async Task InposWithoutTheVendorLibraryReportsItsPrerequisites()
    {
        // Without the vendor library folder, the call fails before it reaches any device and
        // reports what is missing.
        var result = await new InposOkcService().PrintEndOfDayAsync(new OkcSettings { Enabled = true, Brand = "INPOS" });

        Assert.False(result.Ok);
        Assert.StartsWith("INPOS önkoşul hatası:", result.Message);
        Assert.Contains("INPOS DLL klasörü bulunamadı", result.Message);
    }
}
