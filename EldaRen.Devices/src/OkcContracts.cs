/*
 * Holds the OKC device settings and the records for receipt lines, payments and results, plus
 * keyword checks that sort device error text and payment method names. Every check first
 * lower-cases the text and maps the Turkish letters ı, ğ, ü, ş, ö and ç to plain ASCII, then tests
 * for substrings. So messages written with or without Turkish characters match the same keywords.
 * The helpers are static and share no state.
 */
namespace EldaRen.Devices;

/// <summary>
/// OKC ayarları.
/// </summary>
public sealed record OkcSettings
{
    public bool Enabled { get; init; }
    public string Brand { get; init; } = "YOK";
    public string ConnectionType { get; init; } = "SERIAL";
    public string PortOrIp { get; init; } = "COM1";
    public int BaudOrPort { get; init; } = 9600;
    public string KasaNo { get; init; } = "1";
    public string ServiceUrl { get; init; } = string.Empty;
    public string SerialNo { get; init; } = string.Empty;
    public string HuginTokenId { get; init; } = string.Empty;
    public string HuginOkcId { get; init; } = string.Empty;
    public string IntegrationType { get; init; } = "PC_LINK";
    public string LibraryDirectory { get; init; } = string.Empty;
    public int ApplicationNo { get; init; } = 1;
    public int TimeoutMs { get; init; } = 5000;
    public bool BlockKeysOnConnect { get; init; } = true;
    /// <summary>KDV bölüm numaraları (1-16).</summary>
    public byte InposVat0Section { get; init; } = 4;
    /// <summary>
    /// The defaults give each VAT rate its own section: 20% goes to 1, 10% to 2, 1% to 3 and 0% to
    /// 4.
    /// </summary>
    public byte InposVat1Section { get; init; } = 3;
    public byte InposVat10Section { get; init; } = 2;
    public byte InposVat20Section { get; init; } = 1;
    /// <summary>Ciro analizi grupları.</summary>
    public string InposVat0Group { get; init; } = "D";
    /// <summary>
    /// The groups follow the same order as the sections, from A for 20% to D for 0%.
    /// </summary>
    public string InposVat1Group { get; init; } = "C";
    public string InposVat10Group { get; init; } = "B";
    public string InposVat20Group { get; init; } = "A";
    /// <summary>Fiş limiti; 0 = kapalı.</summary>
    public decimal ReceiptLimit { get; init; }

    /// <summary>
    /// A new instance is built on every read, with all of the initialiser defaults above.
    /// </summary>
    public static OkcSettings Default => new();

    /// <summary>Fiş limiti açık (>0) ve doküman tutarı o limiti aşıyorsa true.</summary>
    public bool ExceedsReceiptLimit(decimal grandTotal) => ReceiptLimit > 0m && grandTotal > ReceiptLimit;
}

/// <summary>Fiş/Z/offline yazıcı işlem sonucu.</summary>
public sealed record OkcResult(bool Ok, string Message, string? DocumentNo = null);

/// <summary>Ortak OKC hata sınıflandırması.</summary>
public static class OkcErrors
{
    /// <summary>
    /// Null or blank text is never treated as a card failure. For example, "Kredi kartı reddedildi"
    /// folds to "kredi karti reddedildi", which contains "kredi", so the result is true.
    /// </summary>
    public static bool IsCardFailure(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        var folded = Fold(message);
        return folded.Contains("kart") || folded.Contains("card") || folded.Contains("kredi") || folded.Contains("eft");
    }

    /// <summary>
    /// The keyword test is the same as in IsCardFailure, but here it is applied to a payment method
    /// name. For example, "EFT-POS" folds to "eft-pos" and matches "eft".
    /// </summary>
    public static bool IsCardMethod(string? method)
    {
        if (string.IsNullOrWhiteSpace(method))
            return false;
        var folded = Fold(method);
        return folded.Contains("kart") || folded.Contains("card") || folded.Contains("kredi") || folded.Contains("eft");
    }

    /// <summary>
    /// The text is lower-cased before the letters are swapped, so the mapping only needs the
    /// lower-case forms.
    /// </summary>
    private static string Fold(string value) =>
        value.ToLowerInvariant()
            .Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u')
            .Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
}

/// <summary>Hata durumunda ödeme + fiskal belge kurtarma kararları.</summary>
public static class FiscalRecovery
{
    /// <summary>Cihazdan fiş teyit edilemedi (zaman aşımı, yanıt yok, bağlantı) — durum belirsiz.</summary>
    public static bool IsUncertainFailure(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        // The same folding as OkcErrors.Fold is repeated here inline.
        var folded = message.ToLowerInvariant()
            .Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u')
            .Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
        // Several keywords are word stems. For example, "Bağlantı hatası" folds to "baglanti
        // hatasi", which contains "baglant", so the failure is counted as uncertain.
        return folded.Contains("timeout") || folded.Contains("zaman") || folded.Contains("cevap")
            || folded.Contains("yanit") || folded.Contains("baglant") || folded.Contains("connection")
            || folded.Contains("ulasilam") || folded.Contains("surede tamamlanmadi");
    }

    /// <summary>Cihaz fiş toplamı doküman toplamına toleransla eşit mi (kuruş farkları için 1,00).</summary>
    public static bool TotalsMatch(decimal deviceTotal, decimal grandTotal, decimal tolerance = 1m)
        => Math.Abs(deviceTotal - grandTotal) <= tolerance;
}

/// <summary>Fiş satırı.</summary>
public sealed record OkcReceiptLine(
    string Name, decimal Quantity, decimal UnitPrice, decimal TaxRate, decimal LineTotal,
    string Barcode = "", byte? Section = null);

/// <summary>Fiş ödemesi — belirli bir ödeme aracıyla.</summary>
public sealed record OkcReceiptPayment(string Method, decimal Amount);
