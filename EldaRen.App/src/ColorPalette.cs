using System.Windows.Input;
using System.Windows.Media;
using EldaRen.Core;

namespace EldaRen.App;

/// <summary>
/// Hızlı satış düğmeleri ve masa grupları için renk skalası: seçim kutucukları, önizleme ve
/// zemin rengine göre okunur yazı rengi. Renk kodlarının kuralı Core'daki ColorCodes'tadır.
/// </summary>
public static class ColorPalette
{
    public static readonly string[] Swatches =
    {
        "#F44336", "#E91E63", "#9C27B0", "#673AB7", "#3F51B5", "#2196F3", "#03A9F4", "#00BCD4",
        "#009688", "#4CAF50", "#8BC34A", "#CDDC39", "#FFEB3B", "#FFC107", "#FF9800", "#FF5722",
        "#795548", "#9E9E9E", "#607D8B", "#263238", "#E3F2FD", "#E8F5E9", "#FFF3E0", "#FFFFFF",
    };

    /// <summary>Skaladaki her renk için bir kutucuk ekler; tıklanınca renk kodu onPick'e gider.</summary>
    public static void BuildSwatches(Panel host, Action<string> onPick)
    {
        host.Children.Clear();
        foreach (var hex in Swatches)
        {
            var swatch = new Button
            {
                Width = 28, Height = 28, Margin = new Thickness(2),
                Background = BrushOf(hex), BorderBrush = Brushes.Gray,
                ToolTip = hex, Cursor = Cursors.Hand
            };
            swatch.Click += (_, _) => onPick(hex);
            host.Children.Add(swatch);
        }
    }

    /// <summary>Geçerli bir renk kodunu önizlemede gösterir; geçersiz ya da boşsa önizleme boş kalır.</summary>
    public static void ShowPreview(Border preview, string? hex) =>
        preview.Background = ColorCodes.IsHex(hex) ? BrushOf(hex!.Trim()) : Brushes.Transparent;

    /// <summary>
    /// Açık zeminde siyah, koyu zeminde beyaz yazı (algılanan parlaklık, ITU-R BT.601). Geçersiz
    /// ya da boş renk varsayılan mavi sayılır. Dönen fırça Brushes.White ya da Brushes.Black'tir.
    /// </summary>
    public static Brush ForegroundFor(string? hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(ColorCodes.Normalize(hex));
        return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 150 ? Brushes.Black : Brushes.White;
    }

    private static SolidColorBrush BrushOf(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
