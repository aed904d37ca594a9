/*
 * Shows one day-end record and prints it. The window opens either with an existing record, fetched
 * by id on Loaded (with the take button hidden), or empty until the user takes today's day-end
 * through DayEndService. _record is the shared state: Render, the 80mm text, A4 printing and the Z
 * flow all read it, and the print commands refuse to run while it is null. The Z report picks a
 * fiscal-device service from saved settings by brand and sends an end-of-day command. On success
 * it marks the record and reloads it so the new status is rendered.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Gün sonu: paketleme, gösterim, A4 ve 80mm yazdırma, Z raporu.
/// </summary>
public partial class DayEndWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly string _username;
    private readonly DayEndService _service;
    /// <summary>
    /// Null until a record is loaded or taken. A null value means "not taken yet" everywhere.
    /// </summary>
    private DayEnd? _record;

    public DayEndWindow(EkoDbContext db, string username, int? dayEndId = null)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new DayEndService(db);
        // Loading happens in Loaded because the constructor cannot await the service.
        Loaded += async (_, _) =>
        {
            if (dayEndId != null)
            {
                // If GetAsync yields null, Render falls back to the not-taken view.
                _record = await _service.GetAsync(dayEndId.Value);
                // Hiding the button stops an already stored day-end from being taken again from
                // this window.
                TakeButton.Visibility = Visibility.Collapsed;
            }
            Render();
        };
    }

    private void Render()
    {
        // Clears the summary and status so no stale values stay visible.
        if (_record == null)
        {
            TitleText.Text = $"Gün Sonu — {DateTime.Today:dd.MM.yyyy}";
            MetaText.Text = "Henüz alınmadı. Gün Sonu Al'a basın.";
            SummaryPanel.Children.Clear();
            FiscalStatus.Text = string.Empty;
            return;
        }
        var r = _record;
        TitleText.Text = $"Gün Sonu — {r.Day:dd.MM.yyyy}";
        // Coverage is shown as midnight to the creation time. The user and Z segments appear only
        // when they have text.
        MetaText.Text = $"Alınma: {r.CreatedAt:dd.MM.yyyy HH:mm:ss} • Kapsam: 00:00:00–{r.CreatedAt:HH:mm:ss}" +
                        (string.IsNullOrEmpty(r.CreatedBy) ? string.Empty : $" • {r.CreatedBy}") +
                        (string.IsNullOrEmpty(r.ZStatus) ? string.Empty : $" • Z: {r.ZStatus}");
        SummaryPanel.Children.Clear();
        // The same labels and formats appear in PrintA4_Click, so a change here usually needs
        // matching there.
        foreach (var (label, value) in new[]
        {
            ("Satış adedi", r.SaleCount.ToString()),
            ("Brüt ciro", $"{r.GrossTotal:N2} TL"),
            ("İskonto", $"{r.DiscountTotal:N2} TL"),
            ("KDV", $"{r.TaxTotal:N2} TL"),
            ("Genel toplam", $"{r.GrandTotal:N2} TL"),
            ("Nakit", $"{r.CashTotal:N2} TL"),
            ("Kart", $"{r.CardTotal:N2} TL"),
            ("Diğer", $"{r.OtherTotal:N2} TL"),
            ("Veresiye", $"{r.CreditTotal:N2} TL"),
            ("Para üstü", $"{r.ChangeTotal:N2} TL"),
            ("İade", $"{r.ReturnCount} adet / {r.ReturnTotal:N2} TL"),
            ("İptal", $"{r.CancelledCount} adet / {r.CancelledTotal:N2} TL"),
        })
        {
            SummaryPanel.Children.Add(SummaryRow(label, value));
        }
        FiscalStatus.Text = string.IsNullOrEmpty(r.ZStatus) ? string.Empty : $"Z durumu: {r.ZStatus}";
    }

    /// <summary>
    /// The fixed 200-pixel label column lines the values up across rows.
    /// </summary>
    private static StackPanel SummaryRow(string label, string value)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock { Text = label, FontSize = 15, Width = 200, Foreground = System.Windows.Media.Brushes.Gray });
        row.Children.Add(new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold });
        return row;
    }

    private async void Take_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The returned record replaces _record, so every later print or Z action uses this
            // one.
            _record = await _service.TakeAsync(DateTime.Today, _username);
            Render();
            MessageBox.Show($"Gün sonu paketlendi: {_record.GrandTotal:N2} TL ({_record.SaleCount} satış).",
                            "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The full exception goes to the log and the user gets only a short warning.
            FileLogger.Write("Report", "dayend-take-error", ex.ToString());
            MessageBox.Show("Gün sonu alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>80mm gün sonu metni, 42 karakterlik satır genişliğiyle.</summary>
    private string BuildText80()
    {
        // Without a record there is nothing to print, so an empty string is returned.
        if (_record == null) return string.Empty;
        var r = _record;
        const int w = 42; // 80mm, kenar payıyla
        // Text longer than the width is cut to 42 characters. Shorter text is padded on the left
        // by half the free space, for example a 12-character name gets (42-12)/2 = 15 spaces.
        string Center(string s) => s.Length >= w ? s[..w] : new string(' ', (w - s.Length) / 2) + s;
        void AppendRow(StringBuilder sb, string label, string value)
        {
            // Pads between label and value so the row fills the width. "Satış adedi" (11) with
            // "25" (2) gets 29 spaces. At least one space is kept when the row is longer than 42,
            // and the row then overflows.
            var d = Math.Max(1, w - label.Length - value.Length);
            sb.AppendLine(label + new string(' ', d) + value);
        }
        // A blank or missing shop name falls back to the product name.
        var shopName = _db.Settings.Find("shop.name")?.Value?.Trim();
        var sb = new StringBuilder();
        sb.AppendLine(Center(string.IsNullOrEmpty(shopName) ? "QuaveVel Eko" : shopName));
        sb.AppendLine(Center($"GÜN SONU — {r.Day:dd.MM.yyyy}"));
        sb.AppendLine(Center($"Alınma: {r.CreatedAt:dd.MM.yyyy HH:mm:ss}"));
        sb.AppendLine(new string('-', w));
        AppendRow(sb, "Satış adedi", r.SaleCount.ToString());
        AppendRow(sb, "Brüt ciro", $"{r.GrossTotal:N2}");
        // Only this receipt shows the discount with a leading minus; the screen and A4 show it
        // unsigned.
        AppendRow(sb, "İskonto", $"-{r.DiscountTotal:N2}");
        AppendRow(sb, "KDV", $"{r.TaxTotal:N2}");
        AppendRow(sb, "GENEL TOPLAM", $"{r.GrandTotal:N2}");
        AppendRow(sb, "Nakit", $"{r.CashTotal:N2}");
        AppendRow(sb, "Kart", $"{r.CardTotal:N2}");
        AppendRow(sb, "Diğer", $"{r.OtherTotal:N2}");
        AppendRow(sb, "Veresiye", $"{r.CreditTotal:N2}");
        AppendRow(sb, "Para üstü", $"{r.ChangeTotal:N2}");
        // Count and amount share one column as count/amount to fit the narrow width.
        AppendRow(sb, "İade", $"{r.ReturnCount}/{r.ReturnTotal:N2}");
        AppendRow(sb, "İptal", $"{r.CancelledCount}/{r.CancelledTotal:N2}");
        sb.AppendLine(new string('-', w));
        return sb.ToString();
    }

    private void PrintA4_Click(object sender, RoutedEventArgs e)
    {
        // Printing needs a record, so the user is told to take the day-end first.
        if (_record == null) { MessageBox.Show("Önce Gün Sonu Alın.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            var dlg = new System.Windows.Controls.PrintDialog();
            // Cancelling the dialog returns quietly without printing.
            if (dlg.ShowDialog() != true) return;
            var r = _record;
            var doc = new FlowDocument { FontSize = 13 };
            var shopName = _db.Settings.Find("shop.name")?.Value?.Trim();
            doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrEmpty(shopName) ? "QuaveVel Eko" : shopName)) { FontSize = 16, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
            doc.Blocks.Add(new Paragraph(new Run($"GÜN SONU — {r.Day:dd.MM.yyyy}")) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
            doc.Blocks.Add(new Paragraph(new Run($"Alınma: {r.CreatedAt:dd.MM.yyyy HH:mm:ss}")) { TextAlignment = TextAlignment.Center });
            foreach (var (label, value) in new[]
            {
                ("Satış adedi", r.SaleCount.ToString()),
                ("Brüt ciro", $"{r.GrossTotal:N2} TL"),
                ("İskonto", $"{r.DiscountTotal:N2} TL"),
                ("KDV", $"{r.TaxTotal:N2} TL"),
                ("Genel toplam", $"{r.GrandTotal:N2} TL"),
                ("Nakit", $"{r.CashTotal:N2} TL"),
                ("Kart", $"{r.CardTotal:N2} TL"),
                ("Diğer", $"{r.OtherTotal:N2} TL"),
                ("Veresiye", $"{r.CreditTotal:N2} TL"),
                ("Para üstü", $"{r.ChangeTotal:N2} TL"),
                ("İade", $"{r.ReturnCount} adet / {r.ReturnTotal:N2} TL"),
                ("İptal", $"{r.CancelledCount} adet / {r.CancelledTotal:N2} TL"),
            })
            {
                doc.Blocks.Add(new Paragraph(new Run($"{label}: {value}")) { Margin = new Thickness(0) });
            }
            // FlowDocument gives its paginator only through the IDocumentPaginatorSource
            // interface.
            dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "Gün Sonu");
        }
        catch (Exception ex)
        {
            FileLogger.Write("Report", "dayend-print-error", ex.ToString());
            MessageBox.Show("Yazdırma başarısız.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Print80_Click(object sender, RoutedEventArgs e)
    {
        // The same guard as A4 printing. The text then goes to a preview window rather than
        // straight to a printer.
        if (_record == null) { MessageBox.Show("Önce Gün Sonu Alın.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var text = BuildText80();
        // Owner ties the modal preview to this window.
        var preview = new ReceiptPreviewWindow(text) { Owner = this };
        preview.ShowDialog();
    }

    private async void Z_Click(object sender, RoutedEventArgs e)
    {
        // A confirmation is asked first because the device's daily totals are reset.
        var confirm = MessageBox.Show("Z RAPORU alınsın mı? Cihazın günlük toplamları SIFIRLANIR!",
            "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            var settings = OkcSettingsStore.Load();
            // Any brand other than the two known ones uses NullOkcService.
            IOkcService okc = settings.Brand switch
            {
                "HUGIN" => new HuginOkcService(),
                "INPOS" => new InposOkcService(),
                _ => new NullOkcService(),
            };
            FiscalStatus.Text = "Z raporu gönderiliyor...";
            var result = await okc.PrintEndOfDayAsync(settings);
            // Success and failure are both shown using the device's own message.
            FiscalStatus.Text = result.Ok ? "✓ " + result.Message : "✕ " + result.Message;
            // The message is logged whether or not the command succeeded.
            FileLogger.Write("Okc", "z-report", result.Message);
            // A Z sent while no record is loaded still reaches the device, but no status is
            // stored.
            if (_record != null && result.Ok)
            {
                await _service.MarkZAsync(_record.Id, "Alındı");
                // The record is reloaded so Render shows the updated Z status from storage.
                _record = await _service.GetAsync(_record.Id);
                Render();
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Okc", "z-report-error", ex.ToString());
            // Errors are reported only in the status line, not in a message box.
            FiscalStatus.Text = "Z raporu gönderilemedi.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
