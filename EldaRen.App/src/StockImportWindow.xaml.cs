/*
 * Loads an .xlsx stock sheet, lets the user map its columns to import fields, previews the result,
 * and runs the import through StockImportService. Pick_Click fills _headers and _rows and
 * auto-fills _map, which links each field key to a column index. The header context menu and
 * MapItem_Click edit _map, and every change calls RefreshPreview, which rebuilds the grid from
 * scratch. Import_Click gives the service the rows and a copy of _map on a background task.
 * Progress reports then replace the preview with a table of written rows, and an error list
 * follows if any rows failed.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Önizlemeden kolon eşleme; 100 satır örnek, gerçek satır sayısı bilgisi, Şablon indir.
/// </summary>
public partial class StockImportWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly string _username;
    private readonly StockImportService _service;
    /// <summary>
    /// Set only by Import_Click and exposed through Imported so the caller can tell whether any row
    /// was inserted or updated.
    /// </summary>
    private bool _imported;
    /// <summary>
    /// Stays null until the first progress report that has a code. It is reset at the start of each
    /// import so that import builds a fresh written-rows grid.
    /// </summary>
    private DataTable? _writtenTable;

    public bool Imported => _imported;

    public StockImportWindow(EkoDbContext db, string username)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        // The service and its ProductService share the window's database context.
        _service = new StockImportService(db, new ProductService(db));
    }

    /// <summary>
    /// Holds the header texts. An index into this list is also the cell index in every row of _rows
    /// and the number in the grid's "C{i}" binding paths.
    /// </summary>
    private List<string> _headers = new();
    private List<string[]> _rows = new();
    /// <summary>
    /// Maps field key to column index. MapItem_Click keeps each column linked to at most one field.
    /// </summary>
    private readonly Dictionary<string, int> _map = new();

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        try
        {
            _headers = StockImportService.ReadHeaders(dlg.FileName);
            // Reads at most 200000 rows, so the count shown and imported is the number actually
            // read.
            _rows = StockImportService.ReadRows(dlg.FileName, 200000);
            // Cleared before auto-mapping so column indices from a previously opened file do not
            // survive.
            _map.Clear();
            foreach (var (key, idx) in StockImportFields.AutoMap(_headers))
            {
                _map[key] = idx;
            }
            FileText.Text = $"{Path.GetFileName(dlg.FileName)} — {_rows.Count} satır";
            RefreshPreview();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "import-open-error", ex.ToString());
            MessageBox.Show("Dosya okunamadı. Geçerli bir .xlsx seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Re-runs auto-mapping and discards manual changes. It does nothing until a file has been
    /// read.
    /// </summary>
    private void AutoMap_Click(object sender, RoutedEventArgs e)
    {
        if (_headers.Count == 0)
        {
            return;
        }
        _map.Clear();
        foreach (var (key, idx) in StockImportFields.AutoMap(_headers))
        {
            _map[key] = idx;
        }
        RefreshPreview();
    }

    /// <summary>
    /// Builds the menu each time it opens, so the check marks reflect the current _map. Each item's
    /// Tag carries a field key and this column's index, and a null key means unmap.
    /// </summary>
    private void Header_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        if (sender is not DataGridColumnHeader header)
        {
            return;
        }
        var dataIdx = ColumnDataIndex(header.Column);
        // The "Durum" column and any unparsable header yield -1 and get no mapping menu.
        if (dataIdx < 0 || dataIdx >= _headers.Count)
        {
            return;
        }

        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "Kolon: " + _headers[dataIdx], IsEnabled = false, FontWeight = FontWeights.Bold });
        menu.Items.Add(new Separator());

        foreach (var field in StockImportFields.All)
        {
            var mapped = _map.TryGetValue(field.Key, out var idx) && idx == dataIdx;
            var item = new MenuItem
            {
                Header = (mapped ? "✓ " : "") + field.Label,
                Tag = Tuple.Create(field.Key, dataIdx)
            };
            item.Click += MapItem_Click;
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var none = new MenuItem { Header = "Eşleşmeyi kaldır", Tag = Tuple.Create<string?, int>(null, dataIdx) };
        none.Click += MapItem_Click;
        menu.Items.Add(none);
        // Attaching the menu to this header makes it the menu that opens for the column.
        header.ContextMenu = menu;
    }

    /// <summary>Sütun adından "C{veriIndeksi}" numarasını çeker.</summary>
    private static int ColumnDataIndex(DataGridColumn column)
    {
        // Reads the index from the binding path, not from the column's position. For example,
        // "C12" gives 12, while "Durum" and a bare "C" give -1.
        if (column is DataGridBoundColumn { Binding: System.Windows.Data.Binding b } && b.Path.Path is { Length: > 1 } path && path[0] == 'C' && int.TryParse(path.Substring(1), out var n))
        {
            return n;
        }
        return -1;
    }

    private void MapItem_Click(object sender, RoutedEventArgs e)
    {
        // Ignores anything that is not a menu item built by Header_ContextMenu.
        if (sender is not MenuItem { Tag: Tuple<string?, int> tag } || tag is null)
        {
            return;
        }
        // Example: with {code:0, name:1}, choosing "name" on column 0 removes code, then name's
        // old link, and leaves {name:0}.
        var (key, colIdx) = tag;
        // Eski eşleme(ler)i temizle
        foreach (var staleKey in _map.Where(kv => kv.Value == colIdx).Select(kv => kv.Key).ToList())
        {
            _map.Remove(staleKey);
        }
        if (key is not null)
        {
            // Aynı alanın önceki eşlemesi varsa kaldır (tek alana tek kolon)
            foreach (var staleKey in _map.Where(kv => kv.Key == key).Select(kv => kv.Key).ToList())
            {
                _map.Remove(staleKey);
            }
            _map[key] = colIdx;
        }
        RefreshPreview();
    }

    /// <summary>
    /// Rebuilds the columns and data on every call. The table has string columns C0..Cn-1 for the
    /// headers plus a final Durum status column.
    /// </summary>
    private void RefreshPreview()
    {
        try
        {
            PreviewGrid.Columns.Clear();
            if (_headers.Count == 0)
            {
                PreviewGrid.ItemsSource = null;
                MapSummary.Text = string.Empty;
                return;
            }

            var table = new DataTable();
            for (var i = 0; i < _headers.Count; i++)
            {
                table.Columns.Add("C" + i, typeof(string));
            }
            table.Columns.Add("Durum", typeof(string));

            // Önizleme 100 satır (gerçek import işlenir, tüm dosya)
            foreach (var row in _rows.Take(100))
            {
                var values = new object[_headers.Count + 1];
                for (var i = 0; i < _headers.Count; i++)
                {
                    // Short rows are padded with empty cells. Cells beyond the header count are
                    // dropped.
                    values[i] = i < row.Length ? row[i] : string.Empty;
                }
                // Status is computed with the current _map, so remapping changes it immediately.
                values[_headers.Count] = RowStatus(row);
                table.Rows.Add(values);
            }

            for (var i = 0; i < _headers.Count; i++)
            {
                // When no field uses column i, FirstOrDefault returns a default pair whose Key is
                // null, and the header reads "not to be imported".
                var field = _map.FirstOrDefault(kv => kv.Value == i).Key;
                var caption = field is null ? null : StockImportFields.All.FirstOrDefault(f => f.Key == field)?.Label;
                PreviewGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = caption is null ? $"{_headers[i]}  →  [Aktarılmayacak]" : $"{_headers[i]}  →  [{caption}]",
                    Binding = new System.Windows.Data.Binding("C" + i),
                    DisplayIndex = i
                });
            }
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Durum",
                Binding = new System.Windows.Data.Binding("Durum"),
                DisplayIndex = _headers.Count
            });
            PreviewGrid.ItemsSource = table.DefaultView;

            // Code and name are the same two fields Import_Click requires before it proceeds.
            var missing = new[] { "code", "name" }.Where(k => !_map.ContainsKey(k)).ToList();
            // This count is correct only because each column has at most one field.
            var unmapped = _headers.Count - _map.Count;
            var preview = string.Join(" • ", _map.OrderBy(kv => kv.Value).Select(kv => _headers[kv.Value] + " → " + StockImportFields.All.First(f => f.Key == kv.Key).Label));
            MapSummary.Text = (preview.Length > 0 ? preview : "Eşleşme yok — başlığa sağ tıklayın.") + (unmapped > 0 ? $"   •   {unmapped} kolon aktarılmayacak." : "   •   Tüm kolonlar eşleşti.") + (missing.Count > 0 ? "   ⚠ Stok Kodu ve Ürün Adı eşleşmeli." : "   ✓ Aktarıma hazır.");
        }
        catch (Exception ex)
        {
            // Preview failures are only logged, and the grid may be left half built.
            FileLogger.Write("Stock", "import-preview-error", ex.ToString());
        }
    }

    /// <summary>
    /// Returns the first problem found, checked in order (code, name, sale price, tax rate), or
    /// "Hazır". Cell gives trimmed text, or empty when the field is unmapped or the row is too
    /// short.
    /// </summary>
    private string RowStatus(string[] row)
    {
        string Cell(string key)
        {
            if (!_map.TryGetValue(key, out var i) || i >= row.Length)
            {
                return string.Empty;
            }
            return row[i].Trim();
        }

        try
        {
            if (Cell("code").Length == 0)
            {
                return "Kod boş.";
            }
            if (Cell("name").Length == 0)
            {
                return "Ad boş.";
            }
            // Both parse calls serve only as checks, and their results are discarded. An
            // EkoValidationException message becomes the status text, while other exceptions reach
            // RefreshPreview's catch.
            StockImportFields.ParseDecimal(Cell("salePrice"), "Satış");
            StockImportFields.ParseTax(Cell("taxRate"));
            return "Hazır";
        }
        catch (EkoValidationException ex)
        {
            return ex.Message;
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: a file is loaded, code and name are mapped, then the user
        // confirms.
        if (_rows.Count == 0)
        {
            MessageBox.Show("Önce Excel dosyası seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!_map.ContainsKey("code") || !_map.ContainsKey("name"))
        {
            MessageBox.Show("Stok Kodu ve Ürün Adı eşleşmesi zorunludur (başlığa sağ tıklayın).", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"{_rows.Count} satır, işaretli alanlara aktarılsın mı?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Both buttons stay disabled while the import runs, so it cannot be restarted or the
        // window closed mid-run. The finally block re-enables them.
        ImportButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        _writtenTable = null;
        // Read on the UI thread before the work moves to the background task.
        var createCats = CreateCategories.IsChecked == true;
        try
        {
            // Progress is created on the UI thread, so this callback runs there and may touch
            // controls. For example, Done 50 of Total 200 gives 25, shown as "%25 … %75".
            var progress = new Progress<ImportProgress>(p =>
            {
                Progress.Value = p.Total == 0 ? 0 : p.Done * 100.0 / p.Total;
                var pct = p.Total == 0 ? 0 : p.Done * 100.0 / p.Total;
                ResultText.Text = $"{p.Done}/{p.Total} • %{pct:0} tamamlandı • %{100 - pct:0} kaldı.";
                // Reports without a code update only the counters.
                if (p.Code.Length > 0)
                {
                    AppendWrittenRow(p);
                }
            });
            // A copy of _map is passed so mapping edits made during the import cannot affect it.
            var r = await Task.Run(() => _service.ImportAsync(_rows, new Dictionary<string, int>(_map), createCats, _username, progress));
            _imported = r.Inserted + r.Updated > 0;
            ResultText.Text = $"{r.Inserted} yeni, {r.Updated} güncelleme, {r.Errors.Count} hata.";
            if (r.Errors.Count > 0)
            {
                var errTable = new DataTable();
                errTable.Columns.Add("Hata", typeof(string));
                // Shows at most 500 errors, while the message still reports the full count.
                foreach (var err in r.Errors.Take(500))
                {
                    errTable.Rows.Add(err);
                }
                // The error list replaces the written-rows grid.
                PreviewGrid.Columns.Clear();
                PreviewGrid.Columns.Add(new DataGridTextColumn { Header = "Hata", Binding = new System.Windows.Data.Binding("Hata") });
                PreviewGrid.ItemsSource = errTable.DefaultView;
                MessageBox.Show($"{r.Errors.Count} satırda hata var. Liste yukarıda.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Aktarım tamamlandı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "import-error", ex.ToString());
            MessageBox.Show("Aktarım sırasında bir hata oluştu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ImportButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Yazılan satırı önizleme tablosuna ekler; her 10 satırda bir ve sonda son satıra kaydırır.
    /// </summary>
    private void AppendWrittenRow(ImportProgress p)
    {
        if (_writtenTable is null)
        {
            _writtenTable = new DataTable();
            _writtenTable.Columns.Add("Stok Kodu", typeof(string));
            _writtenTable.Columns.Add("Ürün Adı", typeof(string));
            _writtenTable.Columns.Add("Satış Fiyatı", typeof(string));
            _writtenTable.Columns.Add("Stok", typeof(string));
            PreviewGrid.Columns.Clear();
            foreach (DataColumn col in _writtenTable.Columns)
            {
                PreviewGrid.Columns.Add(new DataGridTextColumn { Header = col.ColumnName, Binding = new System.Windows.Data.Binding("[" + col.ColumnName + "]") });
            }
            PreviewGrid.ItemsSource = _writtenTable.DefaultView;
        }
        _writtenTable.Rows.Add(p.Code, p.Name, p.Price, p.Stock);
        if (PreviewGrid.Items.Count > 0)
        {
            if (p.Done % 10 == 0 || p.Done == p.Total)
            {
                PreviewGrid.ScrollIntoView(PreviewGrid.Items[PreviewGrid.Items.Count - 1]);
            }
        }
    }

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        // Offers a default file name for the blank template.
        var dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "stok-sablonu.xlsx" };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // Failures are logged and reported to the user without changing any loaded data or
            // mapping.
            StockImportService.WriteTemplate(dlg.FileName);
            MessageBox.Show("Şablon kaydedildi:\n" + dlg.FileName, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "template-error", ex.ToString());
            MessageBox.Show("Şablon kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
