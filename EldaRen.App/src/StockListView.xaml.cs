/*
 * Shows a paged, filterable product stock list in a WPF DataGrid and opens the product dialogs
 * from it. RefreshAsync reloads page 1 into the shared _rows collection. Scrolling near the bottom
 * calls LoadMoreAsync to append the next page; the two coordinate through _page, _hasMore,
 * _loading and _refreshing. Filter edits restart a 700 ms timer, so the search runs once typing
 * pauses. Column visibility, order and width are stored as JSON in one settings row, applied on
 * Loaded before the first query and saved after every hide, reorder or column-dialog change.
 */
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace EldaRen.App;

public partial class StockListView : UserControl
{
    private readonly ProductService _service;
    /// <summary>
    /// Used directly for the column-layout settings row and passed to the count and import windows.
    /// </summary>
    private readonly EkoDbContext _db;
    private readonly string _username;
    /// <summary>
    /// Rows requested per query; RefreshAsync also compares the first page's size against it to
    /// decide whether more pages may exist.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// True while LoadMoreAsync is fetching, so repeated scroll events cannot start a second
    /// append.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// A counter rather than a flag: overlapping refreshes (Enter plus the timer, say) each add
    /// one, and LoadMoreAsync stays blocked until every one of them has finished.
    /// </summary>
    private int _refreshing;
    private const string ColumnLayoutKey = "grid.stock.columns";
    /// <summary>
    /// Bound as the grid's ItemsSource. RefreshAsync clears and refills it and LoadMoreAsync
    /// appends, so it holds pages 1 to _page in order.
    /// </summary>
    private readonly ObservableCollection<ProductRow> _rows = new();
    /// <summary>
    /// Number of the last page appended, starting at 1.
    /// </summary>
    private int _page = 1;
    private bool _hasMore = true;
    /// <summary>
    /// Debounce for the filter boxes: each change stops and restarts it, so only a pause of 700 ms
    /// after the last change triggers a search.
    /// </summary>
    private readonly DispatcherTimer _filterTimer;

    public ProductRow? SelectedRow => Grid.SelectedItem as ProductRow;
    /// <summary>
    /// Built as a new list each time it is read, so later selection changes do not alter a list a
    /// caller already holds.
    /// </summary>
    public IReadOnlyList<ProductRow> SelectedRows => Grid.SelectedItems.OfType<ProductRow>().ToList();
    /// <summary>
    /// When set, opening a row raises Picked instead of showing the product card, so a host can use
    /// the list as a picker and read SelectedRow.
    /// </summary>
    public bool PickMode { get; set; }
    public event EventHandler? Picked;
    /// <summary>Seçili satır sayısı değişince tetiklenir.</summary>
    public event EventHandler? SelectionCountChanged;

    public StockListView(EkoDbContext db, string username = "")
    {
        InitializeComponent();
        _db = db;
        _service = new ProductService(db);
        _username = username;
        Grid.ItemsSource = _rows;
        // Fires on every selection change, with no count in the arguments; subscribers read
        // SelectedRows themselves.
        Grid.SelectionChanged += (_, _) => SelectionCountChanged?.Invoke(this, EventArgs.Empty);
        // Canlı arama: her tuş vuruşunda değil, yazma durunca ara
        _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // Stopping first makes the timer fire once per pause instead of every 700 ms.
        _filterTimer.Tick += async (_, _) => { _filterTimer.Stop(); await RefreshAsync(); };
        Loaded += async (_, _) =>
        {
            // The saved layout is applied before the first query, so rows arrive into the restored
            // column order and widths.
            ApplyColumnLayout();
            await RefreshAsync();
        };
        // Sütun başlığına sağ tık → Gizle menüsü
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), Grid.ColumnHeaderStyle);
        // The new style is based on the grid's current ColumnHeaderStyle, so existing header
        // setters are kept. One ContextMenu is shared by every header, which is why
        // HideColumn_Click locates the clicked header through PlacementTarget.
        var ctx = new ContextMenu();
        var hideItem = new MenuItem { Header = "Bu Sütunu Gizle" };
        hideItem.Click += HideColumn_Click;
        ctx.Items.Add(hideItem);
        headerStyle.Setters.Add(new Setter(FrameworkElement.ContextMenuProperty, ctx));
        Grid.ColumnHeaderStyle = headerStyle;

        // Preview (tunnelling) events on the whole control still see presses on a header that
        // itself handles the click for sorting or reordering.
        PreviewMouseLeftButtonDown += GridHeader_Down;
        PreviewMouseMove += GridHeader_Move;
        PreviewMouseLeftButtonUp += GridHeader_Up;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>
    /// No extra logic is needed here, because RefreshAsync reads LowStockOnly on every query.
    /// </summary>
    private async void LowStock_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        // Focus comes first so the touch keyboard's keystrokes go into the search box.
        SearchBox.Focus();
        TouchKeyboard.Open(System.Windows.Window.GetWindow(this));
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await RefreshAsync();
    }

    private async void Grid_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only downward scrolling can page. Busy or exhausted states return before anything is
        // measured.
        if (e.VerticalChange <= 0 || _loading || !_hasMore) return;
        // ScrollChanged bubbles up from inner scroll viewers, so the ScrollViewer that raised the
        // event is the one measured.
        if (e.OriginalSource is not ScrollViewer viewer)
            return;
        // Loads when within 300 px of the end. Example: with extent 5000, viewport 600 and offset
        // 4150, 4750 ≥ 4700, so the next page loads.
        if (viewer.VerticalOffset + viewer.ViewportHeight >= viewer.ExtentHeight - 300)
            await LoadMoreAsync();
    }

    private async Task RefreshAsync()
    {
        _page = 1;
        _hasMore = true;
        _refreshing++;
        try
        {
            var (filters, fCode, fBarcode, fName, fBrand, fCat) = ReadListFilter();
            // Checked ActiveOnly becomes true, and unchecked becomes null, meaning no filter
            // rather than inactive only.
            var result = await _service.SearchAsync(SearchBox.Text, null, ActiveOnly.IsChecked == true ? true : (bool?)null, _page, PageSize,
                LowStockOnly.IsChecked == true, filters, fCode, fBarcode, fName, fBrand, fCat);
            // The list is cleared only after the query returns, so on failure the previous rows
            // stay on screen.
            _rows.Clear();
            foreach (var row in result.Items) _rows.Add(row);
            // A first page shorter than PageSize ends paging; otherwise the row count is compared
            // with TotalCount. Example: with 250 matches, 100 rows arrive and 100 < 250, so more
            // pages remain.
            _hasMore = result.Items.Count >= PageSize && _rows.Count < result.TotalCount;
            UpdatePageInfo(result.TotalCount);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "list-error", ex.ToString());
            // The full exception is logged while the user sees only a general warning; the
            // existing rows are kept.
            MessageBox.Show("Stok listesi alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Decrementing in finally keeps the counter balanced on errors, so paging cannot stay
            // blocked.
            _refreshing--;
        }
    }

    private async Task LoadMoreAsync()
    {
        // LoadMoreAsync can also be reached while a refresh is running; this guard skips it then,
        // and with the finally below keeps only one extra page in flight.
        if (_loading || _refreshing > 0 || !_hasMore) return;
        _loading = true;
        try
        {
            var (filters, fCode, fBarcode, fName, fBrand, fCat) = ReadListFilter();
            // Asks for _page + 1 without advancing _page, which moves only after rows arrive, so a
            // failed fetch is retried at the same page on the next scroll.
            var result = await _service.SearchAsync(SearchBox.Text, null, ActiveOnly.IsChecked == true ? true : (bool?)null, _page + 1, PageSize,
                LowStockOnly.IsChecked == true, filters, fCode, fBarcode, fName, fBrand, fCat);
            // An empty page ends paging even if TotalCount still claims more, so scrolling cannot
            // keep requesting empty pages.
            if (result.Items.Count == 0)
            {
                _hasMore = false;
                return;
            }
            _page++;
            foreach (var row in result.Items) _rows.Add(row);
            // Example: 250 matches, and the third page brings 50 rows; 250 < 250 is false, so
            // paging stops and the info line gains its end marker.
            _hasMore = _rows.Count < result.TotalCount;
            UpdatePageInfo(result.TotalCount);
        }
        catch (Exception ex)
        {
            // Failures are only logged; _hasMore is left as it was, so the next scroll retries.
            FileLogger.Write("Stock", "list-more-error", ex.ToString());
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Shows the total match count and the loaded row count, with an end marker once no pages
    /// remain.
    /// </summary>
    private void UpdatePageInfo(int total) =>
        PageInfo.Text = $"{total} kayıt • {_rows.Count} gösteriliyor" + (_hasMore ? "" : " • son");

    /// <summary>
    /// Both queries call this, so each page uses whatever the ten filter boxes hold at that moment.
    /// Five boxes form the ProductFilter, and five are passed as separate arguments.
    /// </summary>
    private (ProductFilter Filters, string Code, string Barcode, string Name, string Brand, string Category) ReadListFilter() =>
        (new ProductFilter(FMain.Text, FSub.Text, FCode1.Text, FCode2.Text, FCode3.Text),
         FCode.Text, FBarcode.Text, FName.Text, FBrand.Text, FCategory.Text);

    private void FilterToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent before these named elements are
        // assigned; the null check ignores those early calls.
        if (FilterRow == null || FilterToggle == null) return;
        FilterRow.Visibility = FilterToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Turning filters off clears the boxes and reloads, so hidden filter text cannot keep
        // narrowing the list.
        if (FilterToggle.IsChecked != true)
        {
            ClearFilterBoxes();
            // Not awaited; RefreshAsync catches and reports its own exceptions.
            _ = RefreshAsync();
        }
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    private async void Filter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Stopping the pending timer keeps Enter from causing a second search 700 ms later.
            _filterTimer.Stop();
            await RefreshAsync();
        }
    }

    private void FilterClear_Click(object sender, RoutedEventArgs e)
    {
        ClearFilterBoxes();
        _ = RefreshAsync();
    }

    private void ClearFilterBoxes()
    {
        // Covers every box that ReadListFilter reads.
        var boxes = new[] { FCode, FBarcode, FName, FBrand, FCategory, FMain, FSub, FCode1, FCode2, FCode3 };
        foreach (var b in boxes) b.Clear();
    }

    private void Columns_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the live column collection; on OK it returns either a reset request or a
        // header-to-visibility map.
        var win = new StockColumnsWindow(Grid.Columns) { Owner = System.Windows.Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;
        // A reset deletes the saved row and shows every column in collection order. Nothing new is
        // saved until the next layout change.
        if (win.ResetToDefault)
        {
            // Kaydedileni sil → sonraki açılışta tasarımdaki varsayılan görünüm gelir
            var saved = _db.Settings.Find(ColumnLayoutKey);
            if (saved != null)
            {
                _db.Settings.Remove(saved);
                _db.SaveChanges();
            }
            int i = 0;
            foreach (var col in Grid.Columns)
            {
                col.Visibility = Visibility.Visible;
                col.DisplayIndex = i++;
            }
            return;
        }
        ApplyColumnVisibility(win.Result);
        // Saving after the map is applied stores the current order and widths as well as
        // visibility.
        SaveColumnLayout();
    }

    private void HideColumn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item) return;
        var menu = FindParent<ContextMenu>(item);
        // The shared menu's PlacementTarget is the element that was right-clicked; walking up from
        // it reaches its DataGridColumnHeader.
        if (menu?.PlacementTarget is not DependencyObject placement) return;
        var header = FindParent<System.Windows.Controls.Primitives.DataGridColumnHeader>(placement);
        if (header?.Column == null) return;
        header.Column.Visibility = Visibility.Collapsed;
        SaveColumnLayout();
    }

    private void Grid_ColumnReordered(object sender, DataGridColumnEventArgs e) => SaveColumnLayout();

    /// <summary>
    /// Walks up from the element to the nearest ancestor of type T, through the visual tree and,
    /// for non-visual elements such as a Run, the logical tree; null when there is none.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? element) where T : DependencyObject
    {
        // The loop tests the starting element itself, so an element that is already a T is
        // returned unchanged.
        while (element != null && element is not T)
            element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    // Sütun başlığını listenin dışına sürükleyip bırakınca gizler
    private System.Windows.Controls.DataGridColumn? _dragColumn;
    /// <summary>
    /// Position of the press relative to the grid, used on release to measure how far the mouse
    /// travelled.
    /// </summary>
    private Point _dragStart;
    private bool _dragArmed;

    private void GridHeader_Down(object sender, MouseButtonEventArgs e)
    {
        // Reset on every press, so a column left over from an earlier gesture cannot be hidden.
        _dragArmed = false;
        _dragColumn = null;
        var header = FindParent<System.Windows.Controls.Primitives.DataGridColumnHeader>(e.OriginalSource as DependencyObject);
        if (header?.Column == null) return;
        _dragColumn = header.Column;
        _dragStart = e.GetPosition(Grid);
        _dragArmed = true;
    }

    private void GridHeader_Move(object sender, MouseEventArgs e)
    {
        if (!_dragArmed || _dragColumn == null || e.LeftButton != MouseButtonState.Pressed) return;
    }

    private void GridHeader_Up(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (!_dragArmed || _dragColumn == null) return;
            var pos = e.GetPosition(Grid);
            // The release must be more than 4 px beyond the grid's bounds. Example: in an 800 px
            // wide grid, X 806 counts as outside and X 803 does not.
            bool outside = pos.X < -4 || pos.Y < -4 || pos.X > Grid.ActualWidth + 4 || pos.Y > Grid.ActualHeight + 4;
            // Also requires movement past the system drag threshold on either axis, so a plain
            // click near the edge hides nothing.
            bool wasDrag = Math.Abs(pos.X - _dragStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                           Math.Abs(pos.Y - _dragStart.Y) > SystemParameters.MinimumVerticalDragDistance;
            if (outside && wasDrag)
            {
                _dragColumn.Visibility = Visibility.Collapsed;
                SaveColumnLayout();
            }
        }
        finally
        {
            // Cleared in finally, so every release ends the gesture, including after the early
            // return.
            _dragArmed = false;
            _dragColumn = null;
        }
    }

    /// <summary>
    /// One saved column. Header is the matching key, so columns whose header is not a string are
    /// neither saved nor restored.
    /// </summary>
    private sealed record ColumnState(string Header, bool Visible, int Index, double Width);

    private void ApplyColumnLayout()
    {
        try
        {
            var json = _db.Settings.Find(ColumnLayoutKey)?.Value;
            if (string.IsNullOrWhiteSpace(json)) return;
            var states = JsonSerializer.Deserialize<List<ColumnState>>(json);
            if (states == null) return;
            foreach (var column in Grid.Columns)
            {
                if (column.Header is not string header) continue;
                // Saved entries whose header no longer exists are ignored, and columns without an
                // entry keep their design settings.
                var state = states.FirstOrDefault(s => s.Header == header);
                if (state == null) continue;
                column.Visibility = state.Visible ? Visibility.Visible : Visibility.Collapsed;
                // Clamping keeps a stale index from throwing after columns are removed. Example:
                // with 12 columns, a saved index of 15 becomes 11.
                column.DisplayIndex = Math.Clamp(state.Index, 0, Grid.Columns.Count - 1);
                // Widths outside 40–800 are skipped, and those columns keep their design width.
                if (state.Width >= 40 && state.Width <= 800)
                    column.Width = new DataGridLength(state.Width);
            }
        }
        catch (Exception ex)
        {
            // Unreadable JSON is only logged, and the grid keeps its design layout.
            FileLogger.Write("Stock", "columns-load-error", ex.Message);
        }
    }

    private void ApplyColumnVisibility(IReadOnlyDictionary<string, bool> map)
    {
        foreach (var column in Grid.Columns)
        {
            // Columns missing from the map keep their current visibility.
            if (column.Header is string h && map.TryGetValue(h, out bool visible))
                column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void SaveColumnLayout()
    {
        try
        {
            // ActualWidth is rounded to whole pixels. Because ApplyColumnLayout restores it as a
            // fixed pixel width, auto- or star-sized columns come back fixed.
            var json = JsonSerializer.Serialize(Grid.Columns
                .Where(c => c.Header is string)
                .Select(c => new ColumnState((string)c.Header!, c.Visibility == Visibility.Visible, c.DisplayIndex, Math.Round(c.ActualWidth)))
                .ToList());
            var setting = _db.Settings.Find(ColumnLayoutKey);
            if (setting == null)
                _db.Settings.Add(new AppSetting { Key = ColumnLayoutKey, Value = json });
            else
                setting.Value = json;
            // SaveChanges on the shared context also writes any other pending changes it tracks.
            _db.SaveChanges();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "columns-save-error", ex.Message);
        }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // A null product opens the card for a new item.
        var window = new ProductCardWindow(_service, null, _username) { Owner = System.Windows.Window.GetWindow(this) };
        if (window.ShowDialog() == true)
            await RefreshAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e) => await OpenSelectedAsync();

    private async void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => await OpenSelectedAsync();

    private async void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await OpenSelectedAsync();
            // Marking Enter handled stops the DataGrid's default move to the next row.
            e.Handled = true;
        }
        else if (e.Key == Key.F9)
        {
            // F9 reuses the New button's handler; the key event arguments pass as RoutedEventArgs.
            New_Click(sender, e);
            e.Handled = true;
        }
    }

    private async Task OpenSelectedAsync()
    {
        var row = Grid.SelectedItem as ProductRow;
        if (row == null) return;
        if (PickMode)
        {
            // In pick mode no product is loaded; the host reads the selection itself.
            Picked?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The row is a list entry, so the full product is reloaded by id. A null result means it
        // no longer exists, and the list is refreshed.
        var product = await _service.GetAsync(row.Id);
        if (product == null)
        {
            MessageBox.Show("Kayıt bulunamadı. Liste yenileniyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAsync();
            return;
        }
        var window = new ProductCardWindow(_service, product, _username) { Owner = System.Windows.Window.GetWindow(this) };
        if (window.ShowDialog() == true)
            await RefreshAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var row = Grid.SelectedItem as ProductRow;
        if (row == null) return;
        if (MessageBox.Show($"“{row.Name}” silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await _service.DeleteAsync(row.Id);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "delete-ui-error", ex.ToString());
            MessageBox.Show("Silme sırasında bir hata oluştu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void LabelPrint_Click(object sender, RoutedEventArgs e)
    {
        var row = Grid.SelectedItem as ProductRow;
        if (row == null) return;
        var product = await _service.GetAsync(row.Id);
        if (product == null)
        {
            MessageBox.Show("Kayıt bulunamadı. Liste yenileniyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAsync();
            return;
        }
        var win = new LabelQuickPrintWindow(product) { Owner = System.Windows.Window.GetWindow(this) };
        win.ShowDialog();
    }

    private async void MinStock_Click(object sender, RoutedEventArgs e)
    {
        // Uses every selected row, unlike the single-row actions above.
        var rows = Grid.SelectedItems.OfType<ProductRow>().ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show("Önce listeden ürün seçin (Ctrl+A ile hepsini seçebilirsiniz).",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Throws when the control is not hosted in a window. A null answer means the dialog was
        // cancelled.
        var value = TouchNumberDialog.Ask(Window.GetWindow(this) ?? throw new InvalidOperationException(),
            $"{rows.Count} ürün için asgari stok", maxDecimals: 2);
        if (value == null) return;
        if (value < 0)
        {
            MessageBox.Show("Asgari stok negatif olamaz.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The count reported comes from the service and can be lower than the number of
            // selected rows.
            var changed = await _service.UpdateMinStockAsync(rows.Select(r => r.Id).ToList(), value.Value);
            MessageBox.Show($"{changed} ürünün asgari stoğu {value:N2} olarak yazıldı.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "min-stock-ui-error", ex.ToString());
            MessageBox.Show("Asgari stok yazılamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BulkGroup_Click(object sender, RoutedEventArgs e)
    {
        var rows = Grid.SelectedItems.OfType<ProductRow>().ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show("Önce listeden ürün seçin (Ctrl ile çoklu seçim yapabilirsiniz).", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var win = new ProductBulkGroupWindow(_service, rows.Select(r => r.Id).ToList()) { Owner = System.Windows.Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await RefreshAsync();
    }

    private void Categories_Click(object sender, RoutedEventArgs e)
    {
        var window = new CategoryWindow(_service) { Owner = System.Windows.Window.GetWindow(this) };
        window.ShowDialog();
    }

    private async void Count_Click(object sender, RoutedEventArgs e)
    {
        var window = new StockCountWindow(_db, _username) { Owner = System.Windows.Window.GetWindow(this) };
        window.ShowDialog();
        // Refreshes whatever the dialog returns, since a count may already have changed stock.
        await RefreshAsync();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var window = new StockImportWindow(_db, _username) { Owner = System.Windows.Window.GetWindow(this) };
        window.ShowDialog();
        // Relies on the window's Imported flag rather than its dialog result.
        if (window.Imported) await RefreshAsync();
    }
}
