/*
 * Defines the supported scale brand names, a weight reading record, and drivers that turn one text
 * line from a scale into kilograms. ScaleDriverBase holds the shared parsing. Each brand subclass
 * only sets its Brand name and the request commands it offers, each ending in a carriage return,
 * or, for Seles, marks itself read-only. ScaleDriverFactory picks a driver from a brand string and
 * falls back to the generic RS232 driver for anything it does not recognise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EldaRen.Devices
{
    public static class ScaleBrands
    {
        public const string CasErJr = "CAS ER JR";
        public const string CasErPlus = "CAS ER Plus";
        public const string Seles = "Seles";
        public const string TemEge = "Tem Ege";
        public const string Digi = "Digi";
        public const string Dibal = "Dibal";
        public const string Generic = "Özel RS232";

        /// <summary>
        /// Lists every brand constant above, in declaration order.
        /// </summary>
        public static readonly string[] All = new[]
        {
            CasErJr, CasErPlus, Seles, TemEge, Digi, Dibal, Generic
        };
    }

    public sealed record ScaleWeightReading(
        decimal WeightKg,
        bool IsStable,
        string RawData,
        DateTime ReadAt)
    {
        /// <summary>
        /// The format drops trailing zeros, so 1.250 becomes '1.25 kg'.
        /// </summary>
        public string WeightText => $"{WeightKg:0.###} kg";
        /// <summary>
        /// Example: 1.25 kg gives '1250 g'.
        /// </summary>
        public string GramText => $"{decimal.Round(WeightKg * 1000m, 0):0} g";
    }

    public abstract class ScaleDriverBase : IScaleDriver
    {
        /// <summary>
        /// Optional sign, digits, and at most one dot- or comma-separated fraction; a comma is read
        /// as the decimal point, so '1,250' parses as 1.25.
        /// </summary>
        private static readonly Regex NumberRegex = new("[-+]?\\d+(?:[\\.,]\\d+)?", RegexOptions.Compiled);

        public abstract string Brand { get; }

        public virtual IReadOnlyList<string> DefaultRequestCommands => Array.Empty<string>();

        public virtual bool IsReadOnly => false;

        public virtual bool TryParse(string raw, out ScaleWeightReading reading)
        {
            // The out value is set to a zero, unstable reading first, so it is defined even when
            // parsing fails.
            reading = new ScaleWeightReading(0, false, raw ?? string.Empty, DateTime.Now);
            if (string.IsNullOrWhiteSpace(raw)) return false;

            var text = raw.Trim();
            var upper = text.ToUpperInvariant();
            // A line is stable exactly when none of US, UNSTABLE, OL or ERR occurs anywhere in the
            // upper-cased text, since the second clause is then always met by the absent US.
            var isStable = !(upper.Contains("US", StringComparison.Ordinal) ||
                             upper.Contains("UNSTABLE", StringComparison.Ordinal) ||
                             upper.Contains("OL", StringComparison.Ordinal) ||
                             upper.Contains("ERR", StringComparison.Ordinal)) &&
                           (upper.Contains("ST", StringComparison.Ordinal) ||
                            upper.Contains("STABLE", StringComparison.Ordinal) ||
                            !upper.Contains("US", StringComparison.Ordinal));

            // The last numeric token wins, so in 'ST,GS,+001.250kg' the value is 1.250.
            var number = NumberRegex.Matches(text)
                .Cast<Match>()
                .LastOrDefault(x => decimal.TryParse(x.Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out _));

            if (number is null) return false;
            var value = decimal.Parse(number.Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            // Negative weights are rejected, and the out value keeps the zero reading.
            if (value < 0) return false;

            // KG anywhere forces kilograms. Otherwise ' G', a trailing G or GRAM marks grams, so
            // '250 g' becomes 0.25 kg, while a bare number is taken as kilograms.
            var isGram = !upper.Contains("KG", StringComparison.Ordinal) &&
                         (upper.Contains(" G", StringComparison.Ordinal) ||
                          upper.EndsWith("G", StringComparison.Ordinal) ||
                          upper.Contains("GRAM", StringComparison.Ordinal));
            var kilogram = isGram ? value / 1000m : value;

            reading = new ScaleWeightReading(decimal.Round(kilogram, 3), isStable, raw, DateTime.Now);
            return true;
        }
    }

    public sealed class CasErJrDriver : ScaleDriverBase
    {
        public override string Brand => ScaleBrands.CasErJr;

        public override IReadOnlyList<string> DefaultRequestCommands => ["W\r", "SI\r"];
    }

    public sealed class CasErPlusDriver : ScaleDriverBase
    {
        public override string Brand => ScaleBrands.CasErPlus;

        public override IReadOnlyList<string> DefaultRequestCommands => ["W\r", "SI\r"];
    }

    public sealed class SelesDriver : ScaleDriverBase
    {
        public override string Brand => ScaleBrands.Seles;

        /// <summary>
        /// Offers no request commands and reports itself read-only.
        /// </summary>
        public override bool IsReadOnly => true;
    }

    public sealed class TemEgeDriver : ScaleDriverBase
    {
        public override string Brand => ScaleBrands.TemEge;

        public override IReadOnlyList<string> DefaultRequestCommands => ["W\r"];
    }

    public sealed class DigiDriver : ScaleDriverBase
    {
        public override string Brand => ScaleBrands.Digi;

        public override IReadOnlyList<string> DefaultRequestCommands => ["SI\r", "W\r"];
    }

    public sealed class DibalDriver : ScaleDriverBase
    {
        public override string Brand => ScaleBrands.Dibal;

        public override IReadOnlyList<string> DefaultRequestCommands => ["P\r", "W\r"];
    }

    public sealed class GenericRs232Driver : ScaleDriverBase
    {
        public override string Brand => ScaleBrands.Generic;

        public override IReadOnlyList<string> DefaultRequestCommands => ["W\r", "SI\r", "P\r"];
    }

    public static class ScaleDriverFactory
    {
        /// <summary>
        /// Matching is case-sensitive after trimming; null, an unknown name or a different casing
        /// gets the generic driver.
        /// </summary>
        public static IScaleDriver Create(string? brand) => brand?.Trim() switch
        {
            ScaleBrands.CasErJr => new CasErJrDriver(),
            ScaleBrands.CasErPlus => new CasErPlusDriver(),
            ScaleBrands.Seles => new SelesDriver(),
            ScaleBrands.TemEge => new TemEgeDriver(),
            ScaleBrands.Digi => new DigiDriver(),
            ScaleBrands.Dibal => new DibalDriver(),
            _ => new GenericRs232Driver()
        };
    }
}
