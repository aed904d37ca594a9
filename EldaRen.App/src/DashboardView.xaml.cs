/*
 * Builds the day's dashboard. On load or on Refresh it queries ReportService for today's sales,
 * cash and profit, a 14-day sales trend, 30-day product sales and the critical stock list. It then
 * rebuilds the KPI cards, three charts and the short critical-stock list, and starts a separate
 * exchange-rate fetch. Report summaries arrive as formatted strings, so SummaryNumber turns them
 * back into decimals. Any failure during a refresh is only logged, which can leave the view partly
 * rebuilt.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EldaRen.Application;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Günün karar özeti: KPI kartları, grafikler, kurlar ve kritik stok; kaynak ReportService.
/// </summary>
public partial class DashboardView : UserControl
{
    private readonly EkoDbContext _db;
    private readonly ReportService _service;

    public DashboardView(EkoDbContext db)
    {
        InitializeComponent();
        _db = db;
        // One service is built over the injected context and reused by every refresh.
        _service = new ReportService(db);
        // Month and weekday names come from the current culture.
        DateText.Text = DateTime.Today.ToString("dd MMMM yyyy dddd");
        // WPF can raise Loaded more than once, for example when the control is re-added to the
        // tree, and each time starts a full refresh.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// RefreshAsync catches its own exceptions, so this async void handler does not let them
    /// escape.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    // Karar odaklı 4 renk — KPI tipinde her zaman aynı renk (veri şekli değişse bile).
    private static readonly (string Accent, string Tint)[] KpiColors =
    {
        ("#1565C0", "#E3F2FD"), // 0 Ciro
        ("#2E7D32", "#E8F5E9"), // 1 Kâr
        ("#EF6C00", "#FFF3E0"), // 2 Sepet
        ("#6A1B9A", "#F3E5F5"), // 3 Kritik
    };

    /// <summary>
    /// The report calls are awaited one at a time, so the shared context never runs two queries at
    /// once.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var today = DateTime.Today;
            var sales = await _service.SalesSummaryAsync(today, today);
            var cash = await _service.CashReportAsync(today, today);
            var profit = await _service.ProfitReportAsync(today, today, null);
            // The range from today minus 13 days to today, inclusive, covers 14 days.
            var trend = await _service.SalesSummaryAsync(today.AddDays(-13), today);
            // Product ranking covers 30 days inclusive; only its first ten rows are charted.
            var top = await _service.ProductSalesAsync(today.AddDays(-29), today, null);
            var stock = await _service.StockReportAsync(null, onlyCritical: true);

            // KPI kartları
            KpiPanel.Children.Clear();
            // The sub-line shows the sales table's row count as a number of days, next to the
            // parsed sale count.
            AddKpi("BUGÜNKÜ CİRO", $"{SummaryNumber(sales, "Ciro"):N2} TL", 0,
                $"{sales.Table.Rows.Count} gün • {SummaryNumber(sales, "Satış adedi"):N0} satış");
            // The margin is shown as the raw summary string, and "-" is used when its value is
            // null.
            AddKpi("BUGÜNKÜ KÂR", $"{SummaryNumber(profit, "Brüt kâr"):N2} TL", 1,
                "Marj " + (profit.Summary.FirstOrDefault(s => s.Label == "Marj").Value ?? "-"));
            AddKpi("ORT. SEPET", $"{SummaryNumber(sales, "Ort. sepet"):N2} TL", 2, "bugün");
            // The card counts rows of the critical-only stock report.
            AddKpi("KRİTİK STOK", $"{stock.Table.Rows.Count} çeşit", 3, "tamamlanacak sayım");

            // 3D GRAFİKLER
            TrendHost.Content = new VisualHost(Charts3D.RenderBars(
                trend.Table.Rows.Cast<DataRow>()
                    .Select(r => (r["Tarih"]?.ToString() ?? string.Empty, r["Ciro"] as decimal? ?? 0)).ToList(), 520, 240), 520, 240);
            // The credit row is left out of the pie because it holds no collected payment. A cell
            // that is not a decimal, including DBNull, plots as 0.
            PayHost.Content = new VisualHost(Charts3D.RenderPie(
                cash.Table.Rows.Cast<DataRow>()
                    .Where(r => r["Yöntem"]?.ToString() != "Veresiye (tahsil yok)")
                    .Select(r => (r["Yöntem"]?.ToString() ?? string.Empty, r["Tutar"] as decimal? ?? 0)).ToList(), 380, 260), 380, 260);
            // Take(10) keeps the first ten rows in the order the report returns them.
            TopHost.Content = new VisualHost(Charts3D.RenderHBars(
                top.Table.Rows.Cast<DataRow>().Take(10)
                    .Select(r => (r["Ürün"]?.ToString() ?? string.Empty, r["Ciro"] as decimal? ?? 0)).ToList(), 640, 320), 640, 320);

            // KRİTİK STOK listesi
            var critical = stock.Table.Rows.Cast<DataRow>().Take(6)
                .Select(r => $"• {r["Ürün"]} ({r["Miktar"]})");
            // The query is lazy: Any and Join each enumerate it, and an empty result shows the
            // placeholder text.
            CriticalText.Text = critical.Any() ? string.Join("\n", critical) : "Kritik stok yok.";

            // The fetch is deliberately not awaited, so a slow or offline rate service does not
            // delay the dashboard. LoadFxAsync handles its own errors.
            _ = LoadFxAsync(); // çevrimdışıysa sessizce geç
        }
        catch (Exception ex)
        {
            // The error is logged but not shown; cards cleared earlier may stay empty.
            EldaRen.Infrastructure.FileLogger.Write("Report", "dashboard-error", ex.ToString());
        }
    }

    // TCMB kurları.
    private async Task LoadFxAsync()
    {
        try
        {
            var rates = await EldaRen.Infrastructure.TcmbService.GetAsync();
            // When the service reports the rates are not live, the offline message is shown
            // instead of numbers.
            FxText.Text = rates.Live
                ? $"USD  {rates.Usd:N4} TL\nEUR  {rates.Eur:N4} TL\nGBP  {rates.Gbp:N4} TL\n({rates.Date})"
                : "Çevrimdışı — kur alınamadı.";
        }
        catch { FxText.Text = "Çevrimdışı — kur alınamadı."; }
    }

    private void AddKpi(string label, string value, int colorIndex, string sub)
    {
        // The modulo keeps any index in range, for example 5 % 4 = 1.
        var (accent, tint) = KpiColors[colorIndex % KpiColors.Length];
        var card = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Colors.White),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 0),
            BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accent)),
            BorderThickness = new Thickness(0, 4, 0, 0),
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accent)) });
        stack.Children.Add(new TextBlock { Text = value, FontSize = 24, FontWeight = FontWeights.Black, Margin = new Thickness(0, 4, 0, 0) });
        stack.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = System.Windows.Media.Brushes.Gray });
        card.Child = stack;
        KpiPanel.Children.Add(card);
    }

    /// <summary>Label'a göre summary değeri sayı çek ("1.234,56 TL" → decimal); yok/çözülmezse 0.</summary>
    internal static decimal SummaryNumber(ReportResult r, string label)
    {
        // Entries are matched on their exact label text.
        var raw = r.Summary.FirstOrDefault(s => s.Label == label).Value;
        // The first space-separated token is taken and '%' is stripped, then it is parsed with
        // tr-TR rules. "1.234,56 TL" becomes "1.234,56", which is 1234.56, and "12,5%" becomes
        // 12.5. A missing or unparsable value yields 0.
        return raw != null && decimal.TryParse(raw.Split(' ')[0].Trim('%'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out var v) ? v : 0;
    }
}
