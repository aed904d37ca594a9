/*
 * Edits one restaurant order for a table: it loads the order by id through RestaurantService and
 * shows its unsold lines, totals and payments. It also offers actions to add, change, annotate,
 * remove, transfer, split, pay, cancel, print and send lines to the kitchen. Most changing actions
 * call the service and then RefreshAsync, which reloads _order and redraws the grid, title and
 * totals; other handlers read that snapshot. A second strip of shortcut buttons comes from
 * QuickSaleService, grouped by _quickGroupId, and tapping one adds its product through the same
 * feature-popup path as a searched product. Several paths close the window once the order is no
 * longer OPEN, so the user goes back to the tables.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EldaRen.App;

public partial class ResOrderWindow : Window
{
    /// <summary>
    /// The same context is handed to QuickSaleService, ProductService and the child windows, and is
    /// also queried directly here for tables and settings.
    /// </summary>
    private readonly EkoDbContext _db;
    private readonly RestaurantService _service;
    private readonly QuickSaleService _quick;
    private readonly int _orderId;
    private readonly string _username;
    /// <summary>
    /// Snapshot from the last RefreshAsync; null before the first load or after the order was not
    /// found.
    /// </summary>
    private ResOrder? _order;
    private List<QuickGroupDto> _quickGroups = new();
    /// <summary>
    /// Id of the highlighted shortcut group, or null when there are no groups.
    /// </summary>
    private int? _quickGroupId;

    public ResOrderWindow(EkoDbContext db, RestaurantService service, int orderId, string username)
    {
        InitializeComponent();
        _db = db;
        _service = service;
        _quick = new QuickSaleService(db);
        _orderId = orderId;
        _username = username;
        // The order is loaded before the shortcut buttons, so the title and grid appear first.
        Loaded += async (_, _) =>
        {
            WindowFitter.Fit(this, 60, 40);
            await RefreshAsync();
            await LoadQuickAsync();
        };
    }

    private async Task LoadQuickAsync()
    {
        try
        {
            _quickGroups = await _quick.ListAsync();
            // Keeps the current selection while that group still exists, otherwise falls back to
            // the first group. Example: selected 7 but groups are [3, 5], so 3 is selected; with
            // no groups it becomes null.
            if (_quickGroupId is null || _quickGroups.All(g => g.Id != _quickGroupId))
                _quickGroupId = _quickGroups.Count > 0 ? _quickGroups[0].Id : null;
            RenderQuickGroups();
            RenderQuick(_quickGroups.FirstOrDefault(g => g.Id == _quickGroupId));
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the panels keep whatever they showed before.
            FileLogger.Write("Restaurant", "quick-error", ex.ToString());
        }
    }

    private void RenderQuickGroups()
    {
        QuickGroupPanel.Children.Clear();
        foreach (var g in _quickGroups)
        {
            // The selected group's button gets the highlight colors and the others the neutral
            // pair.
            var sel = _quickGroupId == g.Id;
            var b = new Button
            {
                Content = g.Name,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(20, 12, 20, 12),
                Margin = new Thickness(0, 0, 8, 0),
                Tag = g.Id,
                Background = new SolidColorBrush(sel ? Color.FromRgb(0x15, 0x65, 0xC0) : Color.FromRgb(0xE0, 0xE0, 0xE0)),
                Foreground = new SolidColorBrush(sel ? Colors.White : Colors.Black),
                BorderThickness = new Thickness(0)
            };
            // The group id travels in Tag and is read back by the click handler.
            b.Click += QuickGroupButton_Click;
            QuickGroupPanel.Children.Add(b);
        }
    }

    private void QuickGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is int id)
        {
            _quickGroupId = id;
            // Rebuilding every group button moves the highlight to the clicked one.
            RenderQuickGroups();
            RenderQuick(_quickGroups.FirstOrDefault(g => g.Id == id));
        }
    }

    private async void QuickGroupAdd_Click(object sender, RoutedEventArgs e)
    {
        var name = TouchTextDialog.Ask(this, "Yeni kısayol grubu (örn. Izgaralar)");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // Called with id 0 and the entered name; the returned group becomes the selection, so
            // the reload below keeps it highlighted.
            var g = await _quick.SaveGroupAsync(0, name!);
            _quickGroupId = g.Id;
            await LoadQuickAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void QuickItemAdd_Click(object sender, RoutedEventArgs e)
    {
        // Null when nothing is selected or the selected group has disappeared from the list.
        var g = _quickGroups.FirstOrDefault(x => x.Id == _quickGroupId);
        if (g is null)
        {
            MessageBox.Show("Önce grup seçin (yoksa ＋ Grup ile oluşturun).", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new ProductSearchWindow(_db, _username) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            await _quick.AddItemAsync(g.Id, dlg.SelectedProductId, null);
            await LoadQuickAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RenderQuick(QuickGroupDto? group)
    {
        QuickPanel.Children.Clear();
        // A null group just leaves the item panel empty.
        if (group is null) return;
        foreach (var it in group.Items)
        {
            var b = new Button
            {
                Content = $"{it.Name}\n{it.Price:N2} ₺",
                FontSize = 16, FontWeight = FontWeights.SemiBold,
                Width = 180, Height = 88,
                Margin = new Thickness(5),
                Tag = it.ProductId,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(it.Color ?? ColorCodes.Default)),
                Foreground = ColorPalette.ForegroundFor(it.Color)
            };
            // When an image loads, the plain text content is replaced by an image plus the same
            // name and price label.
            var image = ProductImageStore.Load(it.ImagePath, 96);
            if (image is not null)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(new Image { Source = image, Width = 56, Height = 56, Margin = new Thickness(0, 0, 8, 0) });
                sp.Children.Add(new TextBlock { Text = $"{it.Name}\n{it.Price:N2} ₺", FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                b.Content = sp;
            }
            b.Click += QuickItem_Click;
            QuickPanel.Children.Add(b);
        }
    }

    private async void QuickItem_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the product id set in RenderQuick.
        if (sender is not Button b || b.Tag is not int pid) return;
        try
        {
            // The product is read again so the name and SalePrice used for the line come from the
            // product record, not from the button label; a missing product adds nothing.
            var p = await new ProductService(_db).GetAsync(pid);
            if (p is null) return;
            await AddProductWithFeaturesAsync(p);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "quick-add-error", ex.ToString());
        }
    }

    /// <summary>ResFeature listesi varsa popup açar; seçilen azaltma/notu notlu kalem olarak ekler.</summary>
    private async Task AddProductWithFeaturesAsync(Product product, decimal qty = 1m)
    {
        try
        {
            // Only active features count; with none, no popup opens and the line is added without
            // a note.
            var features = (await _service.ListFeaturesAsync()).Where(f => f.IsActive).ToList();
            string? note = null;
            if (features.Count > 0)
            {
                var pick = new ResFeaturePickWindow(product.Name, features) { Owner = this };
                // Cancelling the feature popup adds nothing.
                if (pick.ShowDialog() != true) return;
                note = pick.SelectedNote;
            }
            // The unit price is the product's SalePrice at the moment of adding.
            await _service.AddItemAsync(_orderId, product.Id, product.Name, qty, product.SalePrice, note);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void QuickEdit_Click(object sender, RoutedEventArgs e)
    {
        new QuickGroupsWindow(_db, _username) { Owner = this }.ShowDialog();
        // The reload is not awaited; it starts after the dialog closes and logs its own errors.
        _ = LoadQuickAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            _order = await _service.GetOrderAsync(_orderId);
            // A missing order is reported and the window closes instead of showing stale data.
            if (_order is null)
            {
                MessageBox.Show("Adisyon bulunamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                return;
            }
            var table = await _db.ResTables.FindAsync(_order.TableId);
            TitleText.Text = (table?.Name ?? "?") + " — " + _order.OrderNo;
            // Lines marked IsSold are hidden, so the grid shows only what is still open on the
            // table.
            Grid.ItemsSource = _order.Items.Where(i => !i.IsSold).OrderBy(i => i.Id).ToList();
            var remaining = RestaurantService.Remaining(_order);
            // The paid and remaining parts appear only once something is paid. Example: total 250,
            // nothing paid gives just the total; after paying 100 it also lists 100 paid and the
            // remaining amount from RestaurantService.Remaining.
            TotalText.Text = $"Toplam: {_order.GrandTotal:N2} ₺" +
                (_order.PaidTotal > 0 ? $" • Ödenen: {_order.PaidTotal:N2} ₺ • Kalan: {remaining:N2} ₺" : string.Empty);
            PayInfo.Text = _order.Payments.Count == 0
                ? "Ödeme alınmadı."
                : string.Join("\n", _order.Payments.Select(p => $"{PayLabel(p.Method)}: {p.Amount:N2} ₺"));
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "order-refresh-error", ex.ToString());
        }
    }

    /// <summary>
    /// Unknown method codes are shown as they are.
    /// </summary>
    private static string PayLabel(string method) => method switch
    {
        "CASH" => "Nakit",
        "CARD" => "Kart",
        "MEAL" => "Yemek Kartı",
        _ => method
    };

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ProductSearchWindow(_db, _username) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var p = await new ProductService(_db).GetAsync(dlg.SelectedProductId);
            if (p is null) return;
            var qty = TouchNumberDialog.Ask(this, "Miktar", 1m, 2);
            // Cancel, zero or a negative quantity aborts before the feature popup.
            if (qty is null || qty <= 0) return;
            await AddProductWithFeaturesAsync(p, qty.Value);
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "add-error", ex.ToString());
        }
    }

    private async void Split_Click(object sender, RoutedEventArgs e)
    {
        // EnsureOpenAsync refreshes first and closes the window if the order was closed elsewhere.
        if (!await EnsureOpenAsync()) return;
        new ResSplitWindow(_db, _service, _orderId, _username) { Owner = this }.ShowDialog();
        await RefreshAsync();
        if (_order is null || _order.Status != "OPEN") Close(); // split tamamlandıysa masaya dön
    }

    /// <summary>Kalan ~0 ise fişi otomatik kes + masayı kapat.</summary>
    private async Task RefreshAndMaybeCloseAsync()
    {
        await RefreshAsync();
        // Tolerates rounding: a remaining amount of 0.005 counts as settled, while 0.02 leaves the
        // order open.
        if (_order is null || RestaurantService.Remaining(_order) > 0.01m) return;
        // On failure the error is shown and the window stays open with the order unchanged here.
        var r = await ResFiscalCloser.CloseAsync(_db, _service, _order.Id, _username);
        if (!r.Closed)
        {
            MessageBox.Show(r.Error, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Close();
    }

    private async void Qty_Click(object sender, RoutedEventArgs e)
    {
        // Row actions need a selected grid line.
        if (Grid.SelectedItem is not ResOrderItem it) return;
        // Prefilled with the current quantity; unlike Add_Click there is no local check, so any
        // value goes to UpdateItemQtyAsync, whose rejections arrive as EkoValidationException.
        var qty = TouchNumberDialog.Ask(this, "Miktar", it.Quantity, 2);
        if (qty is null) return;
        try
        {
            await _service.UpdateItemQtyAsync(it.Id, qty.Value);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Note_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not ResOrderItem it) return;
        var n = TouchTextDialog.Ask(this, "Satır notu (örn. Soğansız)", it.Note ?? string.Empty);
        // Only cancel aborts; an empty note is still sent to the service.
        if (n is null) return;
        try
        {
            await _service.SetItemNoteAsync(it.Id, n);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not ResOrderItem it) return;
        if (MessageBox.Show($"{it.ProductName} silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _service.RemoveItemAsync(it.Id);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Void_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Adisyon iptal edilsin mi? (Ödeme alındıysa iptal edilemez)", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The service decides whether cancelling is allowed; a rejection shows its message and
            // the window stays open.
            await _service.CancelOrderAsync(_orderId, _username);
            Close();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only tables whose status is EMPTY are offered as targets.
            var tables = (await _service.ListTablesAsync(null)).Where(t => t.Status == "EMPTY").ToList();
            if (tables.Count == 0)
            {
                MessageBox.Show("Boş masa yok.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new ResTablePickWindow(tables) { Owner = this };
            // Proceeds only when the dialog was confirmed and a table was actually picked.
            if (dlg.ShowDialog() != true || dlg.SelectedTableId is null) return;
            await _service.TransferAsync(_orderId, dlg.SelectedTableId.Value, _username);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_order is null) return;
        // Uses the snapshot from the last refresh, so the printed text matches what the window
        // currently shows.
        var table = _db.ResTables.Find(_order.TableId);
        var txt = ResAdisyonText.Build(_order, table?.Name,
            _db.Settings.Find("shop.name")?.Value, _db.Settings.Find("shop.phone")?.Value);
        var pv = new ReceiptPreviewWindow(txt) { Owner = this };
        pv.ShowDialog();
        if (pv.Printed) Close(); // adisyon yazdırılınca masaya dön
    }

    // ---- Mutfak ----

    private async void Kitchen_Click(object sender, RoutedEventArgs e)
    {
        // Loud mode reports every outcome to the user.
        await SendKitchenAsync(loud: true);
    }

    /// <summary>Yeni ürünleri mutfağa gönderir (henüz gönderilmemişse). true = başarılı/boş.</summary>
    private async Task<bool> SendKitchenAsync(bool loud)
    {
        try
        {
            // The service returns one slip per printer; an empty list means nothing new to send.
            var slips = await _service.SendToKitchenAsync(_orderId);
            if (slips.Count == 0)
            {
                if (loud) MessageBox.Show("Gönderilecek yeni ürün yok.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            var allPrinted = true;
            foreach (var s in slips)
            {
                try
                {
                    // Each slip goes to its own Windows printer.
                    KitchenPrinter.Print(s.WindowsPrinter, s.Text);
                }
                catch (Exception pex)
                {
                    FileLogger.Write("Restaurant", "kitchen-send-error", pex.Message);
                    if (loud)
                    {
                        MessageBox.Show(s.PrinterName + ": " + pex.Message + "\n\nFiş metni önizlemede gösteriliyor.",
                            "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
                        new ReceiptPreviewWindow(s.Text) { Owner = this }.ShowDialog();
                    }
                    // A failing slip does not stop the others; the send is reported as failed.
                    allPrinted = false;
                }
            }
            // The order is reloaded after the send attempt so the grid reflects the service's
            // state.
            await RefreshAsync();
            // False if any slip failed to print; an empty send counts as success.
            return allPrinted;
        }
        catch (EkoValidationException ex)
        {
            // In quiet mode nothing is shown and the caller decides how to react to false.
            if (loud) MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "kitchen-send-error", ex.ToString());
            if (loud) MessageBox.Show("Mutfağa gönderilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureOpenAsync()) return;
        var dlg = new ResPaymentWindow(_db, _service, _orderId) { Owner = this };
        // A confirmed payment dialog closes this window; otherwise the order is reloaded to show
        // partial payments.
        if (dlg.ShowDialog() == true) Close();   // tahsil edilip kapatıldı → masaya dön
        else await RefreshAsync();               // kısmi ödeme → açık kal, yenile
    }

    /// <summary>Mutfak otomatik kapatma vb. dış etken adisyonu kapatmış olabilir; kapalıysa masaya dön.</summary>
    private async Task<bool> EnsureOpenAsync()
    {
        await RefreshAsync();
        // True only when the order still exists and is OPEN.
        if (_order is not null && _order.Status == "OPEN") return true;
        MessageBox.Show("Adisyon kapanmış. Masaya dönülüyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
        return false;
    }

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reads the order fresh from the service instead of trusting _order.
            var o = await _service.GetOrderAsync(_orderId);
            // Hiç ürün eklenmemiş (yarım kalmış) adisyonu silme niyetiyle çıkıyorsa otomatik iptal et.
            if (o is not null && o.Status == "OPEN" && o.Items.Count == 0 && o.Payments.Count == 0)
            {
                await _service.CancelOrderAsync(_orderId, _username);
                Close();
                return;
            }
            // Sends quietly only when unsent lines exist. Example: two unsent lines and a failing
            // printer return false, so the user is asked; answering No keeps the window open, Yes
            // falls through to Close.
            if (await _service.UnsentCountAsync(_orderId) > 0
                && !await SendKitchenAsync(loud: false) // Kaydet = masayı kapat (mutfağa otomatik gönderir)
                && MessageBox.Show("Mutfağa gönderilemedi. Yine de masaya dönülsün mü?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }
        catch (Exception ex)
        {
            // Any error here is logged and the window still closes.
            FileLogger.Write("Restaurant", "kitchen-auto-error", ex.ToString());
        }
        Close();
    }
}
