/*
 * Checks whether a string is '#' followed by six or eight hex digits, and Normalize returns such
 * input trimmed and uppercased or the default color otherwise.
 */
namespace EldaRen.Core;

public static class ColorCodes
{
    public const string Default = "#2196F3";

    public static bool IsHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim();
        if (normalized.Length is not (7 or 9))
            return false;

        if (normalized[0] != '#')
            return false;

        for (var index = 1; index < normalized.Length; index++)
        {
            if (!Uri.IsHexDigit(normalized[index]))
                return false;
        }

        return true;
    }

    public static string Normalize(string? value)
    {
        if (!IsHex(value))
            return Default;

        // Example: " #ab12cd " becomes "#AB12CD".
        return value!.Trim().ToUpperInvariant();
    }
}
