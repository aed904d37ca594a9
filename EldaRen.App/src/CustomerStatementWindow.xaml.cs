/*
 * Builds a customer account statement for a chosen date range. It loads all of the customer's
 * transactions, folds the ones before the start date into an opening (carry-over) balance, and
 * then lists each transaction inside the range with a running balance. The finished rows are kept
 * in _rows, so printing and CSV export reuse exactly what the grid shows without querying again.
 * RefreshAsync runs on load and on the refresh button, and Print_Click and Excel_Click do nothing
 * until it has produced rows.
 */
using System.Windows;
using System.Windows.Media;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Running-balance statement table row (built by <see cref="CustomerStatementWindow"/>).</summary>
public sealed record StatementRow(
    string Date,
    string Kind,
    string Description,
    decimal Debt,
    decimal Credit,
    decimal Balance);

/// <summary>
/// Date-filterable customer-account statement with opening and running balances,
/// print and Excel (CSV) export.
/// </summary>
public partial class CustomerStatementWindow : Window
{
    private readonly CustomerService _service;
    private readonly int _customerId;
    /// <summary>
    /// Net of every transaction dated before the range; a positive value means BORC movements
    /// outweigh the rest.
    /// </summary>
    private decimal _opening;
    /// <summary>
    /// Empty until the first successful refresh. After that it always starts with the carry-over
    /// row, so its count is at least 1.
    /// </summary>
    private List<StatementRow> _rows = new();

    public CustomerStatementWindow(EkoDbContext db, int customerId, string customerName)
    {
        InitializeComponent();
        _service = new CustomerService(db);
        _customerId = customerId;
        TitleText.Text = customerName;
        FromBox.SelectedDate = DateTime.Today.AddDays(-30);
        ToBox.SelectedDate = DateTime.Today;
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Turns a ReferenceType code into a display label. Only INVOICE also looks at Direction, and
    /// an unknown code is shown as it is.
    /// </summary>
    private static string KindOf(CustomerTransaction t) => t.ReferenceType switch
    {
        "SALE" => "Satış",
        "SALE_CANCEL" => "Satış İptali",
        "INVOICE" => t.Direction == "BORC" ? "Satış Faturası" : "Alış Faturası",
        "INVOICE_CANCEL" => "Fatura İptali",
        "TAHSILAT" => "Tahsilat",
        "ODEME" => "Ödeme",
        "PAYMENT" => "Ödeme",
        _ => t.ReferenceType
    };

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        try
        {
            // Only the date part is used. A cleared picker falls back to the same defaults the
            // constructor sets.
            var from = (FromBox.SelectedDate ?? DateTime.Today.AddDays(-30)).Date;
            var to = (ToBox.SelectedDate ?? DateTime.Today).Date;
            // A reversed range is swapped rather than rejected, so from 10.05 to 01.05 becomes
            // 01.05 to 10.05.
            if (to < from) (from, to) = (to, from);

            var all = await _service.ListAllTransactionsAsync(_customerId);
            // Opening balance = net of everything before the selected range.
            _opening = 0m;
            // Any Direction other than BORC subtracts. Rounding happens after every addition, not
            // once at the end.
            foreach (var t in all.Where(t => t.OccurredAt.Date < from))
                _opening = MoneyCalculationService.Round(_opening + (t.Direction == "BORC" ? t.Amount : -t.Amount));

            // The carry-over row puts a positive opening under Debt and a negative one, negated,
            // under Credit. For example, an opening of -150 gives Debt 0, Credit 150 and Balance
            // -150.
            var rows = new List<StatementRow>
            {
                new("--", "Devir", $"Önceki bakiye ({from:dd.MM.yyyy} öncesi)",
                    _opening > 0 ? _opening : 0m, _opening < 0 ? -_opening : 0m, _opening)
            };

            var running = _opening;
            // Both ends are inclusive by date, so a transaction at 23:59 on the end date is
            // included. The running balance follows the order in which ListAllTransactionsAsync
            // returns the transactions.
            foreach (var t in all.Where(t => t.OccurredAt.Date >= from && t.OccurredAt.Date <= to))
            {
                // For example, an opening of 100 followed by BORC 50 and ALACAK 30 gives running
                // balances of 150 and then 120.
                running = MoneyCalculationService.Round(running + (t.Direction == "BORC" ? t.Amount : -t.Amount));
                // Only BORC fills Debt and only ALACAK fills Credit, so a row with any other
                // Direction still moves the balance but shows zero in both columns. The reference
                // number is prefixed with a bullet separator only when it is present.
                rows.Add(new StatementRow(
                    t.OccurredAt.ToString("dd.MM.yyyy HH:mm"),
                    KindOf(t),
                    string.IsNullOrWhiteSpace(t.ReferenceNo) ? t.Description ?? string.Empty : $"{t.ReferenceNo} • {t.Description}",
                    t.Direction == "BORC" ? t.Amount : 0m,
                    t.Direction == "ALACAK" ? t.Amount : 0m,
                    running));
            }

            _rows = rows;
            Grid.ItemsSource = rows;

            // The panel is cleared first so that cards from earlier refreshes don't pile up.
            SummaryPanel.Children.Clear();
            AddCard("Devir", $"{_opening:N2} TL");
            // Both totals include the carry-over row, so an opening of 100 plus one BORC 50 gives
            // a debt total of 150.
            AddCard("Borç toplam", $"{rows.Sum(r => r.Debt):N2} TL");
            AddCard("Alacak toplam", $"{rows.Sum(r => r.Credit):N2} TL");
            // When no transaction falls in the range, running still holds the opening balance, so
            // the closing balance equals the carry-over.
            AddCard("Kapanış", $"{running:N2} TL");
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "statement-error", ex.ToString());
            MessageBox.Show("Ekstre alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds one card with a grey label above a bold value and appends it to SummaryPanel.
    /// </summary>
    private void AddCard(string label, string value)
    {
        var card = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(Color.FromRgb(227, 242, 253)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 8)
        };
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label, FontSize = 12, Foreground = new SolidColorBrush(Colors.Gray)
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold
        });
        card.Child = panel;
        SummaryPanel.Children.Add(card);
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to print before a successful refresh.
        if (_rows.Count == 0) return;
        try
        {
            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true) return;

            var doc = new System.Windows.Documents.FlowDocument { FontSize = 12 };
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("CARİ EKSTRE — " + TitleText.Text))
            {
                FontSize = 15,
                FontWeight = FontWeights.Bold
            });

            var table = new System.Windows.Documents.Table();
            // Six columns to match the six header captions and the six values in each row.
            for (int i = 0; i < 6; i++) table.Columns.Add(new System.Windows.Documents.TableColumn());
            table.RowGroups.Add(new System.Windows.Documents.TableRowGroup());
            var header = new System.Windows.Documents.TableRow { Background = new SolidColorBrush(Color.FromRgb(224, 224, 224)) };
            foreach (var h in new[] { "Tarih", "İşlem", "Açıklama", "Borç", "Alacak", "Bakiye" })
                header.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(h)) { Margin = new Thickness(3) }));
            table.RowGroups[0].Rows.Add(header);

            var printed = 0;
            foreach (var r in _rows)
            {
                // At most 500 rows are printed, counting the carry-over row. printed reaches 501
                // only when a 501st row exists, and that adds the note below.
                if (++printed > 500) break;
                var row = new System.Windows.Documents.TableRow();
                foreach (var c in new[] { r.Date, r.Kind, r.Description, $"{r.Debt:N2}", $"{r.Credit:N2}", $"{r.Balance:N2}" })
                    row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(c)) { Margin = new Thickness(3) }));
                table.RowGroups[0].Rows.Add(row);
            }
            doc.Blocks.Add(table);
            if (printed > 500)
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"(ilk 500 satır, toplam {_rows.Count})")));

            // "Cari Ekstre" is the description the print job is given.
            dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, "Cari Ekstre");
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "statement-print-error", ex.ToString());
            MessageBox.Show("Yazdırma başarısız.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0) return;
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (Excel)|*.csv",
                FileName = $"cari-ekstre-{DateTime.Now:yyyyMMdd-HHmm}.csv"
            };
            if (dlg.ShowDialog() != true) return;

            // Turkish formatting uses a comma for decimals and a dot for thousands, so 1234.5
            // becomes 1.234,50. That is why columns are separated by semicolons rather than
            // commas.
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            string Num(decimal d) => d.ToString("N2", tr);
            // Only cells that contain a semicolon are quoted. Date is written raw because its
            // format has no semicolon.
            string Cell(string s) => s.Contains(';') ? $"\"{s}\"" : s;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Tarih;İşlem;Açıklama;Borç;Alacak;Bakiye");
            foreach (var r in _rows)
                sb.AppendLine($"{r.Date};{Cell(r.Kind)};{Cell(r.Description)};{Num(r.Debt)};{Num(r.Credit)};{Num(r.Balance)}");
            // UTF8Encoding(true) writes a byte-order mark, which lets Excel read characters such
            // as İ in the header correctly.
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            MessageBox.Show("Dosya kaydedildi:\n" + dlg.FileName, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "statement-excel-error", ex.ToString());
            MessageBox.Show("Dosya kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
