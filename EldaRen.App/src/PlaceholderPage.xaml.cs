/*
 * Shows a module page whose only content is a title chosen by module key.
 */
using System.Collections.Generic;

namespace EldaRen.App;

public partial class PlaceholderPage
{
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["satis"] = "🧾 Hızlı Satış",
        ["stok"] = "📦 Stok",
        ["cari"] = "👥 Cari",
        ["fatura"] = "🧷 Fatura",
        ["etiket"] = "🏷\uFE0F Etiket Yazdırma",
        ["terazi"] = "⚖\uFE0F Terazi",
        ["raporlar"] = "📊 Raporlar",
        ["ayarlar"] = "⚙\uFE0F Ayarlar"
    };

    public PlaceholderPage(string module)
    {
        InitializeComponent();
        // An unknown key shows the raw module string as the title.
        Title.Text = Titles.TryGetValue(module, out var t) ? t : module;
    }
}
