/*
 * Loads one badge image once and caches it. It tries an application pack resource first, then a
 * file in an Assets folder under the app base directory. The _tried flag makes every later Get
 * return the cached value, which may be null, until ResetCache clears both fields.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace EldaRen.App;

/// <summary>Ulusal Yerlilik Belgesi görseli.
///
/// Birden fazla yükleme yolu:
///  1) pack:// URI (resource).
///  2) Disk yolu — Assets/ klasöründen.
///  3) Hiçbiri olmazsa null.</summary>
public static class LocalBadgeImage
{
    public const string FileName = "yerli-uretim.png";

    private static BitmapImage? _cached;
    private static bool _tried;

    /// <summary>Önbelleği sıfırla.</summary>
    public static void ResetCache()
    {
        _cached = null;
        _tried = false;
    }

    public static BitmapImage? Get()
    {
        // A failed first lookup caches null as well, so neither source is tried again until
        // ResetCache runs.
        if (_tried) return _cached;
        _tried = true;

        // 1) Pack URI dene (app resource)
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri("pack://application:,,,/Assets/" + FileName, UriKind.Absolute);
            // OnLoad decodes the image inside EndInit, so a missing resource fails within this try
            // and falls through to the disk path. Freeze lets the one shared instance be used
            // outside the thread that created it.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            _cached = img;
            return _cached;
        }
        catch { }

        // 2) Disk yolu (Assets/ app klasöründe)
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "Assets", FileName);
            if (File.Exists(p))
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(p, UriKind.Absolute);
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                _cached = img;
                return _cached;
            }
        }
        catch { }

        return _cached;
    }
}
