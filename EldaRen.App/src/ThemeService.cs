/*
 * Picks a light or dark theme from a stored mode string and swaps the matching XAML resource
 * dictionary into the application's merged dictionaries. Resolve upper-cases and trims the mode,
 * and any value other than LIGHT or DARK, including null, falls back to DetectSystem, which reads
 * the Windows app theme setting. Apply loads the new dictionary before removing the old ones, so a
 * load failure leaves the current theme in place and is only logged.
 */
using System.Windows;
using Microsoft.Win32;
using EldaRen.Infrastructure;

namespace EldaRen.App;

public static class ThemeService
{
    public const string Key = "theme.mode";
    public const string SystemMode = "SYSTEM";
    public const string Light = "LIGHT";
    public const string Dark = "DARK";

    /// <summary>
    /// Example: " dark " becomes "DARK" and is kept; "SYSTEM", null or "blue" all go to
    /// DetectSystem.
    /// </summary>
    public static string Resolve(string? mode) => (mode ?? SystemMode).Trim().ToUpperInvariant() switch
    {
        Light => Light,
        Dark => Dark,
        _ => DetectSystem()
    };

    public static string DetectSystem()
    {
        try
        {
            // A missing value yields the default 1 and so Light; only 0 means Dark, and any
            // exception also gives Light.
            var v = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1);
            return Convert.ToInt32(v) == 0 ? Dark : Light;
        }
        catch { return Light; }
    }

    public static void Apply(string? mode)
    {
        try
        {
            var resolved = Resolve(mode);
            // The file name capitalises only the first letter, e.g. "DARK" loads
            // "Themes/Dark.xaml".
            var dict = (ResourceDictionary)System.Windows.Application.LoadComponent(
                new Uri($"Themes/{resolved[0]}{resolved.Substring(1).ToLowerInvariant()}.xaml", UriKind.Relative));
            var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
            // Walks backwards so RemoveAt does not shift entries not yet visited; every earlier
            // theme dictionary is dropped so themes never stack.
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i].Source != null && merged[i].Source!.OriginalString.Contains("Themes/", StringComparison.OrdinalIgnoreCase))
                    merged.RemoveAt(i);
            merged.Add(dict);
            FileLogger.Write("App", "theme", $"Tema uygulandı: {resolved}");
        }
        catch (Exception ex) { FileLogger.Write("App", "theme-error", ex.Message); }
    }
}
