/*
 * Shows, for one chosen stock count, how far each item's system quantity is from the counted
 * quantity, with summary cards and a CSV export. On load the count list fills the combo box, a
 * matching count is selected and a refresh runs; every later filter change runs the same refresh.
 * The refresh asks StockCountService.DifferenceAsync for rows and stores them in _rows. The grid,
 * the summary totals and the export all read that latest result. Load and refresh errors are only
 * logged, while export errors are also reported to the user.
 */
using System.Linq;
using System.Windows;
using EldaRen.Application;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Bir sayımda eldeki (sistem) ile sayılan arasındaki farkın anlık görünümü + Excel çıkışı.</summary>
public partial class CountDifferenceWindow : Window
{
    private readonly StockCountService _service;
    /// <summary>
    /// Starts empty, so Excel_Click does nothing until a refresh has produced rows; each refresh
    /// replaces the whole list.
    /// </summary>
    private System.Collections.Generic.List<CountDiffRow> _rows = new();

    public CountDifferenceWindow(EkoDbContext db, int? selectedId)
    {
        InitializeComponent();
        _service = new StockCountService(db);
        // Loading runs on the Loaded event so the async query runs outside the constructor;
        // selectedId is captured for it.
        Loaded += async (_, _) => await LoadCountsAsync(selectedId);
    }

    private async System.Threading.Tasks.Task LoadCountsAsync(int? selectedId)
    {
        try
        {
            var counts = await _service.ListAsync();
            CountBox.ItemsSource = counts.Select(c => new CountOption(c.Id, $"{c.CountNumber} • {c.OccurredAt:dd.MM.yyyy HH:mm}")).ToList();
            // The options list is built from counts in the same order, so an index into counts is
            // also an index into the combo box; FindIndex gives -1 when selectedId is null or not
            // in the list.
            var index = counts.FindIndex(c => c.Id == selectedId);
            // Selection falls back to the first count, or to -1 (nothing selected) when the list
            // is empty.
            CountBox.SelectedIndex = index >= 0 ? index : (counts.Count > 0 ? 0 : -1);
            await RefreshAsync();
        }
        catch (System.Exception ex)
        {
            FileLogger.Write("Count", "diff-load-error", ex.ToString());
        }
    }

    private async void Filter_Changed(object sender, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>
    /// Both signatures use the same name, so a plain routed event such as a checkbox toggle and a
    /// SelectionChanged event can both trigger a refresh.
    /// </summary>
    private async void Filter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => await RefreshAsync();

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            if (CountBox.SelectedItem is not CountOption option)
            {
                Grid.ItemsSource = null;
                return;
            }
            // The checkbox's nullable IsChecked counts as true only when it is exactly true; null
            // counts as false.
            _rows = await _service.DifferenceAsync(option.Id, OnlyDiff.IsChecked == true);
            Grid.ItemsSource = _rows;

            // The cards are rebuilt on every refresh, so the panel is cleared first to avoid
            // duplicate cards.
            SummaryPanel.Children.Clear();
            AddCard("Kalem", _rows.Count.ToString());
            // Totals are net sums over the rows shown, so positive and negative differences cancel
            // out; for example, DiffQty values of 2 and -3 give -1,00.
            AddCard("Fark (miktar)", $"{_rows.Sum(r => r.DiffQty):N2}");
            AddCard("Fark (satış)", $"{_rows.Sum(r => r.DiffSale):N2} TL");
            AddCard("Fark (alış)", $"{_rows.Sum(r => r.DiffBuy):N2} TL");
        }
        catch (System.Exception ex)
        {
            FileLogger.Write("Count", "diff-error", ex.ToString());
        }
    }

    private void AddCard(string label, string value)
    {
        var card = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(227, 242, 253)),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(12, 6, 12, 6),
            Margin = new System.Windows.Thickness(0, 0, 8, 8)
        };
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray) });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = value, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold });
        card.Child = stack;
        SummaryPanel.Children.Add(card);
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        // Semicolon is the column separator, so a text field that contains one is wrapped in
        // quotes; for example, A;B becomes "A;B".
        static string cell(string s) => s.Contains(';') ? "\"" + s + "\"" : s;
        if (_rows.Count == 0) return;
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = $"sayim-fark-{System.DateTime.Now:yyyyMMdd-HHmm}.csv" };
            if (dialog.ShowDialog() != true) return;
            // Numbers always use Turkish formatting: 1500.5 is written as 1.500,50 whatever the
            // machine culture is, and it never contains a semicolon.
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            string num(decimal d) => d.ToString("N2", tr);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Stok Kodu;Ürün Adı;Eldeki;Sayım;Fark (miktar);Fark (satış TL);Fark (alış TL)");
            foreach (var r in _rows)
            {
                sb.AppendLine($"{cell(r.Code)};{cell(r.Name)};{num(r.OnHand)};{num(r.Counted)};{num(r.DiffQty)};{num(r.DiffSale)};{num(r.DiffBuy)}");
            }
            // The UTF-8 encoder is created with a byte order mark so that Excel reads Turkish
            // characters correctly.
            System.IO.File.WriteAllText(dialog.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            System.Windows.MessageBox.Show("Dosya kaydedildi:\n" + dialog.FileName, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            FileLogger.Write("Count", "diff-excel-error", ex.ToString());
            System.Windows.MessageBox.Show("Dosya kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

/// <summary>Sayım seçim kutusundaki tek seçenek.</summary>
public sealed record CountOption(int Id, string Label);
