/*
 * Draws a product label into a DrawingVisual sized from a template given in millimetres. It stacks
 * the optional name, price and barcode from the top and a code/date footer near the bottom. One
 * scale factor, derived from the page size, sizes fonts, padding and gaps, and a running y offset
 * keeps the blocks from overlapping.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using EldaRen.Devices;
using TextBlock = System.Windows.Controls.TextBlock;

namespace EldaRen.App;

public static class LabelRenderer
{
    /// <summary>
    /// WPF units are 1/96 inch, so 50 mm gives 50 × 96 / 25.4 ≈ 189 px.
    /// </summary>
    public static double MmToPx(double mm) => mm * 96.0 / 25.4;

    public static DrawingVisual Render(LabelItem item, LabelTemplate template, DateTime date)
    {
        double pageW = MmToPx(template.WidthMm), pageH = MmToPx(template.HeightMm);
        var visual = new DrawingVisual();
        using var dc = visual.RenderOpen();
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageW, pageH));
        // A 189 × 113 px page is about 50 × 30 mm and gives a scale of about 1. A 100 × 60 mm page
        // gives 2, and any result outside 0.6–3.0 is clamped.
        double scale = Math.Clamp(Math.Min(pageW / 189.0, pageH / 113.0), 0.6, 3.0);
        double pad = 6 * scale, y = pad;
        var typeface = new Typeface("Segoe UI");

        if (template.ShowName)
        {
            // Names longer than 28 characters are cut to their first 28 plus an ellipsis.
            string name = item.Name.Length > 28 ? item.Name.Substring(0, 28) + "…" : item.Name;
            dc.DrawText(Text(name, 11 * scale, true, typeface), new Point(pad, y));
            y += 15 * scale;
        }
        if (template.ShowPrice)
        {
            dc.DrawText(Text($"{item.Price:N2} TL", 17 * scale, true, typeface), new Point(pad, y));
            y += 22 * scale;
        }
        if (template.ShowBarcode)
        {
            // Null means the text could not be encoded as EAN-13, and then the raw text is printed
            // in bold instead of bars.
            bool[]? bits = BarcodeEncoder.TryEncodeEan13(item.Barcode);
            if (bits != null)
            {
                // The bars fill the height left after reserving 26 × scale for the text beneath,
                // but never shrink below 18 × scale.
                double barH = Math.Max(18 * scale, pageH - y - 26 * scale);
                double barW = (pageW - 2 * pad) / bits.Length, bx = pad;
                foreach (var b in bits)
                {
                    // Set bits draw black bars and clear bits leave white gaps. Each bar is at
                    // least 0.8 px wide, so very narrow modules still show.
                    if (b) dc.DrawRectangle(Brushes.Black, null, new Rect(bx, y, Math.Max(0.8, barW), barH));
                    bx += barW;
                }
                y += barH + 2;
                dc.DrawText(Text(item.Barcode, 9 * scale, false, typeface), new Point(pad, y));
                y += 12 * scale;
            }
            else
            {
                dc.DrawText(Text(item.Barcode, 10 * scale, true, typeface), new Point(pad, y));
                y += 14 * scale;
            }
        }
        if (template.ShowCode || template.ShowDate)
        {
            string tail = string.Join("  ", new[] { template.ShowCode ? item.Code : null, template.ShowDate ? date.ToString("dd.MM.yyyy") : null }.Where(s => !string.IsNullOrEmpty(s)));
            // The footer sits on the bottom edge unless earlier blocks already reach below it.
            dc.DrawText(Text(tail, 8 * scale, false, typeface), new Point(pad, Math.Max(y, pageH - 12 * scale)));
        }
        return visual;
    }

    private static FormattedText Text(string s, double size, bool bold, Typeface typeface)
    {
        // Rebuilds the typeface with a bold or normal weight. pixelsPerDip is fixed at 1.0.
        var tf = new Typeface(typeface.FontFamily, typeface.Style, bold ? FontWeights.Bold : FontWeights.Normal, typeface.Stretch);
        return new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, size, Brushes.Black, 1.0);
    }
}
