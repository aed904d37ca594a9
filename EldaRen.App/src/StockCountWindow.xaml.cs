/*
 * Runs stock counting in a window. The left grid lists count files, and the right grid shows the
 * lines of the file selected there. Changes go through StockCountService, and most are followed by
 * RefreshCountsAsync. That method reloads the files, reselects one by Id and reads its lines
 * again. Products reach a count either by barcode through ProductService or by choice in a search
 * dialog, and both paths end in AddAsync. Failures pass through ShowError, which separates rule
 * messages from unexpected errors.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Stok sayımı: sayım dosyalarını listeler, yenisini açar; seçilen dosyada barkod okutarak ya da
/// ürün arayarak sayar, farkları gösterir ve seçili dosyaları kesinleştirir (StockCountService).
/// </summary>
public partial class StockCountWindow : Window
{
    /// <summary>
    /// The same context is shared by both services and by the dialogs this window opens.
    /// </summary>
    private readonly EkoDbContext _db;
    private readonly StockCountService _service;
    private readonly ProductService _products;
    private readonly string _username;

    public StockCountWindow(EkoDbContext db, string username)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new StockCountService(db);
        _products = new ProductService(db);
        // With no Id to keep, the newest count is selected when the window opens.
        Loaded += async (_, _) => await RefreshCountsAsync(null);
    }

    /// <summary>The count whose lines are shown on the right: the current row of the list.</summary>
    private StockCountRow? Current => CountGrid.SelectedItem as StockCountRow;

    /// <summary>
    /// selectId chooses which count to reselect. An Id no longer in the list, such as a deleted
    /// count, falls back to the first row, and an empty list leaves nothing selected.
    /// </summary>
    private async Task RefreshCountsAsync(int? selectId)
    {
        try
        {
            var counts = await _service.ListAsync();
            CountGrid.ItemsSource = counts;
            // The list comes newest first, so with nothing to keep the newest count is opened.
            CountGrid.SelectedItem = counts.FirstOrDefault(c => c.Id == selectId) ?? counts.FirstOrDefault();
            // The lines are read again after every reload of the list.
            await RefreshItemsAsync();
        }
        catch (Exception ex) { FileLogger.Write("Count", "list-error", ex.ToString()); }
    }

    private async void CountGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => await RefreshItemsAsync();

    private async Task RefreshItemsAsync()
    {
        try
        {
            // With no count selected, a prompt replaces the title and the line grid is emptied.
            if (Current is not { } count)
            {
                CountTitle.Text = "Sayım seçin ya da yeni sayım açın.";
                ItemGrid.ItemsSource = null;
                return;
            }
            // Any status other than OPEN is shown as finalized.
            CountTitle.Text = $"{count.CountNumber} • {count.OccurredAt:dd.MM.yyyy HH:mm}"
                + (count.Status == "OPEN" ? string.Empty : " • kesinleşmiş");
            // Lines are copied into CountItemRow objects, so a double-click edit can write its new
            // amount into the row without reading the list again.
            ItemGrid.ItemsSource = (await _service.ListItemsAsync(count.Id)).Select(i => new CountItemRow
            {
                ItemId = i.ItemId, ProductId = i.ProductId, Code = i.Code, Name = i.Name,
                UnitCode = i.UnitCode, OnHand = i.OnHand, Counted = i.Counted
            }).ToList();
        }
        catch (Exception ex) { FileLogger.Write("Count", "items-error", ex.ToString()); }
    }

    private async void NewCount_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The count is dated now and takes its description from the box, which is then
            // cleared.
            var count = await _service.CreateAsync(DateTime.Now, NewDescription.Text, _username);
            NewDescription.Text = string.Empty;
            await RefreshCountsAsync(count.Id);
            // Focus moves to the scan box so scanning can start right after a count opens.
            ScanBox.Focus();
        }
        catch (Exception ex) { ShowError(ex, "create-error", "Sayım açılamadı."); }
    }

    private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled keeps the key from going further once a scan is taken.
        e.Handled = true;
        await AddScannedAsync();
    }

    private async void Add_Click(object sender, RoutedEventArgs e) => await AddScannedAsync();

    private async Task AddScannedAsync()
    {
        if (string.IsNullOrWhiteSpace(ScanBox.Text)) return;
        var product = await _products.FindByBarcodeAsync(ScanBox.Text);
        if (product is null)
        {
            MessageBox.Show($"Barkod bulunamadı: {ScanBox.Text.Trim()}", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            // Selecting the text lets the next scan overwrite the unknown barcode.
            ScanBox.SelectAll();
            return;
        }
        await AddAsync(product.Id);
        // The box is cleared after AddAsync returns, even when that call only showed a message,
        // since AddAsync handles its own errors.
        ScanBox.Text = string.Empty;
        ScanBox.Focus();
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ProductSearchWindow(_db, _username) { Owner = this };
        // SelectedProductId is read only when the dialog returns true.
        if (dialog.ShowDialog() == true) await AddAsync(dialog.SelectedProductId);
    }

    /// <summary>Adds the quantity box's amount to the product's line in the current count.</summary>
    private async Task AddAsync(int productId)
    {
        if (Current is not { } count)
        {
            MessageBox.Show("Önce bir sayım seçin ya da yeni sayım açın.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Uses the same three parse attempts as the product card, but an empty box is not 0
            // here: it fails all three and raises the rule message. Under a comma-decimal culture,
            // 2,5 adds 2.5.
            if (!decimal.TryParse(QtyBox.Text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var qty)
                && !decimal.TryParse(QtyBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out qty)
                && !decimal.TryParse(QtyBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out qty))
                throw new EkoValidationException("Miktar sayı olmalı.");
            await _service.AddOrIncrementAsync(count.Id, productId, qty);
            // The list's line count changes too, so the whole list is read again.
            await RefreshCountsAsync(count.Id);
        }
        catch (Exception ex) { ShowError(ex, "add-error", "Sayım satırı yazılamadı."); }
    }

    private async void ItemGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemGrid.SelectedItem is not CountItemRow row) return;
        // A null result means the dialog was cancelled, and nothing changes.
        var value = TouchNumberDialog.Ask(this, $"{row.Name} — sayılan", row.Counted, 2);
        if (value is null) return;
        try
        {
            await _service.SetItemQtyAsync(row.ItemId, value.Value);
            // The row is updated only after the service call succeeds, and the list is not
            // reloaded.
            row.Counted = value.Value;
        }
        catch (Exception ex) { ShowError(ex, "set-error", "Sayılan miktar yazılamadı."); }
    }

    private async void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        // Both a line and a count are needed; the count's Id is used only to reselect it after the
        // reload.
        if (ItemGrid.SelectedItem is not CountItemRow row || Current is not { } count) return;
        if (MessageBox.Show($"“{row.Name}” satırı silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await _service.RemoveItemAsync(row.ItemId);
            await RefreshCountsAsync(count.Id);
        }
        catch (Exception ex) { ShowError(ex, "remove-error", "Satır silinemedi."); }
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } count) return;
        // A null result means the dialog was cancelled.
        var text = TouchTextDialog.Ask(this, $"{count.CountNumber} açıklaması", count.Description ?? string.Empty);
        if (text is null) return;
        try
        {
            // The count's own OccurredAt is passed back, so only the description changes.
            await _service.UpdateAsync(count.Id, count.OccurredAt, text);
            await RefreshCountsAsync(count.Id);
        }
        catch (Exception ex) { ShowError(ex, "update-error", "Sayım düzeltilemedi."); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } count) return;
        if (MessageBox.Show($"{count.CountNumber} silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await _service.DeleteAsync(count.Id);
            // Null reselects the newest remaining count.
            await RefreshCountsAsync(null);
        }
        catch (Exception ex) { ShowError(ex, "delete-error", "Sayım silinemedi."); }
    }

    private void Differences_Click(object sender, RoutedEventArgs e) =>
        new CountDifferenceWindow(_db, Current?.Id) { Owner = this }.ShowDialog();

    private async void Finalize_Click(object sender, RoutedEventArgs e)
    {
        // Finalizing works on every selected row, while the other actions use only Current.
        var selected = CountGrid.SelectedItems.OfType<StockCountRow>().ToList();
        if (selected.Count == 0) return;
        if (MessageBox.Show(
                $"{string.Join(", ", selected.Select(c => c.CountNumber))} kesinleştirilsin mi?\n"
                + "Sayılan miktarlar stoğa yazılır ve sayım bir daha düzeltilemez.",
                "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            var result = await _service.FinalizeAsync(selected.Select(c => c.Id).ToList(), _username);
            MessageBox.Show($"{result.FileCount} sayım kesinleşti, {result.ProductCount} ürünün stoğu yazıldı.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            // Current is read again after the messages, from the selection that is still on the
            // grid.
            await RefreshCountsAsync(Current?.Id);
        }
        catch (Exception ex) { ShowError(ex, "finalize-ui-error", "Sayım kesinleştirilemedi. Stok yazılmadı."); }
    }

    /// <summary>Rule messages are shown as they are; anything else is logged and told plainly.</summary>
    private static void ShowError(Exception ex, string action, string message)
    {
        // Rule failures show their own text, while other errors show the action's fixed message.
        if (ex is EkoValidationException)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        FileLogger.Write("Count", action, ex.ToString());
        MessageBox.Show(message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
