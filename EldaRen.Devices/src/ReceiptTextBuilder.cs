/*
 * Renders a Sale as a plain-text receipt, one line per row, using a StringBuilder shared by local
 * helpers. Build writes, in order, a centred header, key/value meta rows, items, totals, payments
 * and a footer. Kv, Sep and the item-name rows go through Yaz, which cuts anything past the width;
 * centred rows are cut by CenterOf instead. When OKC is disabled, an info-slip title and
 * disclaimer replace the cash-register title and footer message.
 */
using System.Text;
using EldaRen.Core;

namespace EldaRen.Devices;

/// <summary>
/// Termal/OKC yazıcı için 42 karakter geniş düz metin fiş üretir.
/// OKC kapalıysa bilgi fişi, açıksa yazar kasa fişi başlığı basılır.
/// </summary>
public static class ReceiptTextBuilder
{
    public static string Build(
        Sale sale,
        string shopName,
        string shopAddress,
        string shopPhone,
        string terminalNo,
        bool okcEnabled,
        string? okcDocumentNo = null,
        string? footerMessage = null)
    {
        // Width used by every helper; rows are cut to it, never wrapped.
        var w = 42;
        var sb = new StringBuilder();

        var bilgiFisi = !okcEnabled;

        // ── Başlık ──
        Line(shopName);
        if (!string.IsNullOrWhiteSpace(shopAddress))
            Line(shopAddress);
        if (!string.IsNullOrWhiteSpace(shopPhone))
            Line("Tel: " + shopPhone.Trim());
        Sep('=');
        Line(bilgiFisi ? "SATIŞ FİŞİ" : "YAZAR KASA FİŞİ");
        Sep('-');

        // ── Ünsur bilgiler ──
        Kv("Fiş No:", sale.ReceiptNumber);
        Kv("Tarih:", sale.OccurredAt.ToString("dd.MM.yyyy"));
        Kv("Saat:", sale.OccurredAt.ToString("HH:mm"));
        Kv("Kasa:", terminalNo);
        if (!string.IsNullOrWhiteSpace(sale.Customer?.Name))
            Kv("Müşteri:", sale.Customer.Name);
        if (!string.IsNullOrWhiteSpace(okcDocumentNo))
            Kv("Belge No:", okcDocumentNo);
        Sep('-');

        // ── Satırlar ──
        var satirNo = 0;
        // Items are sorted by LineNumber, but the printed number is a fresh counter from 1, so
        // gaps in LineNumber do not show.
        foreach (var item in sale.Items.OrderBy(x => x.LineNumber))
        {
            satirNo++;
            Yaz($"{satirNo}. {item.ProductName}");
            Kv(
                $"   {item.Quantity:N2} {item.UnitCode} x {item.UnitPrice:N2}",
                item.LineTotal.ToString("N2"));
            if (item.DiscountAmount > 0)
                Kv("   İskonto", "-" + item.DiscountAmount.ToString("N2"));
        }
        // A sale with no items still prints a marker row so the section is not blank.
        if (satirNo == 0)
            Yaz("(kalem yok)");
        Sep('-');

        // ── Toplamlar ──
        Kv("TOPLAM", sale.GrossSubtotal.ToString("N2"));
        if (sale.DiscountTotal > 0)
            Kv("İNDİRİM", "-" + sale.DiscountTotal.ToString("N2"));
        Kv("KDV", sale.TaxTotal.ToString("N2"));
        Sep('=');
        Kv("GENEL TOPLAM", sale.GrandTotal.ToString("N2"));
        Sep('=');

        // ── Ödemeler ──
        foreach (var pay in sale.Payments)
        {
            // Known payment codes get Turkish labels; any other code prints unchanged.
            var label = pay.Method switch
            {
                "CASH" => "NAKİT",
                "CARD" => "KART",
                "LIMIT" => "LİMİT",
                _ => pay.Method
            };
            Kv(label, pay.Amount.ToString("N2"));
        }
        if (sale.ChangeTotal > 0)
            Kv("PARA ÜSTÜ", sale.ChangeTotal.ToString("N2"));
        Sep('-');

        // ── Dipnot ──
        if (bilgiFisi)
        {
            Line("Bu bir bilgi fişidir.");
            Line("Resmi fiş yerine geçmez.");
        }
        else if (!string.IsNullOrWhiteSpace(footerMessage))
            Line(footerMessage);
        else
            Line("Bizi tercih ettiğiniz için teşekkürler.");

        return sb.ToString();

        void Yaz(string s = "") => sb.AppendLine(s.Length > w ? s.Substring(0, w) : s);

        // Metni ortalar.
        void Line(string s) { sb.AppendLine(CenterOf(s, w)); }

        // Etiket solda, değer sağa yaslanır.
        void Kv(string left, string right)
        {
            if (right == null) right = string.Empty;
            // Fills the gap so the value ends at column 42: left "KDV" (3) and a 5-character value
            // leave 34 spaces. If both sides exceed the width, one space is kept and Yaz cuts the
            // row, losing the value's end.
            var avail = Math.Max(1, w - left.Length - right.Length);
            Yaz(left + new string(' ', avail) + right);
        }

        void Sep(char c = '-') => Yaz(new string(c, w));
    }

    /// <summary>
    /// Pads only on the left, so the row carries no trailing spaces. For example, a 10-character
    /// title gets (42 - 10) / 2 = 16 spaces.
    /// </summary>
    private static string CenterOf(string s, int w)
    {
        if (s.Length > w) s = s.Substring(0, w);
        var pad = (w - s.Length) / 2;
        return new string(' ', pad) + s;
    }
}
