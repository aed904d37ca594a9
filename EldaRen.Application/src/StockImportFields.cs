/*
 * Maps spreadsheet column headers to stock import fields and turns cell text into numbers, tax
 * rates and flags. NormalizeHeader flattens a header, and AutoMap compares each flattened header
 * with fixed alias lists to build a field key to column index map. ParseDecimal reads Turkish and
 * invariant number formats, and ParseTax adds fraction-or-percent handling on top of it.
 * Unreadable numbers raise EkoValidationException carrying the field label; two records carry
 * import progress and outcome.
 */
using EldaRen.Core;

namespace EldaRen.Application;


/// <summary>
/// Alan tanımı + otomatik sütun eşleme: normalizasyonlu eş anlamlı ad listesi.
/// </summary>
public static class StockImportFields
{
    /// <summary>
    /// Key matches the Aliases keys and the keys AutoMap returns; only "code" and "name" are
    /// Required, and their labels carry a star.
    /// </summary>
    public sealed record Field(string Key, string Label, bool Required);

    /// <summary>İçe aktarmada desteklenen tüm alanlar.</summary>
    public static readonly Field[] All =
    [
        new("code",       "Stok Kodu *",    true),
        new("name",       "Ürün Adı *",     true),
        new("shortName",  "Kısa Ad",        false),
        new("barcode1",   "Barkod",         false),
        new("barcode2",   "İkinci Barkod",  false),
        new("category",   "Kategori",       false),
        new("brand",      "Marka",          false),
        new("unit",       "Birim",          false),
        new("buyPrice",   "Alış Fiyatı",    false),
        new("salePrice",  "Satış Fiyatı",   false),
        new("taxRate",    "KDV (%)",        false),
        new("stock",      "Stok",           false),
        new("minStock",   "Min. Stok",      false),
        new("maxStock",   "Maks. Stok",     false),
        new("isScale",    "Terazi Ürünü",   false),
        new("isWeighted", "Gramajlı",       false),
        new("description","Açıklama",       false),
        new("isActive",   "Aktif",          false),
    ];

    /// <summary>Normalizasyonlu başlık → eş anlamlı adlar.</summary>
    private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["code"]        = ["kod", "kodu", "stokkodu", "stokkod", "urunkodu", "productcode", "kartkodu"],
        ["name"]        = ["ad", "adi", "stokadi", "stokad", "urunadi", "urunad", "name", "productname",
                           "tanim", "urun"],
        ["shortName"]   = ["kisaad", "kisaadi", "shortname"],
        ["barcode1"]    = ["barkod", "barcode", "ean", "barkodno"],
        ["barcode2"]    = ["barkod2", "ikincibarkod", "barcode2", "barkodno2"],
        ["category"]    = ["kategori", "category", "grup", "kategoriadi", "anagrup", "anagrupadi"],
        ["brand"]       = ["marka", "brand"],
        ["unit"]        = ["birim", "unit", "birimkod"],
        ["buyPrice"]    = ["alisfiyati", "alis", "alisfiyat", "alisfiyati1", "cost", "buyprice", "maliyet"],
        ["salePrice"]   = ["satisfiyati", "satis", "satisfiyat", "satisfiyati1", "fiyat", "price",
                           "saleprice", "satis_fiyati"],
        ["taxRate"]     = ["kdv", "tax", "kdvorani", "vergiorani", "kdv %"],
        ["stock"]       = ["stok", "miktar", "quantity", "stokmiktari", "mevcut"],
        ["minStock"]    = ["minstok", "min", "kritikstok", "minimum", "altlimit", "minstokmiktari"],
        ["maxStock"]    = ["maksstok", "maks", "maksimum", "ustlimit"],
        ["isScale"]     = ["terazi", "teraziurunu", "scale", "teraziye"],
        ["isWeighted"]  = ["gramajli", "gramaj", "agirlikli", "weighted", "tartilan", "kefeli"],
        ["description"] = ["aciklama", "description", "not", "notlar"],
        ["isActive"]    = ["aktif", "active", "durum", "aktifmi"],
    };

    /// <summary>Başlığı karşılaştırma için normalize eder: küçük harf, Türkçe karakterler
    /// sadeleşir, boşluk ve "_", "-", "%", "." atılır.</summary>
    public static string NormalizeHeader(string? value)
    {
        // Spaces, "_", "-", "%" and "." are removed, so "Satış Fiyatı" and "satis_fiyati" both
        // become "satisfiyati". ToLowerInvariant leaves "İ" as it is, so it is mapped by hand.
        return (value ?? string.Empty).Trim().ToLowerInvariant()
            .Replace("İ", "i").Replace("ı", "i").Replace("ğ", "g").Replace("ü", "u").Replace("ş", "s").Replace("ö", "o").Replace("ç", "c")
            .Replace(" ", "").Replace("_", "").Replace("-", "").Replace("%", "").Replace(".", "");
    }

    /// <summary>
    /// Başlık listesi → { alanKey → sütun indeksi }. Yalnızca tam eşleşme sayılır;
    /// daha önce eşleşmiş alan yeniden eşlenmez (ilk uyan sütun kazanır).
    /// </summary>
    public static Dictionary<string, int> AutoMap(IReadOnlyList<string> headers)
    {
        // Fields with no matching header are simply absent from the result, so callers must check
        // for keys rather than expect every field.
        var map = new Dictionary<string, int>();

        for (int i = 0; i < headers.Count; i++)
        {
            string normalized = NormalizeHeader(headers[i]);

            // Blank or separator-only headers normalize to an empty string and are skipped so they
            // never claim a field.
            if (normalized.Length == 0) continue;

            foreach (var (field, aliases) in Aliases)
            {
                // Once a field has a column, later columns with a matching alias are ignored, so
                // for headers "Kod" then "Stok Kodu" the code field keeps index 0.
                if (map.ContainsKey(field)) continue;

                // Tam eşleşme
                if (aliases.Contains(normalized))
                {
                    // No alias appears under two keys, so one header fills at most one field.
                    map[field] = i;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Sayı ayrıştırma: "1.234,56" (TR), "1234.56" (ISO), "1,234.56" (EN), "25%" gibi karma.
    /// Boş → 0; ayrıştırılamazsa doğrulama hatası.
    /// </summary>
    public static decimal ParseDecimal(string? text, string label)
    {
        // The percent sign is dropped before parsing, so "25%" reads as 25.
        string t = (text ?? string.Empty).Trim().Replace("%", "");

        // Empty or whitespace input yields 0 instead of an error.
        if (t.Length == 0) return 0m;

        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        // Yalnızca "." varsa değişmez kültür; aksi hâlde önce tr-TR, sonra değişmez kültür.
        if (t.Contains('.') && !t.Contains(','))
        {
            // With only dots present, invariant rules apply: "1234.56" gives 1234.56.
            if (decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal v))
                return v;
        }
        else if (decimal.TryParse(t, System.Globalization.NumberStyles.Number, tr, out decimal v1)
                 || decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v1)) return v1;

        // Reached when every attempted parse failed; the message carries the label and the
        // original untrimmed text.
        throw new EkoValidationException($"{label} sayı olmalı: '{text}'");
    }

    public static decimal ParseTax(string? text)
    {
        // Empty tax text parses to 0, which passes the range check below.
        decimal v = ParseDecimal(text, "KDV");
        // Ondalık (0.18 → 18) veya yüzde (18).
        if (v > 0m && v < 1m) v *= 100m;
        // "0,08" becomes 0.08 and then 8; "1" stays 1, so a value of one means one percent.
        if (v < 0m || v > 100m) throw new EkoValidationException($"KDV %0–%100 arasında olmalı: '{text}'");
        return v;
    }

    public static bool ParseBool(string? text, bool defaultValue)
    {
        // Trimming and lowercasing let "EVET" and " evet " both count as true.
        string t = (text ?? string.Empty).Trim().ToLowerInvariant();
        if (t.Length == 0) return defaultValue;

        // Any non-empty text not in the list, such as "yes", yields false rather than the default.
        return t switch
        {
            "evet" or "true" or "açık" or "acik" or "aktif" or "+" or "1" or "e" or "x" => true,
            _ => false
        };
    }
}

/// <summary>Adım ilerleme bilgisi — UI durum metnini güncellemek için.</summary>
public sealed record ImportProgress(int Done, int Total, string Code = "", string Name = "", string Price = "", string Stock = "");

/// <summary>
/// Inserted and Updated count rows written, Errors collects per-row messages, and WrittenCodes
/// lists the stock codes that were stored.
/// </summary>
public sealed record ImportResult(int Inserted, int Updated, List<string> Errors, IReadOnlyList<string> WrittenCodes);
