/*
 * Holds the scale device settings and keeps them as JSON in the app data folder. Load and Save
 * both pass values through Normalize, so what is read back or stored has trimmed text, a positive
 * baud rate, a clamped timeout and a known file format.
 */
using System.Text.Json;
using EldaRen.Infrastructure;

namespace EldaRen.Devices;

public static class ScaleFileFormats
{
    public const string Trz = "TRZ";
    public const string Csv = "CSV";
    public static readonly string[] All = { Trz, Csv };
}

public sealed record ScaleDeviceSettings
{
    public bool Enabled { get; init; }
    public string Brand { get; init; } = ScaleBrands.CasErJr;
    public string PortName { get; init; } = string.Empty;
    public int BaudRate { get; init; } = 9600;
    public int ReadTimeoutMs { get; init; } = 2500;
    public string FileBrand { get; init; } = "Genel";
    public string FileFormat { get; init; } = ScaleFileFormats.Trz;
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// Returns a corrected copy: a 100 ms timeout rises to 500 and 20000 drops to 15000, while a
    /// lower-case "csv" format is not the exact constant and becomes TRZ.
    /// </summary>
    public ScaleDeviceSettings Normalize() => this with
    {
        Brand = string.IsNullOrWhiteSpace(Brand) ? ScaleBrands.CasErJr : Brand.Trim(),
        PortName = (PortName ?? string.Empty).Trim().ToUpperInvariant(),
        BaudRate = BaudRate <= 0 ? 9600 : BaudRate,
        ReadTimeoutMs = Math.Clamp(ReadTimeoutMs, 500, 15000),
        FileFormat = FileFormat == ScaleFileFormats.Csv ? ScaleFileFormats.Csv : ScaleFileFormats.Trz,
        FilePath = (FilePath ?? string.Empty).Trim()
    };

    public string EffectiveFilePath(string defaultPath) =>
        string.IsNullOrWhiteSpace(FilePath) ? defaultPath : FilePath;
}

public static class ScaleSettingsStore
{
    /// <summary>
    /// Creates the data folder on each access, so Load and Save need no separate setup.
    /// </summary>
    public static string FilePath
    {
        get
        {
            var dir = AppPaths.DataDir;
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "scale-settings.json");
        }
    }

    public static ScaleDeviceSettings Load()
    {
        try
        {
            // A missing file, unreadable content, bad JSON or a literal null all end in the
            // default settings below.
            if (File.Exists(FilePath))
            {
                var raw = File.ReadAllText(FilePath);
                var loaded = JsonSerializer.Deserialize(raw, ScaleJsonContext.Default.ScaleDeviceSettings);
                if (loaded is not null) return loaded.Normalize();
            }
        }
        catch
        {
            // Bozuk dosya uygulamayı açmayı engellemez.
        }
        return new ScaleDeviceSettings().Normalize();
    }

    public static void Save(ScaleDeviceSettings settings)
    {
        // Nothing catches errors here, so a failed write reaches the caller.
        var json = JsonSerializer.Serialize(settings.Normalize(), ScaleJsonContext.Default.ScaleDeviceSettings);
        File.WriteAllText(FilePath, json);
    }
}
