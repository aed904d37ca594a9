/*
 * Fetches the daily USD, EUR and GBP selling rates from the central bank's XML feed. GetAsync
 * tries today and then the two previous days, and moves on when a request fails, throws or gives
 * no positive USD rate. Rate reads one currency's value from the parsed document.
 */
using System.Globalization;
using System.Xml.Linq;

namespace EldaRen.Infrastructure;

public sealed record TcmbRates(decimal Usd, decimal Eur, decimal Gbp, string Date, bool Live);

/// <summary>TCMB günlük döviz kurları (bugün yayınlanmamışsa son işlem gününe geri düşer).</summary>
public static class TcmbService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static async Task<TcmbRates> GetAsync(CancellationToken ct = default)
    {
        for (var back = 0; back <= 2; back++)
        {
            var day = DateTime.Today.AddDays(-back);
            try
            {
                // Today's file has the fixed name today; earlier days use a ddMMyyyy file inside
                // that day's yyyyMM folder.
                var stamp = back == 0 ? "today" : day.ToString("ddMMyyyy");
                var url = $"https://www.tcmb.gov.tr/kurlar/{day:yyyyMM}/{stamp}.xml";
                using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) continue;
                var xml = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var doc = XDocument.Parse(xml);
                var usd = Rate("USD", doc);
                if (usd <= 0) continue;
                return new TcmbRates(usd, Rate("EUR", doc), Rate("GBP", doc),
                    (string?)doc.Root?.Attribute("Tarih") ?? day.ToString("dd.MM.yyyy"), true);
            }
            catch
            {
                // bir sonraki gün dene
            }
        }
        // Zero rates, an empty date and Live set to false mean all three days failed.
        return new TcmbRates(0, 0, 0, string.Empty, false);
    }

    private static decimal Rate(string code, XDocument doc)
    {
        var value = doc.Descendants("Currency")
            .FirstOrDefault(x => (string?)x.Attribute("Kod") == code)?
            .Element("ForexSelling");
        // A missing currency, a missing element or unparsable text gives 0; the invariant culture
        // makes a dot the decimal separator.
        return value != null && decimal.TryParse(value.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
}
