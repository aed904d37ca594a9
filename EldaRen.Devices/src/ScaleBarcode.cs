using System;
using System.Linq;

namespace EldaRen.Devices
{
    /// <summary>
    /// Terazi etiketli EAN13 barkodlarını çözer:
    /// prefix 27..,28..,29.. + 7 haneli ürün kodu + 5 haneli gram + kontrol hanesi.
    /// Örnek: 2700365026278 – ürün kod 2700365 ve 02627 gram (2.627 kg).
    /// </summary>
    public static class ScaleBarcode
    {
        public sealed record Parsed(string ProductCode, decimal Kilograms);

        public static bool TryParse(string? barcode, out Parsed? parsed)
        {
            parsed = null;
            var raw = (barcode ?? string.Empty).Trim();
            // The code must be exactly 13 digits after trimming. The check digit is verified
            // before the prefix.
            if (raw.Length != 13 || !raw.All(char.IsDigit)) return false;
            if (BarcodeEncoder.CheckDigit(raw[..12]).ToString() != raw[12].ToString()) return false;

            var marker = raw[..2];
            if (marker != "27" && marker != "28" && marker != "29") return false;

            // Digits 8–12 hold grams. A zero weight is rejected.
            if (!int.TryParse(raw.Substring(7, 5), out var grams) || grams <= 0)
                return false;

            // The product code keeps the 2-digit prefix. For example, 2700365026278 gives
            // "2700365" and 2627 g, which is 2.627 kg.
            parsed = new Parsed(raw[..7], Math.Round(grams / 1000m, 3, MidpointRounding.AwayFromZero));
            return parsed.Kilograms > 0;
        }
    }
}
