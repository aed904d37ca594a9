/*
 * Builds one label image from a label design and a product record, and both the on-screen preview
 * and printing use it. Render paints a white page the size of the label, then draws each design
 * element in list order, rotating an element about its own centre when it has a rotation.
 * DrawElement picks the drawing routine from the element's Kind string. The badge and barcode
 * routines fall back to DrawText when they cannot draw their graphic. LabelRow is an editable grid
 * row with a limited copy count, and VisualHost and LabelVisual wrap a finished visual as an
 * element of fixed size.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EldaRen.Core;
using EldaRen.Devices;

namespace EldaRen.App;

/// <summary>
/// Tasarım + ürün kaydından tek bir etiket görseli üretir (önizleme + yazdırma).
/// Görsel arayüzdeki ile baskıdaki aynı olması için tek çizim yolu.
/// </summary>
public static class LabelDesignRenderer
{
    /// <summary>
    /// Converts millimetres to WPF device-independent pixels, which are 1/96 inch. For example, 50
    /// mm gives 50 × 96 / 25.4 ≈ 188.98 px.
    /// </summary>
    public static double MmToPx(double mm) => mm * 96.0 / 25.4;

    public static DrawingVisual Render(LabelItem item, LabelDesign design, DateTime date)
    {
        var visual = new DrawingVisual();
        // The using declaration closes the context when the method exits, which commits the
        // drawing before the caller uses the visual.
        using var dc = visual.RenderOpen();
        var w = MmToPx(design.WidthMm);
        var h = MmToPx(design.HeightMm);
        // Paints the whole label area so the preview and the printout get a white background
        // instead of a transparent one.
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));

        foreach (var raw in design.Elements)
        {
            // Each element goes through Normalized with the label size first, and only the
            // resulting millimetre values are converted to pixels.
            var e = raw.Normalized(design.WidthMm, design.HeightMm);
            var rect = new Rect(MmToPx(e.X), MmToPx(e.Y), MmToPx(e.Width), MmToPx(e.Height));
            // Rotation is cut to whole degrees, and zero skips the transform. The rotation centre
            // is the middle of the element's rect, so the element turns in place. Pop must pair
            // with PushTransform, or every later element would also be rotated.
            var rot = (int)e.Rotation;
            if (rot == 0)
            {
                DrawElement(dc, item, e, rect, date);
            }
            else
            {
                var t = new RotateTransform(rot, rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                dc.PushTransform(t);
                DrawElement(dc, item, e, rect, date);
                dc.Pop();
            }
        }
        return visual;
    }

    private static void DrawElement(DrawingContext dc, LabelItem item, LabelElement e, Rect rect, DateTime date)
    {
        // Kind values are matched as exact strings. Any kind not listed, including free text,
        // draws the element's own Text, or nothing if Text is null. Price and kg price use 1.4 ×
        // the font size and bold.
        switch (e.Kind)
        {
            case "Barkod":
                DrawBarcode(dc, item.Barcode, rect);
                break;
            case "Fiyat":
                DrawText(dc, $"{item.Price:N2} ₺", rect, e.FontSize * 1.4, bold: true, e.Align);
                break;
            case "Kg Fiyatı":
                DrawText(dc, MoneyCalculationService.KgPriceText(item.Price, item.WeightGrams), rect, e.FontSize * 1.4, true, e.Align);
                break;
            case "Ad":
                DrawText(dc, item.Name, rect, e.FontSize, bold: true, e.Align);
                break;
            case "Kod":
                DrawText(dc, item.Code, rect, e.FontSize, bold: false, e.Align);
                break;
            case "Tarih":
                // The custom format gives a two-digit day and month and a four-digit year,
                // separated by dots.
                DrawText(dc, date.ToString("dd.MM.yyyy"), rect, e.FontSize, bold: false, e.Align);
                break;
            case "Yerli Üretim":
                DrawLocalBadge(dc, item, rect);
                break;
            default: // Metin
                DrawText(dc, e.Text ?? string.Empty, rect, e.FontSize, bold: false, e.Align);
                break;
        }
    }

    private static void DrawText(DrawingContext dc, string text, Rect rect, double size, bool bold, string align)
    {
        // Empty or inverted rects draw nothing. Text wraps at the rect width and is cut with an
        // ellipsis at the rect height, and the font size is never below 6.
        if (rect.Width <= 0 || rect.Height <= 0) { return; }
        var tf = new Typeface(new FontFamily("Segoe UI"), System.Windows.FontStyles.Normal,
            bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            System.Windows.FontStretches.Normal);
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
            tf, Math.Max(6, size), Brushes.Black, 1.0)
        { MaxTextWidth = rect.Width, MaxTextHeight = rect.Height, Trimming = TextTrimming.CharacterEllipsis };
        // Center gives an offset of half the leftover width. For example, a rect 100 wide with
        // text 60 wide starts at X + 20. Math.Max keeps text wider than the rect from starting
        // left of it.
        var x = align == "Center" ? rect.X + (rect.Width - ft.Width) / 2
              : align == "Right" ? rect.Right - ft.Width
              : rect.X;
        dc.DrawText(ft, new Point(Math.Max(rect.X, x), rect.Y));
    }

    private static void DrawLocalBadge(DrawingContext dc, LabelItem item, Rect rect)
    {
        // Draws nothing for items that are not local production.
        if (!item.IsLocalProduction || rect.Width <= 0 || rect.Height <= 0) { return; }
        var image = LocalBadgeImage.Get();
        if (image is not null && image.PixelWidth > 0 && image.PixelHeight > 0)
        {
            // Scales the image uniformly so it fits the rect, then centres it. For example, a
            // 200×100 image in an 80×80 rect gives ratio 0.4, so it is drawn 80×40 and shifted 20
            // down.
            var ratio = Math.Min(rect.Width / image.PixelWidth, rect.Height / image.PixelHeight);
            if (!double.IsFinite(ratio) || ratio <= 0)
            {
                DrawText(dc, "YERLİ ÜRETİM", rect, 10, bold: true, align: "Center");
                return;
            }

            var width = image.PixelWidth * ratio;
            var height = image.PixelHeight * ratio;
            dc.DrawImage(image, new Rect(rect.X + (rect.Width - width) / 2,
                rect.Y + (rect.Height - height) / 2, width, height));
            return;
        }

        DrawText(dc, "YERLİ ÜRETİM", rect, 10, bold: true, align: "Center");
    }

    private static void DrawBarcode(DrawingContext dc, string barcode, Rect rect)
    {
        // modules is one bool per bar module, and true is a black bar. When it is null, the raw
        // barcode string is drawn as centred text instead.
        var modules = BarcodeEncoder.TryEncodeEan13(barcode);
        var tf = new Typeface("Segoe UI");
        if (modules is null)
        {
            DrawText(dc, barcode, rect, 10, bold: true, "Center");
            return;
        }
        var textH = 12.0;
        // Keeps 12 px for the digits plus a 2 px gap under the bars, but bars are never shorter
        // than 8.
        var barH = Math.Max(8, rect.Height - textH - 2);
        // Spreads the modules evenly across the rect width. For example, EAN-13's 95 modules in
        // 190 px give 2 px each.
        var unit = rect.Width / modules.Length;
        var x = rect.X;
        foreach (var bar in modules)
        {
            if (bar)
            {
                // Bars are at least 0.8 px wide so they stay visible, while x still advances by
                // the exact unit so positions do not drift.
                dc.DrawRectangle(Brushes.Black, null, new Rect(x, rect.Y, Math.Max(0.8, unit), barH));
            }
            x += unit;
        }
        var ft = new FormattedText(barcode, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
            tf, 9, Brushes.Black, 1.0);
        dc.DrawText(ft, new Point(rect.X + (rect.Width - ft.Width) / 2, rect.Y + barH + 2));
    }
}

/// <summary>Tek etiket satırı (ürün + adet).</summary>
public sealed class LabelRow : System.ComponentModel.INotifyPropertyChanged
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string UnitCode { get; set; } = "ADET";
    public decimal Price { get; set; }
    public decimal TaxRate { get; set; }
    public decimal WeightGrams { get; set; }
    public bool IsLocalProduction { get; set; }
    private int _copies = 1;
    public int Copies
    {
        get { return _copies; }
        // Limits copies to 1..999, so 0 becomes 1 and 1500 becomes 999, and raises a change
        // notification. Copies is the only property that raises one.
        set { _copies = Math.Clamp(value, 1, 999); Changed(nameof(Copies)); }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

/// <summary>DrawingVisual'ı WPF ağacına yerleştiren gömülü kapsayıcı.</summary>
public sealed class VisualHost : FrameworkElement
{
    private readonly Visual _visual;
    private readonly double _w, _h;
    /// <summary>
    /// AddVisualChild registers the drawing with WPF so it shows inside the layout. The size
    /// reported is always the label size, whatever space is offered.
    /// </summary>
    public VisualHost(Visual visual, double w, double h) { _visual = visual; _w = w; _h = h; AddVisualChild(visual); }
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _visual;
    protected override Size MeasureOverride(Size s) => new(_w, _h);
    protected override Size ArrangeOverride(Size s) => new(_w, _h);
}

/// <summary>PrintDialog.PrintVisual için kapsayıcı.</summary>
public sealed class LabelVisual : FrameworkElement
{
    private readonly Visual _visual;
    private readonly double _w, _h;
    /// <summary>
    /// Used by Print_Click, which measures and arranges it before handing it to PrintVisual.
    /// </summary>
    public LabelVisual(Visual visual, double w, double h) { _visual = visual; _w = w; _h = h; }
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _visual;
    protected override Size MeasureOverride(Size s) => new(_w, _h);
    protected override Size ArrangeOverride(Size s) => new(_w, _h);
}
