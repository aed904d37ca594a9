/*
 * Builds a plain-text bill for a 42-column monospace printout from an order. It writes centered
 * header lines, then one block per item, a totals section and an optional centered phone footer.
 * Center and Row hold the 42-character width.
 */
using System.Text;
using EldaRen.Core;

namespace EldaRen.App;

/// <summary>Adisyon metni. Monospace: 80mm ≈ 42 karakter.</summary>
public static class ResAdisyonText
{
    public static string Build(ResOrder order, string tableName, string shopName, string shopPhone)
    {
        var sb = new StringBuilder();
        // A blank or whitespace-only shop name falls back to a fixed default; otherwise the name
        // is trimmed.
        sb.AppendLine(Center(string.IsNullOrWhiteSpace(shopName) ? "QuaveVel Eko" : shopName.Trim()));
        sb.AppendLine(Center("ADİSYON (ÖDEME BELGESİ DEĞİLDİR)"));
        sb.AppendLine(Center((tableName ?? "?") + " • " + order.OrderNo));
        sb.AppendLine(Center($"{order.OpenedAt:dd.MM.yyyy HH:mm}"));
        if (!string.IsNullOrWhiteSpace(order.WaiterName)) sb.AppendLine(Center("Garson: " + order.WaiterName));
        sb.AppendLine(new string('-', 42));
        // Sorting by Id gives a stable print order whatever order the Items collection holds.
        foreach (var it in order.Items.OrderBy(x => x.Id))
        {
            sb.AppendLine($"{it.ProductName}");
            // N2 uses the current culture, e.g. quantity 2 at 12.50 gives "  2.00 x 12.50" on the
            // left and "25.00" right-aligned.
            Row($"  {it.Quantity:N2} x {it.UnitPrice:N2}", $"{it.LineTotal:N2}", sb);
            if (!string.IsNullOrWhiteSpace(it.Note)) sb.AppendLine($"  Not: {it.Note}");
        }
        sb.AppendLine(new string('-', 42));
        Row("TOPLAM", $"{order.GrandTotal:N2}", sb);
        // The paid and remaining lines appear only once something is paid; the remaining amount is
        // clamped at zero, so an overpayment prints 0.00.
        if (order.PaidTotal > 0)
        {
            Row("Ödenen", $"{order.PaidTotal:N2}", sb);
            Row("KALAN", $"{Math.Max(0m, order.GrandTotal - order.PaidTotal):N2}", sb);
        }
        if (!string.IsNullOrWhiteSpace(shopPhone)) sb.AppendLine(Center(shopPhone.Trim()));
        return sb.ToString();
    }

    /// <summary>
    /// Pads on the left by half the spare width, rounded down, so a 10-character text gets 16
    /// spaces. There is no trailing padding, and text over 42 characters is cut to its first 42.
    /// </summary>
    internal static string Center(string s) => s.Length <= 42 ? new string(' ', (42 - s.Length) / 2) + s : s[..42];

    // Yardımcı: tablo satırı (iki kolon, tam 42 genişlik)
    private static void Row(string label, string value, StringBuilder sb)
    {
        // For example, "TOPLAM" (6) and "125.00" (6) get 30 spaces, which makes 42. If the two
        // together pass 41 characters, one space is still kept and the line runs past 42.
        int pad = Math.Max(1, 42 - label.Length - value.Length);
        sb.AppendLine(label + new string(' ', pad) + value);
    }
}
