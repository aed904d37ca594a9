namespace EldaRen.Devices;

/// <summary>EAN-13 kontrol hanesi ve çubuk deseni.</summary>
public static class BarcodeEncoder
{
    // Sol yarıda L (tek) ve G (çift) kodları, sağ yarıda R kodları; ilk hane L/G sırasını seçer.
    private static readonly string[] LCodes = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    private static readonly string[] GCodes = ["0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111"];
    private static readonly string[] RCodes = ["1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100"];
    private static readonly string[] Parity = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    /// <summary>12 hanenin EAN-13 kontrol hanesi: tek sıradakiler ×1, çift sıradakiler ×3.</summary>
    public static int CheckDigit(string twelveDigits)
    {
        var sum = 0;
        for (var i = 0; i < 12; i++)
            sum += (twelveDigits[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// 95 modüllük EAN-13 deseni (true = siyah çubuk). 12 hane verilirse kontrol hanesi eklenir;
    /// 13 hanede kontrol hanesi tutmazsa ya da hane dışı karakter varsa null.
    /// </summary>
    public static bool[]? TryEncodeEan13(string? code)
    {
        var digits = (code ?? string.Empty).Trim();
        if (digits.Length is not (12 or 13) || !digits.All(char.IsAsciiDigit)) return null;
        var check = CheckDigit(digits[..12]);
        if (digits.Length == 13 && digits[12] - '0' != check) return null;
        if (digits.Length == 12) digits += check;

        var pattern = new System.Text.StringBuilder("101");
        var parity = Parity[digits[0] - '0'];
        for (var i = 1; i <= 6; i++)
            pattern.Append((parity[i - 1] == 'L' ? LCodes : GCodes)[digits[i] - '0']);
        pattern.Append("01010");
        for (var i = 7; i <= 12; i++)
            pattern.Append(RCodes[digits[i] - '0']);
        pattern.Append("101");
        return pattern.ToString().Select(c => c == '1').ToArray();
    }
}
