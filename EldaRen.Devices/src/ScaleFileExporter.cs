/*
 * Writes products to a scale import file and returns its path: semicolon CSV ordered by PLU then
 * name, or tab-separated TRZ ordered by name then barcode, with invariant two-decimal prices, so
 * 12.5 becomes "12.50" on any culture.
 */
using System.Globalization;
using System.Text;

namespace EldaRen.Devices;

public static class ScaleFileExporter
{
    public sealed record ExportLine(string Barcode, string Name, decimal Price, string UnitCode, int Plu);

    public static string DefaultDirectory
    {
        get
        {
            string path = EldaRen.Infrastructure.AppPaths.ScaleDir;
            // Creates the folder on every read, so callers can write into it directly.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Any format other than the exact CSV constant maps to trz.txt.
    /// </summary>
    public static string DefaultPath(string format) =>
        Path.Combine(DefaultDirectory, format == ScaleFileFormats.Csv ? "terazi.csv" : "trz.txt");

    public static string Export(IReadOnlyList<ExportLine> products, ScaleDeviceSettings definition)
    {
        definition = definition.Normalize();
        string path = definition.EffectiveFilePath(DefaultPath(definition.FileFormat));
        // A bare file name has an empty directory, which would make CreateDirectory throw, so the
        // file goes to the default directory instead.
        if (Path.GetDirectoryName(path) == string.Empty) path = Path.Combine(DefaultDirectory, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? DefaultDirectory);

        if (definition.FileFormat == ScaleFileFormats.Csv)
        {
            var rows = products.OrderBy(p => p.Plu).ThenBy(p => p.Name)
                .Select(p => $"{p.Plu};{p.Barcode};{CsvCell(p.Name)};{p.Price.ToString("0.00", CultureInfo.InvariantCulture)};{p.UnitCode}");
            // The true argument writes a UTF-8 byte order mark first.
            File.WriteAllLines(path, rows, new UTF8Encoding(true));
        }
        else
        {
            var rows = products.OrderBy(p => p.Name).ThenBy(p => p.Barcode)
                .Select(p => $"{p.Barcode}\t{FitLeft(p.Name, 25)}\t{p.Price.ToString("0.00", CultureInfo.InvariantCulture).PadRight(10)}");
            File.WriteAllLines(path, rows, new UTF8Encoding(true));
        }
        return path;
    }

    /// <summary>
    /// Same layout as the TRZ rows Export writes.
    /// </summary>
    public static string BuildTrzLine(string barcode, string name, decimal price) =>
        $"{barcode}\t{FitLeft(name, 25)}\t{price.ToString("0.00", CultureInfo.InvariantCulture).PadRight(10)}";

    /// <summary>
    /// Trims, cuts and space-pads to a fixed width: at 25, "Elma" gains 21 spaces and null becomes
    /// 25 spaces.
    /// </summary>
    private static string FitLeft(string value, int length)
    {
        string cleaned = (value ?? string.Empty).Trim();
        if (cleaned.Length > length) cleaned = cleaned[..length];
        return cleaned.PadRight(length);
    }

    /// <summary>
    /// Quotes only names holding a semicolon or quote, doubling inner quotes: Ab"c becomes "Ab""c".
    /// </summary>
    private static string CsvCell(string value)
    {
        string cleaned = (value ?? string.Empty).Trim();
        return cleaned.Contains(';') || cleaned.Contains('"') ? "\"" + cleaned.Replace("\"", "\"\"") + "\"" : cleaned;
    }
}
