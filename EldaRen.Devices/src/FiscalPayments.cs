namespace EldaRen.Devices;

/// <summary>
/// ÖKC sürücülerinin paylaştığı ödeme normalizasyonu: sıfır/negatif tutarlar elenir,
/// sıralama korunur, tolerans üstündeki fazlalık NAKİT ödemelerden düşülür; nakitle
/// kapatılamayan fazlalık reddedilir.
/// </summary>
public static class FiscalPayments
{
    /// <summary>Normalizasyon sonucu. [Ok=false] ise fiş KESİLMEZ, [Message] gösterilir.</summary>
    public sealed record Normalized(bool Ok, string Message, List<Pay> Payments)
    {
        public static Normalized Fail(string message) => new(false, message, new());
    }

    public static Normalized Normalize(decimal netTotal, IEnumerable<Pay> payments)
    {
        // Amounts of zero or below are dropped and the rest copied, so the caller's sequence is
        // never modified and order is kept.
        var list = payments.Where(p => p.Amount > 0).Select(p => new Pay(p.Method, p.Amount)).ToList();
        if (list.Count == 0)
            return Normalized.Fail("Cihaza gönderilecek ödeme yok.");

        // Rounded to two decimals; a difference up to 0.005 counts as exact, so 100.004 paid
        // against 100.00 passes unchanged.
        var over = Math.Round(list.Sum(p => p.Amount) - netTotal, 2);
        if (over <= 0.005m) return new(true, string.Empty, list);

        // Tolerans: NAKİT tutarından düş (sonuna doğru) — kart tutarı her zaman gerçek hesap.
        // Walks from the end so the last cash entries absorb overpayment first; card and other
        // methods are never reduced.
        for (var i = list.Count - 1; i >= 0 && over > 0.005m; i--)
        {
            if (list[i].Method != "CASH") continue;
            // Example: total 100, card 60 plus cash 50 gives over 10; cash becomes 40.
            var take = Math.Min(list[i].Amount, over);
            list[i] = list[i] with { Amount = Math.Round(list[i].Amount - take, 2) };
            over = Math.Round(over - take, 2);
        }
        // Leftover overpayment means non-cash methods alone exceed the total, so the receipt is
        // refused.
        if (over > 0.005m)
            return Normalized.Fail(
                $"Kart/diğer ödeme ({netTotal + over:N2} TL) satış toplamını ({netTotal:N2} TL) aşıyor. " +
                $"Kart tutarını düzeltip tekrar deneyin.");

        // Cash entries reduced to zero are removed so they are not sent to the device.
        list.RemoveAll(p => p.Amount <= 0);
        return new(true, string.Empty, list);
    }

    public sealed record Pay(string Method, decimal Amount);
}
