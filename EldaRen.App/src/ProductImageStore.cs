using System.Windows.Media.Imaging;
using EldaRen.Infrastructure;

namespace EldaRen.App;

/// <summary>
/// Ürün resimleri. Göreli yollar veri klasöründeki Images klasöründe aranır; resim istenen
/// genişliğe küçültülerek okunur ve dosya açık tutulmaz.
/// </summary>
public static class ProductImageStore
{
    /// <summary>Yol boşsa, dosya yoksa ya da okunamıyorsa null döner.</summary>
    public static BitmapImage? Load(string? path, int size)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = Path.IsPathRooted(path) ? path : Path.Combine(AppPaths.ImagesDir, path);
            if (!File.Exists(full)) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(full, UriKind.Absolute);
            image.DecodePixelWidth = size;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "image-load-error", $"{path}: {ex.Message}");
            return null;
        }
    }
}
