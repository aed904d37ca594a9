/*
 * Spreads the gap between the summed line totals and a lower grand total across receipt lines in
 * proportion to each line total. Each line's share is subtracted from its total and added to its
 * discount. Lines are otherwise copied unchanged.
 */
namespace EldaRen.Devices;

public static class FiscalDiscount
{
    public sealed record In(
        string Name,
        decimal Quantity,
        decimal UnitPrice,
        decimal TaxRate,
        decimal LineTotal,
        decimal LineDiscount,
        string? Barcode,
        byte? Section);

    public sealed record Out(
        string Name,
        decimal Quantity,
        decimal UnitPrice,
        decimal TaxRate,
        decimal LineTotal,
        decimal LineDiscount,
        string? Barcode,
        byte? Section);

    public static List<Out> Distribute(IEnumerable<In> lines, decimal grandTotal)
    {
        var list = lines.ToList();
        var gross = list.Sum(l => l.LineTotal);
        var target = Math.Round(gross - grandTotal, 2);

        // With no positive gap (a grand total at or above the sum) or no lines, every line is
        // copied unchanged.
        if (target <= 0.005m || list.Count == 0)
        {
            return list.Select(l => new Out(
                l.Name, l.Quantity, l.UnitPrice, l.TaxRate,
                l.LineTotal, l.LineDiscount, l.Barcode, l.Section)).ToList();
        }

        var result = new List<Out>(list.Count);
        decimal distributed = 0m;

        for (int i = 0; i < list.Count; i++)
        {
            var l = list[i];
            decimal share;
            if (i < list.Count - 1)
            {
                // The cap stops rounded shares from exceeding the target. If gross is not
                // positive, every earlier line gets zero and the last line takes the whole target.
                share = gross > 0m ? Math.Min(Math.Round(target * l.LineTotal / gross, 2), target - distributed) : 0m;
                distributed += share;
            }
            else
            {
                // The last line absorbs the rounding remainder, so the shares sum exactly to the
                // target. For totals 10.00 and 20.00 with a grand total of 27.00, the shares are
                // 1.00 and 2.00.
                share = Math.Round(target - distributed, 2);
            }

            var newLineTotal = Math.Round(l.LineTotal - share, 2);
            var newLineDiscount = Math.Round(l.LineDiscount + share, 2);

            result.Add(new Out(
                l.Name, l.Quantity, l.UnitPrice, l.TaxRate,
                newLineTotal, newLineDiscount, l.Barcode, l.Section));
        }

        return result;
    }
}
