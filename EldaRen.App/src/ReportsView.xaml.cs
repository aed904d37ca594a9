/*
 * A WPF report screen where the user picks one report from a fixed list, sets a date range and
 * filters, and sees the result as a data grid, summary tiles and a chart. A change of report or
 * batch, the Apply button and Enter in the search box all lead to RefreshAsync. RefreshAsync reads
 * the controls, asks ReportService for the report matching the selected id, and keeps the result
 * in _current. Print and CSV export read only _current, so they do nothing until a refresh has
 * returned. Column widths are saved per report under a settings key built from the report id, and
 * reapplied after each refresh.
 */
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Id is the value the code branches on in Report_Changed, RefreshAsync, RenderChart and the
    /// column-width settings key, and Title is what the list shows. ReportList is filled from this
    /// array in order, so a list index is also an index into this array.
    /// </summary>
    private static readonly (string Id, string Title)[] Reports =
    {
        ("satis", "Satış Raporu"),
        ("satisFis", "Satış Fişleri"),
        ("urun", "Ürün Satış Raporu"),
        ("kar", "Karlılık Raporu"),
        ("stok", "Stok Raporu"),
        ("eldeki", "Eldeki Miktar"),
        ("sayimBirlestirme", "Sayım Kesinleştirme"),
        ("cari", "Cari Raporu"),
        ("kasa", "Kasa Raporu"),
        ("fatura", "Fatura Raporu"),
        ("gunsonu", "Gün Sonu Raporları"),
    };

    private readonly EkoDbContext _db;
    private readonly ReportService _service;
    /// <summary>
    /// Holds the last report the service returned. It is replaced only when a service call
    /// completes, so after a failed refresh, printing and export still use the previous result.
    /// </summary>
    private ReportResult? _current;
    /// <summary>
    /// Batches loaded for the sayimBirlestirme report. SelectedBatchId falls back to the first
    /// entry when the combo has no selection.
    /// </summary>
    private List<StockCountBatch> _batches = new();
    /// <summary>
    /// True only while Report_Changed fills BatchBox, so that Batch_Changed ignores the selection
    /// changes this causes.
    /// </summary>
    private bool _loadingBatches;

    /// <summary>
    /// The combos and presets are filled before ApplyPreset, and the report selection is set last.
    /// As a result, the dates and filter boxes already have values when a selection change leads to
    /// a refresh.
    /// </summary>
    public ReportsView(EkoDbContext db)
    {
        InitializeComponent();
        _db = db;
        _service = new ReportService(db);

        ReportList.ItemsSource = Reports.Select(r => r.Title).ToList();
        PresetBox.ItemsSource = new[] { "Bugün", "Dün", "Son 7 Gün", "Bu Ay", "Son 30 Gün", "Özel" };
        // Index 4 is "Son 30 Gün", so the screen opens on the last 30 days.
        PresetBox.SelectedIndex = 4;
        MethodBox.ItemsSource = new[] { "Tümü", "Nakit", "Kart", "Diğer", "Veresiye", "Limit" };
        StatusBox.ItemsSource = new[] { "Tümü", "Tamamlanan", "İade", "İptal" };
        MethodBox.SelectedIndex = 0;
        StatusBox.ItemsSource = new[] { "Tümü", "Tamamlanan", "İade", "İptal" };
        StatusBox.SelectedIndex = 0;
        ApplyPreset();
        ReportList.SelectedIndex = 0;
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e) => ApplyPreset();

    /// <summary>
    /// Both ends of each range are inclusive whole days. For example, "Son 7 Gün" on the 10th gives
    /// the 4th to the 10th, which is seven days counting today. "Özel" or no selection keeps the
    /// current picks and fills only the missing ends with the 30-day default.
    /// </summary>
    private void ApplyPreset()
    {
        var today = DateTime.Today;
        (DateTime From, DateTime To) range = (PresetBox.SelectedItem as string) switch
        {
            "Bugün" => (today, today),
            "Dün" => (today.AddDays(-1), today.AddDays(-1)),
            "Son 7 Gün" => (today.AddDays(-6), today),
            "Bu Ay" => (new DateTime(today.Year, today.Month, 1), today),
            "Son 30 Gün" => (today.AddDays(-29), today),
            _ => (FromBox.SelectedDate ?? today.AddDays(-29), ToBox.SelectedDate ?? today),
        };
        // Setting the dates does not query anything; the user still has to apply.
        FromBox.SelectedDate = range.From;
        ToBox.SelectedDate = range.To;
    }

    private async void Batch_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Batch_Changed also fires while Report_Changed sets ItemsSource and SelectedIndex; those
        // changes are skipped because Report_Changed refreshes on its own afterwards.
        if (_loadingBatches) return;
        // Only the batch report depends on the chosen batch, so other reports do not reload here.
        if (Key() == "sayimBirlestirme") await RefreshAsync();
    }

    /// <summary>
    /// Math.Max turns the -1 of an empty selection into index 0, so the first report, "satis", is
    /// assumed.
    /// </summary>
    private string Key() => Reports[Math.Max(0, ReportList.SelectedIndex)].Id;

    /// <summary>
    /// With no batches at all, this yields 0, and that 0 is still passed to FinalizeBatchAsync.
    /// </summary>
    private int SelectedBatchId()
        => BatchBox.SelectedItem is StockCountBatch b ? b.Id : _batches.Count > 0 ? _batches[0].Id : 0;

    private async void Report_Changed(object sender, SelectionChangedEventArgs e)
    {
        var key = Key();
        // The method and status filters apply only to satisFis, and the group filter row only to
        // the product and stock reports. Each control is collapsed otherwise.
        MethodBox.Visibility = key == "satisFis" ? Visibility.Visible : Visibility.Collapsed;
        StatusBox.Visibility = key == "satisFis" ? Visibility.Visible : Visibility.Collapsed;
        GroupFilterRow.Visibility = key is "urun" or "kar" or "stok" or "eldeki" ? Visibility.Visible : Visibility.Collapsed;
        BatchBox.Visibility = key == "sayimBirlestirme" ? Visibility.Visible : Visibility.Collapsed;
        if (key == "sayimBirlestirme")
        {
            try
            {
                // The batches are awaited before the guard flag is set, so the flag is only raised
                // for the synchronous ItemsSource and SelectedIndex assignments.
                _batches = await _service.FinalizeBatchesAsync();
                _loadingBatches = true;
                BatchBox.ItemsSource = _batches;
                BatchBox.DisplayMemberPath = "BatchNumber";
                BatchBox.SelectedIndex = _batches.Count > 0 ? 0 : -1;
            }
            catch (Exception ex)
            {
                FileLogger.Write("Report", "batches-error", ex.ToString());
                MessageBox.Show("Rapor alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On failure the refresh is skipped, so the grid keeps whatever it showed before.
                return;
            }
            finally
            {
                // The flag is cleared even when loading fails; otherwise later batch changes would
                // be ignored for good.
                _loadingBatches = false;
            }
        }
        await RefreshAsync();
    }
    private async void Apply_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        TouchKeyboard.Open(Window.GetWindow(this));
    }

    private async void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // All control values are read before the await, so the query uses what was on screen
            // when the refresh started.
            var from = FromBox.SelectedDate;
            var to = ToBox.SelectedDate;
            var search = SearchBox.Text;
            var filter = ReadFilter();
            _current = Key() switch
            {
                "satis" => await _service.SalesSummaryAsync(from, to),
                "satisFis" => await _service.SaleReceiptsAsync(from, to, ReportMethod(), ReportStatus(), search),
                "urun" => await _service.ProductSalesAsync(from, to, search, filter),
                "kar" => await _service.ProfitReportAsync(from, to, null, filter),
                "stok" => await _service.StockReportAsync(search, false, filter),
                "eldeki" => await _service.StockOnHandAsync(search, filter),
                "sayimBirlestirme" => await _service.FinalizeBatchAsync(SelectedBatchId()),
                "cari" => await _service.CustomerReportAsync(search),
                "kasa" => await _service.CashReportAsync(from, to),
                "fatura" => await _service.InvoiceReportAsync(from, to, null),
                "gunsonu" => await _service.DayEndsAsync(),
                _ => await _service.SalesSummaryAsync(from, to),
            };

            // The grid binds to DefaultView. Sorting a column in the grid therefore does not
            // reorder Table.Rows, and print and CSV export keep the service's row order.
            Grid.ItemsSource = _current.Table.DefaultView;
            Dispatcher.BeginInvoke(new Action(ApplyColumnWidths), System.Windows.Threading.DispatcherPriority.Loaded);
            RenderChart(Key(), _current.Table);
            // Tiles are rebuilt from scratch on every refresh, one per summary item, showing the
            // label above the value.
            SummaryPanel.Children.Clear();
            foreach (var item in _current.Summary)
            {
                var tile = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(227, 242, 253)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = item.Label, FontSize = 12, Foreground = new SolidColorBrush(Colors.Gray) },
                            new TextBlock { Text = item.Value, FontSize = 15, FontWeight = FontWeights.SemiBold },
                        },
                    },
                };
                SummaryPanel.Children.Add(tile);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Report", "refresh-error", ex.ToString());
            MessageBox.Show("Rapor alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// RenderChart picks the first string column as the label, and the named value column if the
    /// table has it, otherwise the last decimal column. Rows whose value is not a positive decimal
    /// (including DBNull) are dropped. The rest are sorted descending and cut to 8. Any exception
    /// is only logged, so a chart failure never hides the grid or the summary.
    /// </summary>
    private void RenderChart(string key, DataTable table)
    {
        try
        {
            var valueKey = key switch
            {
                "kar" => "Kâr",
                "stok" => "Stok Değeri",
                "eldeki" => "Değer (satış)",
                "sayimBirlestirme" => "Toplam Sayım",
                "gunsonu" or "urun" => "Ciro",
                "cari" => "Bakiye",
                "kasa" or "fatura" or "satisFis" => "Tutar",
                _ => "Ciro",
            };
            var barTitle = key switch
            {
                "satis" => "Günlük Ciro",
                "satisFis" => "En Yüksek Fişler (ilk 8)",
                "gunsonu" => "Günlük Cirolar",
                "eldeki" => "Stok Değeri (ilk 8)",
                "sayimBirlestirme" => "Sayım Miktarları (ilk 8)",
                "urun" => "Ürün Cirosu (ilk 8)",
                "kar" => "Ürün Kârı (ilk 8)",
                "stok" => "Stok Değeri (ilk 8)",
                "cari" => "Cari Bakiye (ilk 8)",
                "kasa" => "Ödeme Dağılımı",
                "fatura" => "En Yüksek Faturalar (ilk 8)",
                _ => string.Empty,
            };
            ChartTitle.Text = barTitle;

            // When no string column exists, the data stays empty and the note reports that there
            // is no data.
            var labelCol = table.Columns.Cast<DataColumn>().FirstOrDefault(c => c.DataType == typeof(string))?.ColumnName;
            var valueCol = table.Columns.Contains(valueKey) ? valueKey
                : table.Columns.Cast<DataColumn>().LastOrDefault(c => c.DataType == typeof(decimal))?.ColumnName;

            var data = new List<(string Label, decimal Value)>();
            if (labelCol != null && valueCol != null)
            {
                data = table.Rows.Cast<DataRow>()
                    .Select(r => (
                        Label: r[labelCol]?.ToString() ?? string.Empty,
                        Value: r[valueCol] is decimal d ? d : 0m))
                    .Where(x => x.Value > 0)
                    .OrderByDescending(x => x.Value)
                    .Take(8)
                    .ToList();
            }

            // The kasa report is drawn as a 300-high pie; every other report is drawn as 260-high
            // bars. The host height must match the height used for rendering.
            var visual = key == "kasa" ? Charts3D.RenderPie(data, 360, 300) : Charts3D.RenderBars(data, 360, 260);
            ChartHost.Content = new VisualHost(visual, 360, key == "kasa" ? 300 : 260);
            ChartNote.Text = data.Count == 0
                ? "Grafik için veri yok."
                : key == "kasa" ? "Tahsilatın ödeme tipine dağılımı." : "En yüksek 8 kayıt.";
        }
        catch (Exception ex)
        {
            FileLogger.Write("Report", "chart-error", ex.ToString());
        }
    }

    /// <summary>
    /// The five text boxes are read even when GroupFilterRow is collapsed, so values typed earlier
    /// still filter the product and stock reports.
    /// </summary>
    private ProductFilter ReadFilter() => new(
        MainGroupBox.Text, SubGroupBox.Text, Code1Box.Text, Code2Box.Text, Code3Box.Text);

    /// <summary>
    /// Display labels are mapped to the codes passed to the service. "Tümü", or no selection, gives
    /// null.
    /// </summary>
    private string? ReportMethod() => (MethodBox.SelectedItem as string) switch
    {
        "Nakit" => "CASH",
        "Kart" => "CARD",
        "Diğer" => "OTHER",
        "Veresiye" => "VERESIYE",
        "Limit" => "LIMIT",
        _ => null,
    };

    private string? ReportStatus() => (StatusBox.SelectedItem as string) switch
    {
        "Tamamlanan" => "COMPLETED",
        "İade" => "RETURN",
        "İptal" => "CANCELLED",
        _ => null,
    };

    /// <summary>
    /// Id columns are cancelled, so they are hidden from the grid. The row data still holds Id,
    /// which Grid_DoubleClick reads. Decimal columns are replaced by text columns formatted N2 in
    /// tr-TR, so 1234.5 shows as "1.234,50". SortMemberPath keeps sorting on the raw decimal rather
    /// than on the formatted text.
    /// </summary>
    private void Grid_AutoColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.PropertyName == "Id")
        {
            e.Cancel = true;
            return;
        }
        // Müşteri/Cari/Ürün gibi uzun metin kolonları için ekstra genişlik.
        var header = e.Column.Header?.ToString() ?? string.Empty;
        var wide = header is "Ürün" or "Müşteri" or "Cari" or "Açıklama" or "Dosyalar";
        if (e.PropertyType == typeof(decimal))
        {
            e.Column = new DataGridTextColumn
            {
                Header = e.Column.Header,
                // Row indexer path: a raw path reads the dot in "Ort. Sepet" / "Min." as a property step.
                Binding = new System.Windows.Data.Binding($"[{e.PropertyName}]")
                {
                    StringFormat = "N2",
                    ConverterCulture = Tr,
                },
                SortMemberPath = e.PropertyName,
                MinWidth = 110,
                Width = wide ? 170 : 120,
            };
        }
        else if (e.Column is DataGridTextColumn textColumn)
        {
            // Non-decimal text columns get a 90 minimum, and the wide headers listed above get
            // 220.
            textColumn.MinWidth = 90;
            if (wide)
            {
                textColumn.Width = 220;
            }
        }
    }
    /// <summary>
    /// Only text columns with a string header are stored. Decimal columns count too, since they
    /// were replaced by DataGridTextColumn. Two columns with the same header would make
    /// ToDictionary throw; that error is only logged.
    /// </summary>
    private void SaveColumns_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ActualWidth is rounded to whole pixels, for example 153.6 becomes 154, and then
            // mapped by header text.
            var widths = Grid.Columns.OfType<DataGridTextColumn>()
                .Where(c => c.Header is string)
                .ToDictionary(c => (string)c.Header!, c => (int)Math.Round(c.ActualWidth));
            var key = "report.cols." + Key();
            var json = System.Text.Json.JsonSerializer.Serialize(widths);
            // Find looks up the setting by its key. If the row is new it is added, otherwise its
            // JSON is overwritten, so each report keeps one entry.
            var current = _db.Settings.Find(key);
            if (current == null)
            {
                _db.Settings.Add(new AppSetting { Key = key, Value = json });
            }
            else
            {
                current.Value = json;
            }
            _db.SaveChanges();
            MessageBox.Show("Kolon genişlikleri bu rapor için saklandı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Report", "columns-save-error", ex.ToString());
        }
    }

    /// <summary>
    /// Widths are matched by header text, and columns without a saved width keep the defaults from
    /// Grid_AutoColumn. A saved width outside 40 to 800 is ignored; for example, a stored 20 leaves
    /// the column at its default.
    /// </summary>
    private void ApplyColumnWidths()
    {
        try
        {
            var key = "report.cols." + Key();
            var raw = _db.Settings.Find(key)?.Value;
            // A blank or missing setting means nothing was saved for this report.
            if (string.IsNullOrWhiteSpace(raw)) return;
            var widths = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(raw);
            if (widths == null) return;
            foreach (var col in Grid.Columns.OfType<DataGridTextColumn>())
            {
                if (col.Header is string header && widths.TryGetValue(header, out var w) && w >= 40 && w <= 800)
                {
                    col.Width = new DataGridLength(w);
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Report", "columns-load-error", ex.Message);
        }
    }

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only the gunsonu rows open a detail window, and only when the row's Id is an int.
        if (Key() != "gunsonu") return;
        if (Grid.SelectedItem is DataRowView view && view.Row.Table.Columns.Contains("Id")
            && view.Row["Id"] is int id)
        {
            new DayEndWindow(_db, string.Empty, id) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }

    /// <summary>
    /// Print_Click prints the title with the print time, a grey header row of column names, and the
    /// rows formatted by FormatCell, followed by the summary lines.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;
            var doc = new FlowDocument { FontSize = 11 };
            doc.Blocks.Add(new Paragraph(new Run($"{_current.Title}  •  {DateTime.Now:dd.MM.yyyy HH:mm}"))
            { FontSize = 14, FontWeight = FontWeights.Bold });

            var table = new Table();
            for (var i = 0; i < _current.Table.Columns.Count; i++)
            {
                table.Columns.Add(new TableColumn());
            }
            table.RowGroups.Add(new TableRowGroup());
            var header = new TableRow { Background = new SolidColorBrush(Color.FromRgb(224, 224, 224)) };
            foreach (DataColumn column in _current.Table.Columns)
            {
                header.Cells.Add(new TableCell(new Paragraph(new Run(column.ColumnName)) { Margin = new Thickness(2) }));
            }
            table.RowGroups[0].Rows.Add(header);
            var rowsPrinted = 0;
            foreach (DataRow row in _current.Table.Rows)
            {
                // The pre-increment stops after exactly 500 data rows. The note further down
                // reports the real total when rows were cut.
                if (++rowsPrinted > 500) break;
                var dataRow = new TableRow();
                foreach (var item in row.ItemArray)
                {
                    var text = FormatCell(item);
                    dataRow.Cells.Add(new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(2) }));
                }
                table.RowGroups[0].Rows.Add(dataRow);
            }
            doc.Blocks.Add(table);
            foreach (var kvp in _current.Summary)
            {
                doc.Blocks.Add(new Paragraph(new Run($"{kvp.Label}: {kvp.Value}")));
            }
            if (_current.Table.Rows.Count > 500)
            {
                doc.Blocks.Add(new Paragraph(new Run($"(ilk 500 satır yazdırıldı, toplam {_current.Table.Rows.Count})")));
            }
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, _current.Title);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Report", "print-error", ex.ToString());
            MessageBox.Show("Yazdırma başarısız.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Excel_Click exports semicolon-separated rows. Decimals are written in tr-TR with a comma as
    /// the decimal mark, which is why the separator is a semicolon. A blank line separates the rows
    /// from the label;value summary pairs.
    /// </summary>
    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (Excel)|*.csv",
                FileName = $"{_current.Title}-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            };
            if (dialog.ShowDialog() != true) return;
            var builder = new StringBuilder();
            builder.AppendLine(string.Join(";", _current.Table.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))));
            foreach (DataRow row in _current.Table.Rows)
            {
                builder.AppendLine(string.Join(";", row.ItemArray.Select(Csv)));
            }
            builder.AppendLine();
            foreach (var kvp in _current.Summary)
            {
                builder.AppendLine($"{Csv(kvp.Label)};{Csv(kvp.Value)}");
            }
            // UTF8Encoding(true) writes a byte order mark, so the Turkish characters are kept in
            // the file.
            File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            MessageBox.Show("Dosya kaydedildi:\n" + dialog.FileName, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Report", "excel-error", ex.ToString());
            MessageBox.Show("Dosya kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Dates are printed without their time part, and decimals use the same N2 tr-TR form as the
    /// grid.
    /// </summary>
    private static string FormatCell(object? v) => v switch
    {
        null => string.Empty,
        decimal d => d.ToString("N2", Tr),
        DateTime dt => dt.ToString("dd.MM.yyyy"),
        _ => v.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Csv formats a value the same way as FormatCell, then quotes it only if it contains a
    /// semicolon or a double quote, doubling any inner quotes. For example, a"b becomes "a""b",
    /// while 1.234,50 stays unquoted.
    /// </summary>
    private static string Csv(object? v)
    {
        var text = v switch
        {
            null => string.Empty,
            decimal d => d.ToString("N2", Tr),
            DateTime dt => dt.ToString("dd.MM.yyyy"),
            _ => v.ToString() ?? string.Empty,
        };
        return text.Contains(';') || text.Contains('"') ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    /// <summary>
    /// Tr is shared by the grid bindings, printing and export, so all three format numbers
    /// identically.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}
