/*
 * Draws vertical bar, horizontal bar and pie charts with a raised 3D look into a DrawingVisual of
 * the given size. Each Render method opens one drawing context and falls back to Empty's centred
 * text when there is nothing to draw. Each method scales the values against MaxOf or the pie total
 * and draws each item with Box or Slice, taking palette colours by index. Box fakes depth with a
 * lighter top face and a darker side face, shifted up and to the right by Depth. The pie is
 * stacked Depth pixels tall in a darker shade under its top layer. Every label goes through Text,
 * which fits it to one line with an ellipsis.
 */
using System.Globalization;
using System.Windows.Media;

namespace EldaRen.App;

/// <summary>
/// Panel ve rapor ekranlarının derinlikli (3B görünümlü) grafikleri: dikey sütun, yatay çubuk ve
/// pasta. Verilen değerleri çizer; sıfır ve negatif değerler çubukta boş, pastada dışarıda kalır.
/// </summary>
public static class Charts3D
{
    /// <summary>
    /// Size in pixels of the fake depth: bar faces shift by this much and the pie is stacked this
    /// tall. The layouts subtract it from the usable width or height so the faces stay inside the
    /// visual.
    /// </summary>
    private const double Depth = 8;

    /// <summary>
    /// Ten colours; item i uses Palette[i % 10], so the eleventh item repeats the first colour.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Color.FromRgb(0x15, 0x65, 0xC0), Color.FromRgb(0x2E, 0x7D, 0x32), Color.FromRgb(0xEF, 0x6C, 0x00),
        Color.FromRgb(0x6A, 0x1B, 0x9A), Color.FromRgb(0xC6, 0x28, 0x28), Color.FromRgb(0x00, 0x83, 0x8F),
        Color.FromRgb(0xF9, 0xA8, 0x25), Color.FromRgb(0x4E, 0x34, 0x2E), Color.FromRgb(0xAD, 0x14, 0x57),
        Color.FromRgb(0x54, 0x6E, 0x7A),
    };

    public static DrawingVisual RenderBars(IReadOnlyList<(string Label, decimal Value)> data, double width, double height)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            if (data.Count == 0) { Empty(dc, visual, width, height); return visual; }
            // top leaves 18 px for the value text plus room for the top face, and bottom leaves 22
            // px for labels under the axis. For example, height 200 gives top 26 and bottom 178,
            // so the tallest bar is 152 px.
            double max = MaxOf(data), top = 18 + Depth, bottom = height - 22;
            // Each item gets an equal slot, and its bar fills 60% of that slot, centred, and is at
            // least 3 px wide. For example, width 408 with 4 items gives a slot of 100, a bar of
            // 60 and a 20 px inset.
            double slot = (width - Depth) / data.Count, barWidth = Math.Max(3, slot * 0.6);
            for (int i = 0; i < data.Count; i++)
            {
                // Negative values are drawn at zero height, but the label above still shows the
                // real value because Short receives data[i].Value.
                double value = Math.Max(0, (double)data[i].Value);
                // Heights are proportional to the largest value. MaxOf keeps max at 0.01 or more,
                // so all-zero or all-negative data never divides by zero.
                double barHeight = (bottom - top) * value / max;
                double x = i * slot + (slot - barWidth) / 2;
                Box(dc, new Rect(x, bottom - barHeight, barWidth, barHeight), Palette[i % Palette.Length]);
                // The value label sits above the top face and is widened by Depth plus a margin,
                // so it centres over both the front and the side faces.
                Text(dc, visual, Short(data[i].Value), new Point(x - 4, bottom - barHeight - Depth - 15), 10, barWidth + 8 + Depth, TextAlignment.Center);
                Text(dc, visual, data[i].Label, new Point(i * slot, bottom + 4), 10, slot, TextAlignment.Center);
            }
            dc.DrawLine(new Pen(Brushes.Gray, 1), new Point(0, bottom), new Point(width, bottom));
        }
        return visual;
    }

    public static DrawingVisual RenderHBars(IReadOnlyList<(string Label, decimal Value)> data, double width, double height)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            if (data.Count == 0) { Empty(dc, visual, width, height); return visual; }
            // The left 32% of the width holds the right-aligned labels, and 80 px on the right
            // holds the value text.
            double max = MaxOf(data), labelWidth = width * 0.32, valueWidth = 80;
            double span = width - labelWidth - valueWidth - Depth;
            // Rows are laid out like the vertical slots but start Depth px down, so the top face
            // of the first bar stays inside the visual.
            double slot = (height - Depth) / data.Count, barHeight = Math.Max(3, slot * 0.6);
            for (int i = 0; i < data.Count; i++)
            {
                double value = Math.Max(0, (double)data[i].Value);
                double y = Depth + i * slot + (slot - barHeight) / 2;
                double barWidth = span * value / max;
                Text(dc, visual, data[i].Label, new Point(0, y + barHeight / 2 - 8), 11, labelWidth - 6, TextAlignment.Right);
                Box(dc, new Rect(labelWidth, y, barWidth, barHeight), Palette[i % Palette.Length]);
                Text(dc, visual, Short(data[i].Value), new Point(labelWidth + barWidth + Depth + 4, y + barHeight / 2 - 8), 11, valueWidth, TextAlignment.Left);
            }
        }
        return visual;
    }

    public static DrawingVisual RenderPie(IReadOnlyList<(string Label, decimal Value)> data, double width, double height)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Only positive values take part. Colours and legend rows are indexed in this filtered
            // list, so dropping an item shifts the colours of the items after it.
            var slices = data.Where(d => d.Value > 0).ToList();
            double total = slices.Sum(d => (double)d.Value);
            // A total of zero or less means there is no positive value, which includes an empty
            // list.
            if (total <= 0) { Empty(dc, visual, width, height); return visual; }

            // Pasta solda, açıklama sağda; elips yüksekliği genişliğinin %60'ı, kalınlık Depth kadar.
            double rx = Math.Min(width * 0.55, (height - Depth) / 0.6) / 2 - 4, ry = rx * 0.6;
            // The centre is set 4 px in from the top-left corner. For example, width 400 and
            // height 200 give rx = min(220, 320) / 2 − 4 = 106 and ry = 63.6, so the centre is
            // (110, 67.6).
            var center = new Point(rx + 4, ry + 4);
            // Draws the whole pie Depth + 1 times from the lowest layer up, each layer 1 px
            // higher. Layers with d > 0 are darker and have no outline, and together they form the
            // side wall. The last layer, at d = 0, is the full-colour top with white slice
            // borders, drawn last so it covers the rest.
            for (double d = Depth; d >= 0; d--)
            {
                // −90° is the top of the ellipse because screen y grows downward; slices then
                // follow one another clockwise.
                double angle = -90;
                for (int i = 0; i < slices.Count; i++)
                {
                    // Each slice's angle is its share of 360°. For example, values 30 and 10 give
                    // sweeps of 270° and 90°.
                    double sweep = 360 * (double)slices[i].Value / total;
                    var color = Palette[i % Palette.Length];
                    var brush = new SolidColorBrush(d > 0 ? Shade(color, 0.7) : color);
                    dc.DrawGeometry(brush, d > 0 ? null : new Pen(Brushes.White, 1),
                        Slice(new Point(center.X, center.Y + d), rx, ry, angle, sweep));
                    angle += sweep;
                }
            }

            // The legend starts just right of the ellipse's width (2·rx plus a margin), with one
            // 20 px row per slice.
            double legendX = 2 * rx + 16, legendY = 4;
            for (int i = 0; i < slices.Count; i++, legendY += 20)
            {
                dc.DrawRectangle(new SolidColorBrush(Palette[i % Palette.Length]), null, new Rect(legendX, legendY + 3, 12, 12));
                // The percentage is shown with at most one decimal. For example, 30 out of 40
                // gives "%75".
                string line = $"{slices[i].Label}  %{100 * (double)slices[i].Value / total:0.#}";
                Text(dc, visual, line, new Point(legendX + 16, legendY), 11, Math.Max(20, width - legendX - 16), TextAlignment.Left);
            }
        }
        return visual;
    }

    /// <summary>Ön yüz, açık renkli üst yüz ve koyu renkli yan yüzle derinlikli kutu.</summary>
    private static void Box(DrawingContext dc, Rect front, Color color)
    {
        // A bar with zero width is skipped, but a bar with zero height is still drawn, so its top
        // face shows on the axis.
        if (front.Width <= 0 || front.Height < 0) return;
        dc.DrawRectangle(new SolidColorBrush(color), null, front);
        // The top face is a parallelogram from the front's top edge to the same edge shifted Depth
        // up and to the right. Its colour is brightened by Shade, with each channel capped at 255.
        dc.DrawGeometry(new SolidColorBrush(Shade(color, 1.25)), null, Polygon(
            front.TopLeft, new Point(front.Left + Depth, front.Top - Depth),
            new Point(front.Right + Depth, front.Top - Depth), front.TopRight));
        dc.DrawGeometry(new SolidColorBrush(Shade(color, 0.7)), null, Polygon(
            front.TopRight, new Point(front.Right + Depth, front.Top - Depth),
            new Point(front.Right + Depth, front.Bottom - Depth), front.BottomRight));
    }

    private static Geometry Slice(Point center, double rx, double ry, double startDeg, double sweepDeg)
    {
        // Tek dilim tam daireyse yay çizilemez (başlangıç ve bitiş aynı nokta), elips çizilir.
        if (sweepDeg >= 359.99) return new EllipseGeometry(center, rx, ry);
        // Returns the point on the ellipse at an angle in degrees: 0° is to the right of the
        // centre and 90° is below it.
        Point At(double deg) => new(center.X + rx * Math.Cos(deg * Math.PI / 180), center.Y + ry * Math.Sin(deg * Math.PI / 180));
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            // The figure starts at the centre and is filled and closed. The line out, the arc and
            // the automatic close back to the centre form a wedge.
            g.BeginFigure(center, true, true);
            g.LineTo(At(startDeg), true, false);
            // The large-arc flag is set for sweeps over 180°; without it, ArcTo would take the
            // short way between the same two endpoints.
            g.ArcTo(At(startDeg + sweepDeg), new Size(rx, ry), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
        }
        // Freezing makes the geometry unchangeable, so WPF can use it without tracking changes.
        geometry.Freeze();
        return geometry;
    }

    private static Geometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(points[0], true, true);
            // Draws lines through the remaining points; the closed figure joins the last point
            // back to the first.
            g.PolyLineTo(points.Skip(1).ToList(), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static void Text(DrawingContext dc, Visual visual, string text, Point at, double size, double maxWidth, TextAlignment alignment)
    {
        // Null text is drawn as empty, and the DPI scale is read from the visual being drawn.
        var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, Brushes.DimGray, VisualTreeHelper.GetDpi(visual).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, maxWidth), MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis, TextAlignment = alignment
        };
        dc.DrawText(formatted, at);
    }

    private static void Empty(DrawingContext dc, Visual visual, double width, double height) =>
        Text(dc, visual, "Veri yok", new Point(0, height / 2 - 8), 12, width, TextAlignment.Center);

    private static double MaxOf(IReadOnlyList<(string Label, decimal Value)> data) =>
        Math.Max(0.01, (double)data.Max(d => d.Value));

    /// <summary>Sütun üstü yazısı: binler "12,3 B", milyonlar "1,2 M" biçiminde.</summary>
    private static string Short(decimal value) => Math.Abs(value) switch
    {
        >= 1_000_000m => (value / 1_000_000m).ToString("0.#", CultureInfo.CurrentCulture) + " M",
        >= 1_000m => (value / 1_000m).ToString("0.#", CultureInfo.CurrentCulture) + " B",
        _ => value.ToString("0.##", CultureInfo.CurrentCulture)
    };

    /// <summary>
    /// Multiplies each channel by factor and clamps it to 0–255: 0.7 darkens and 1.25 lightens.
    /// FromRgb always gives an opaque colour.
    /// </summary>
    private static Color Shade(Color c, double factor) => Color.FromRgb(
        (byte)Math.Clamp(c.R * factor, 0, 255), (byte)Math.Clamp(c.G * factor, 0, 255), (byte)Math.Clamp(c.B * factor, 0, 255));
}
