/*
 * Runs a point-of-sale checkout screen. Items enter an observable cart from plain barcodes, scale
 * barcodes, product search or quick-pick tiles, and RefreshTotals then recomputes the grand total,
 * the bill discount, the limit banner and the customer display. Payment buttons open a payment
 * dialog, and CompleteAsync either saves the sale at once or first sends a receipt to a fiscal
 * device, saving to the database only after the device reports success; it also offers retry,
 * card-failure and device-cancel paths. Return mode keeps line quantities negative and sends cash
 * or card to a refund call instead of checkout. Cart, discount and customer fields are shared
 * state that every completed, voided or refunded sale resets together.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Devices.Inpos;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class SaleView : UserControl
{
    /// <summary>
    /// Shared context passed to every service built in the constructor and also queried directly
    /// here for settings, customers and sales.
    /// </summary>
    private readonly EkoDbContext _db;
    private readonly ProductService _products;
    private readonly SaleService _sales;
    private readonly string _username;
    /// <summary>
    /// Bound to the grid. Quantities are positive in normal mode and negative in return mode.
    /// Adding or removing rows raises CollectionChanged, but editing a row's fields does not, so
    /// each method that edits a row calls RefreshTotals itself.
    /// </summary>
    private readonly ObservableCollection<CartRow> _cart = new();
    private readonly QuickSaleService _quick;
    /// <summary>
    /// Cached quick-sale groups with their items. LoadQuickGroupsAsync replaces the whole list, and
    /// rendering, paging and reordering read from it.
    /// </summary>
    private List<QuickGroupDto> _quickGroups = new();
    /// <summary>
    /// Id of the group whose tiles are shown. It is null only when the loaded list is empty.
    /// </summary>
    private int? _selectedQuickGroupId;
    /// <summary>
    /// Zero-based page inside the selected group. RenderQuickButtons clamps it into the valid range
    /// before use.
    /// </summary>
    private int _quickPage;
    private const int QuickPerPage = 30;
    /// <summary>
    /// Custom drag data format. Drop handlers refuse data without it, so only tiles dragged from
    /// this view can be reordered.
    /// </summary>
    private const string QuickDragFormat = "EldaRen.QuickItem";
    /// <summary>
    /// Mouse-down position and tile item armed by QuickButton_DragStart. QuickButton_DragMove uses
    /// them to decide when a press becomes a drag.
    /// </summary>
    private Point _quickDragStart;
    private QuickItemDto? _quickDragItem;
    /// <summary>
    /// Stops the container and arrow handlers from being attached more than once, since
    /// RenderQuickButtons runs on every reload and page change.
    /// </summary>
    private bool _quickDropWired;
    /// <summary>
    /// The tile currently highlighted as a drop target and its original brush, kept so
    /// ClearQuickDropHighlight can restore the exact background.
    /// </summary>
    private Button? _quickDropTarget;
    private Brush? _quickDropTargetBrush;
    /// <summary>
    /// Time the last drag ended. QuickButton_Click ignores clicks within 400 ms of it.
    /// </summary>
    private DateTime _quickDragEndedUtc = DateTime.MinValue;
    /// <summary>
    /// Time of the last page flip during a drag. WireQuickPageFlip allows at most one flip per 700
    /// ms while a tile hovers over an arrow.
    /// </summary>
    private DateTime _quickPageFlipUtc = DateTime.MinValue;
    private bool _quickReorder;
    private readonly EldaRen.Core.User _user;
    /// <summary>
    /// Polls the scale every two seconds, but only while the live-weight toggle is checked.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _weightTimer;
    /// <summary>
    /// Re-entry guard. It keeps a slow serial read from overlapping with the next timer tick or a
    /// button press.
    /// </summary>
    private bool _readingWeight;
    private CustomerDisplayWindow? _display;
    /// <summary>
    /// Selected customer. ClearCustomer falls back to the customer with code "0001", so these
    /// fields usually describe that default customer rather than nobody.
    /// </summary>
    private int? _customerId;
    private string? _customerName;
    private bool _returnMode;
    private string? _customerCardNo;
    /// <summary>
    /// A credit limit above zero marks a limited customer. The balance is the unspent part, read
    /// when the customer is selected and not refreshed while the cart changes.
    /// </summary>
    private decimal _customerCreditLimit;
    private decimal _customerLimitBalance;
    /// <summary>
    /// Bill-level discount input: a percentage from 0 to 100 when _discountIsPercent is true,
    /// otherwise a currency amount capped at the gross total.
    /// </summary>
    private decimal _cartDiscount;
    private bool _discountIsPercent = true;
    /// <summary>
    /// Text typed on the on-screen keypad. While _qtyFresh is true, the next digit replaces the
    /// buffer instead of being appended.
    /// </summary>
    private string _qtyBuffer = "1";
    private bool _qtyFresh = true;
    /// <summary>
    /// Assumed lock state of the fiscal device keys. It starts as true, so the first toggle press
    /// requests unlocking, and it flips only when the device confirms.
    /// </summary>
    private bool _keysBlocked = true;

    public SaleView(EkoDbContext db, EldaRen.Core.User user)
    {
        _user = user;
        // Must run before anything touches named controls, because Grid, the toggles and
        // BarcodeBox are only assigned by it.
        InitializeComponent();
        _db = db;
        _username = user.Username;
        _products = new ProductService(db);
        _sales = new SaleService(db, new CustomerService(db));
        _quick = new QuickSaleService(db);
        Grid.ItemsSource = _cart;
        // Adding, removing or clearing rows re-totals automatically. Field edits on a row still
        // need an explicit RefreshTotals.
        _cart.CollectionChanged += (_, _) => RefreshTotals();
        // Focus and quick-group loading wait for Loaded so the visual tree exists. The async load
        // lets the view appear before the group query finishes.
        Loaded += async (_, _) =>
        {
            BarcodeBox.Focus();
            ApplyQuickVisibility();
            await LoadQuickGroupsAsync();
        };
        // Disables price and discount buttons up front. Their click handlers still check the
        // permission again through RequirePermission.
        ApplyActionPermissions();
        // A settings read failure only leaves the toggles as they were; it must not stop the sale
        // screen from opening.
        try
        {
            // A missing setting counts as "1", and any value other than "0" shows the quick panel.
            QuickToggle.IsChecked = (_db.Settings.Find("sale.show_quick")?.Value ?? "1") != "0";
            // Reordering is on only for an exact "1", and a missing setting counts as "1".
            _quickReorder = (_db.Settings.Find("sale.quick_reorder")?.Value ?? "1") == "1";
            QuickReorderToggle.IsChecked = _quickReorder;
            ApplyQuickReorderLook();
        }
        catch
        {
        }
        // Preselects the default retail customer if one exists, so a fresh sale starts with it.
        ApplyDefaultCustomer();
        _weightTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Each tick reads without popups (loud: false). Overlapping ticks are skipped by
        // _readingWeight inside ReadWeightDisplayAsync.
        _weightTimer.Tick += async (_, _) =>
        {
            if (WeightLive.IsChecked == true) await ReadWeightDisplayAsync(loud: false);
        };
        _weightTimer.Start();
        // Stops polling and drops the display reference, so later cart changes no longer push
        // updates to a closed display window.
        Unloaded += (_, _) =>
        {
            _weightTimer.Stop();
            _display = null;
        };
    }

    public void AttachDisplay(CustomerDisplayWindow win)
    {
        // Pushes the current cart at once, so a display attached mid-sale shows the existing lines
        // straight away.
        _display = win;
        UpdateCustomerDisplay();
    }

    /// <summary>
    /// Name shown on the customer display. It uses the receipt header setting first, then the shop
    /// name, then a fixed fallback string, and blank values count as absent.
    /// </summary>
    private string DisplayCompany()
    {
        var name = _db.Settings.Find("receipt.header")?.Value?.Trim();
        if (!string.IsNullOrEmpty(name)) return name;
        name = _db.Settings.Find("shop.name")?.Value?.Trim();
        return string.IsNullOrEmpty(name) ? "QuaveVel Eko" : name;
    }

    private void UpdateCustomerDisplay()
    {
        try
        {
            // Each line appears as name, quantity in N2 and line total with the currency sign.
            // Failures are logged rather than thrown, so a broken display never interrupts a cart
            // change.
            _display?.UpdateCart(
                DisplayCompany(),
                _cart.Select(r => new DisplayLine(r.Name, r.Quantity.ToString("N2"), r.Total.ToString("N2") + " ₺")),
                Grand().ToString("N2") + " ₺");
        }
        catch (Exception ex) { FileLogger.Write("Sale", "display-error", ex.Message); }
    }

    private async void WeightRead_Click(object sender, RoutedEventArgs e) => await ReadWeightDisplayAsync(loud: true);

    /// <summary>
    /// Reads a stable weight only to show it in the weight panel; nothing is added to the cart.
    /// loud true, used by the button, adds message boxes on failure, while timer calls fail
    /// silently.
    /// </summary>
    private async Task ReadWeightDisplayAsync(bool loud)
    {
        // Returns at once if a read is running, so two serial reads never hold the port together.
        if (_readingWeight) return;
        _readingWeight = true;
        try
        {
            var s = ScaleSettingsStore.Load();
            // With the scale disabled or no port set, the panel shows a disabled hint and no
            // connection is tried.
            if (!s.Enabled || string.IsNullOrWhiteSpace(s.PortName))
            {
                WeightText.Text = "—";
                WeightStatus.Text = "Terazi kapalı (Ayarlar → Terazi)";
                return;
            }
            using var driver = new SerialScaleService();
            // Limits the read to six seconds. The driver and token are disposed when the try block
            // ends.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var w = await driver.ReadStableWeightAsync(
                new ScaleConnectionSettings("SERIAL", s.PortName, s.BaudRate, s.Brand), cts.Token);
            // The pattern is false for null, zero and negative results, so all of those are
            // treated as an unreadable weight.
            if (w is > 0)
            {
                WeightText.Text = $"{w:0.###} kg";
                WeightStatus.Text = $"stabil • {DateTime.Now:HH:mm:ss}";
            }
            else
            {
                WeightText.Text = "—";
                WeightStatus.Text = "okunamadı";
                if (loud)
                    System.Windows.MessageBox.Show("Teraziden ağırlık okunamadı. Bağlantıyı ve kefeyi kontrol edin.", "QuaveVel Eko",
                        MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            WeightText.Text = "—";
            WeightStatus.Text = "hata";
            FileLogger.Write("Scale", "panel-read-error", ex.Message);
            if (loud)
                System.Windows.MessageBox.Show("Teraziden ağırlık okunamadı.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { _readingWeight = false; }
    }

    /// <summary>
    /// Reloads groups from the quick-sale service and re-renders both the group bar and the tiles.
    /// Any error is only logged, leaving the previous tiles on screen.
    /// </summary>
    private async Task LoadQuickGroupsAsync()
    {
        try
        {
            _quickGroups = await _quick.ListAsync();
            // Keeps the current group if it still exists after the reload. Otherwise it picks the
            // first group, or null when the list is empty.
            if (_selectedQuickGroupId is null || !_quickGroups.Any(g => g.Id == _selectedQuickGroupId))
                _selectedQuickGroupId = _quickGroups.Count > 0 ? _quickGroups[0].Id : null;
            // The page always returns to the first one, because item counts may have changed.
            _quickPage = 0;
            QuickEmpty.Visibility = _quickGroups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderQuickGroups();
            RenderQuickButtons();
        }
        catch (Exception ex) { FileLogger.Write("QuickSale", "load-error", ex.ToString()); }
    }

    private void RenderQuickGroups()
    {
        // The bar is rebuilt from scratch each time, so changing the highlighted group means
        // calling this again.
        QuickGroupButtons.Children.Clear();
        foreach (var g in _quickGroups)
        {
            var sel = _selectedQuickGroupId == g.Id;
            var b = new Button
            {
                Content = g.Name,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(6),
                Height = 44,
                Margin = new Thickness(3),
                Tag = g.Id,
                Background = new SolidColorBrush(sel ? Color.FromRgb(0x15, 0x65, 0xC0) : Color.FromRgb(0xE0, 0xE0, 0xE0)),
                Foreground = new SolidColorBrush(sel ? Colors.White : Colors.Black),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            b.Click += QuickGroupButton_Click;
            // The style comes from application resources. Properties set locally above take
            // precedence over its setters.
            b.Style = (Style)System.Windows.Application.Current.FindResource("QuickGroupButton");
            QuickGroupButtons.Children.Add(b);
        }
    }

    private void QuickGroupButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a button whose Tag is an int is accepted. Selecting a group restarts at its first
        // page and redraws the bar to move the highlight.
        if (sender is Button { Tag: int id })
        {
            _selectedQuickGroupId = id;
            _quickPage = 0;
            RenderQuickGroups();
            RenderQuickButtons();
        }
    }

    private void QuickPage_Prev(object sender, RoutedEventArgs e)
    {
        // Stops at page 0, so repeated presses never go negative.
        if (_quickPage > 0) { _quickPage--; RenderQuickButtons(); }
    }

    private void QuickPage_Next(object sender, RoutedEventArgs e)
    {
        var g = _quickGroups.FirstOrDefault(g => g.Id == _selectedQuickGroupId);
        var total = g?.Items.Count ?? 0;
        // Moves on only if another item exists after the current page. With 31 items, page 0
        // passes (30 < 31) but page 1 stops (60 < 31 is false).
        if ((_quickPage + 1) * QuickPerPage < total) { _quickPage++; RenderQuickButtons(); }
    }

    /// <summary>
    /// Draws the tiles for the current page of the selected group and wires each one for
    /// click-to-add and drag-to-reorder.
    /// </summary>
    private void RenderQuickButtons()
    {
        QuickButtons.Children.Clear();
        var g = _quickGroups.FirstOrDefault(g => g.Id == _selectedQuickGroupId);
        // Ceiling division with a minimum of one page. For example, 31 items give (31 + 29) / 30 =
        // 2 pages, and an empty group gives 1.
        var pages = g is null || g.Items.Count == 0 ? 1 : (g.Items.Count + QuickPerPage - 1) / QuickPerPage;
        // Pulls a stale page index back into range after items were removed. For example, page 3
        // of a group that now has 2 pages becomes page 1.
        _quickPage = Math.Clamp(_quickPage, 0, Math.Max(0, pages - 1));
        QuickPageInfo.Text = g is null ? string.Empty : $"Sayfa {_quickPage + 1}/{pages}";
        if (g is null) return;
        foreach (var item in g.Items.Skip(_quickPage * QuickPerPage).Take(QuickPerPage))
        {
            var label = new TextBlock
            {
                Text = $"{item.Name}\n{item.Price:N2} ₺",
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
            };
            object content = label;
            var height = 88;
            // A tile with an image is 128 tall with a 64-high picture above the label. Without
            // one, it keeps the 88-high text-only layout.
            var image = ProductImageStore.Load(item.ImagePath, 128);
            if (image is not null)
            {
                height = 128;
                var stack = new StackPanel();
                stack.Children.Add(new Image
                {
                    Source = image, Height = 64, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                stack.Children.Add(label);
                content = stack;
            }
            var b = new Button
            {
                Content = content,
                Height = height, Margin = new Thickness(3), Tag = item.ProductId,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.Color ?? ColorCodes.Default)),
                Foreground = ColorPalette.ForegroundFor(item.Color)
            };
            b.Click += QuickButton_Click;
            b.Style = (Style)System.Windows.Application.Current.FindResource("QuickButton");
            b.DataContext = item;
            // Each tile takes drops so a dragged tile can land on another tile's slot. The preview
            // mouse events arm and start the drag without swallowing the normal click.
            b.AllowDrop = true;
            b.PreviewMouseLeftButtonDown += QuickButton_DragStart;
            b.PreviewMouseMove += QuickButton_DragMove;
            b.DragEnter += QuickButton_DragEnter;
            b.DragOver += QuickButton_DragOver;
            b.DragLeave += QuickButton_DragLeave;
            b.Drop += QuickButton_Drop;
            QuickButtons.Children.Add(b);
        }
        // Wires the empty-area and arrow drop handlers once, then reapplies the reorder cursor to
        // the newly created tiles.
        WireQuickDropSurface();
        ApplyQuickReorderLook();
    }

    private void WireQuickDropSurface()
    {
        if (_quickDropWired) return;
        _quickDropWired = true;
        QuickButtons.AllowDrop = true;
        QuickButtons.DragOver += (_, e) =>
        {
            // Accepts only this view's drag format, and marks the event handled so the drop effect
            // shown is this one.
            e.Effects = e.Data.GetDataPresent(QuickDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        // A drop on empty space passes a null target, so ReorderQuickAsync moves the item to the
        // end of the group.
        QuickButtons.Drop += async (_, e) =>
        {
            ClearQuickDropHighlight();
            if (!e.Data.GetDataPresent(QuickDragFormat)) return;
            _quickDragEndedUtc = DateTime.UtcNow;
            await ReorderQuickAsync((int)e.Data.GetData(QuickDragFormat)!, null);
        };
        WireQuickPageFlip(QuickPrevButton, next: false);
        WireQuickPageFlip(QuickNextButton, next: true);
    }

    // Sürüklenen kart sayfa oku üzerine getirilince sayfa döner — bir sonraki sayfa da düzenlenebilsin diye.
    // Okun üzerine bırakılan kartın Drop'u bu uçta yakalanır.
    private void WireQuickPageFlip(Button arrow, bool next)
    {
        arrow.AllowDrop = true;
        arrow.DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(QuickDragFormat))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            // tizliği kes: 700 ms boyunca bir daha dönme
            if ((DateTime.UtcNow - _quickPageFlipUtc).TotalMilliseconds < 700) return;
            // The flip time is updated only when the page actually changed. Hovering on an arrow
            // at the first or last page therefore does not keep resetting the throttle.
            var before = _quickPage;
            if (next) QuickPage_Next(arrow, new RoutedEventArgs());
            else QuickPage_Prev(arrow, new RoutedEventArgs());
            if (_quickPage != before) _quickPageFlipUtc = DateTime.UtcNow;
        };
        // Ends the drag without reordering, but records the end time so the click that may follow
        // the release is ignored.
        arrow.Drop += (_, e) =>
        {
            ClearQuickDropHighlight();
            _quickDragEndedUtc = DateTime.UtcNow;
            e.Handled = true;
        };
    }

    private void QuickReorder_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early if the toggle field is not assigned yet, which happens when the event
        // fires before InitializeComponent finishes.
        if (QuickReorderToggle is null) return;
        _quickReorder = QuickReorderToggle.IsChecked == true;
        ApplyQuickReorderLook();
        try
        {
            var s = _db.Settings.Find("sale.quick_reorder");
            var v = _quickReorder ? "1" : "0";
            // Upsert: creates the setting row on first use, otherwise updates it. A save failure
            // is logged, and the toggle stays changed for this session.
            if (s is null) _db.Settings.Add(new AppSetting { Key = "sale.quick_reorder", Value = v });
            else s.Value = v;
            _db.SaveChanges();
        }
        catch (Exception ex) { FileLogger.Write("QuickSale", "reorder-toggle-error", ex.Message); }
    }

    /// <summary>
    /// Updates the toggle caption and gives every tile a move cursor while reordering is on, or a
    /// hand cursor while it is off.
    /// </summary>
    private void ApplyQuickReorderLook()
    {
        if (QuickReorderToggle is null) return;
        QuickReorderToggle.Content = _quickReorder ? "🔓 Sıralama açık" : "🔒 Sırala";
        // The tile panel can still be null when this runs from an early toggle event.
        if (QuickButtons is null) return;
        foreach (var child in QuickButtons.Children)
            if (child is Button b) b.Cursor = _quickReorder ? Cursors.SizeAll : Cursors.Hand;
    }

    private void QuickButton_DragStart(object sender, MouseButtonEventArgs e)
    {
        // Only records the press; the event is not handled, so an ordinary click still reaches
        // QuickButton_Click.
        if (!_quickReorder) return;
        _quickDragStart = e.GetPosition(null);
        _quickDragItem = (sender as Button)?.DataContext as QuickItemDto;
    }

    private void QuickButton_DragMove(object sender, MouseEventArgs e)
    {
        if (!_quickReorder) return;
        if (e.LeftButton != MouseButtonState.Pressed || _quickDragItem is null) return;
        if (sender is not Button btn) return;
        var pos = e.GetPosition(null);
        // A drag starts only after the mouse moves past the system drag distance on either axis.
        // Smaller jitter during a click is ignored.
        if (Math.Abs(pos.X - _quickDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _quickDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var item = _quickDragItem;
        // Clearing the armed item means one press starts at most one drag, even though mouse-move
        // events keep arriving.
        _quickDragItem = null;
        btn.Opacity = 0.45;
        try
        {
            // DoDragDrop blocks until the drop completes or is cancelled. The finally then
            // restores full opacity on the dragged tile.
            DragDrop.DoDragDrop(btn, new DataObject(QuickDragFormat, item.ItemId), DragDropEffects.Move);
        }
        catch (Exception ex) { FileLogger.Write("QuickSale", "drag-error", ex.ToString()); }
        finally { btn.Opacity = 1; }
    }

    private void QuickButton_DragEnter(object sender, DragEventArgs e)
    {
        // Only drags in this view's format highlight a tile. Any earlier highlight is restored
        // first, so at most one tile is blue.
        if (sender is not Button b || !e.Data.GetDataPresent(QuickDragFormat)) return;
        ClearQuickDropHighlight();
        _quickDropTarget = b;
        _quickDropTargetBrush = b.Background;
        b.Background = Brushes.DodgerBlue;
    }

    private void ClearQuickDropHighlight()
    {
        if (_quickDropTarget is null) return;
        _quickDropTarget.Background = _quickDropTargetBrush;
        _quickDropTarget = null;
        _quickDropTargetBrush = null;
    }

    private void QuickButton_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(QuickDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void QuickButton_DragLeave(object sender, DragEventArgs e) => ClearQuickDropHighlight();

    private async void QuickButton_Drop(object sender, DragEventArgs e)
    {
        ClearQuickDropHighlight();
        if (!e.Data.GetDataPresent(QuickDragFormat)) return;
        e.Handled = true;
        _quickDragEndedUtc = DateTime.UtcNow;
        var sourceItemId = (int)e.Data.GetData(QuickDragFormat)!;
        // The target id comes from the tile's DataContext. If the sender is not a tile, it is null
        // and the item goes to the end.
        var targetItemId = ((sender as Button)?.DataContext as QuickItemDto)?.ItemId;
        await ReorderQuickAsync(sourceItemId, targetItemId);
    }

    /// <summary>
    /// Moves one item inside the selected group's list, saves the full new order through the
    /// quick-sale service, then reloads so the tiles follow the saved order.
    /// </summary>
    private async Task ReorderQuickAsync(int sourceItemId, int? targetItemId)
    {
        // Dropping a tile on itself changes nothing.
        if (sourceItemId == targetItemId) return;
        var g = _quickGroups.FirstOrDefault(g => g.Id == _selectedQuickGroupId);
        if (g is null) return;
        try
        {
            // Grid listesi yenilenmeden önce mantıksal yeni sırayı hesapla.
            var items = g.Items.ToList();
            var from = items.FindIndex(x => x.ItemId == sourceItemId);
            // The source may no longer be in the group after a reload; then nothing is saved.
            if (from < 0) return;
            var moved = items[from];
            items.RemoveAt(from);
            var to = items.Count;   // boş alana bırakılınca sona eklenir
            if (targetItemId is { } wanted)
            {
                var idx = items.FindIndex(x => x.ItemId == wanted);
                // Trace for [A,B,C,D]: dragging A onto C removes A to give [B,C,D]; C is at index
                // 1, which is at least from = 0, so to = 2 and the result is [B,C,A,D]. Dragging D
                // onto B gives idx 1, which is below from = 3, so to = 1 and the result is
                // [A,D,B,C].
                if (idx >= 0) to = idx >= from ? idx + 1 : idx;   // either direction: drop lands on the target tile's slot
            }
            items.Insert(to, moved);
            // The whole ordered list of item ids is sent, not just the moved item.
            await _quick.ReorderAsync(g.Id, items.Select(x => x.ItemId).ToList());
            await LoadQuickGroupsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Write("QuickSale", "reorder-error", ex.ToString());
            System.Windows.MessageBox.Show("Kısayol sırası kaydedilemedi. Ayrıntı günlük dosyasında.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Returns focus to the barcode box whether the reorder succeeded or failed, so scanning
        // can go on.
        BarcodeBox.Focus();
    }

    private async void QuickButton_Click(object sender, RoutedEventArgs e)
    {
        // A released drag may also bubble a Click to the pad under the cursor — ignore clicks right after a drag.
        if ((DateTime.UtcNow - _quickDragEndedUtc).TotalMilliseconds < 400) return;
        // Tag carries the product id, and a tile without an int Tag is ignored.
        if (sender is not Button { Tag: int productId }) return;
        try
        {
            var product = await _products.GetAsync(productId);
            // A tile whose product has gone is not added. The groups are reloaded so stale tiles
            // disappear.
            if (product is null)
            {
                System.Windows.MessageBox.Show("Ürün bulunamadı. Kısayollar güncelleniyor.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadQuickGroupsAsync();
                return;
            }
            // Adds one unit. For weighed products AddToCartAsync replaces this with a scale
            // reading if one succeeds.
            await AddToCartAsync(product, 1m, skipScaleRead: false);
        }
        catch (Exception ex) { FileLogger.Write("QuickSale", "add-error", ex.ToString()); }
        BarcodeBox.Focus();
    }

    private async void QuickEdit_Click(object sender, RoutedEventArgs e)
    {
        // Modal editor. Groups are reloaded after it closes whether or not anything changed.
        new QuickGroupsWindow(_db, _username) { Owner = Window.GetWindow(this) }.ShowDialog();
        await LoadQuickGroupsAsync();
    }

    private void QuickToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (QuickSection == null || QuickToggle == null) return;
        // Unlike the Loaded call, a user toggle also saves the choice.
        ApplyQuickVisibility(save: true);
    }

    /// <summary>
    /// Lets the host check whether the cart still has lines.
    /// </summary>
    public bool HasItems => _cart.Count > 0;

    /// <summary>
    /// A limit of zero means the customer has no limit. That hides the limit banner and the limit
    /// part of the customer button.
    /// </summary>
    private bool HasCustomerLimit => _customerCreditLimit > 0;

    private void ApplyActionPermissions()
    {
        if (!EldaRen.Application.UserService.HasPermission(_user, "fiyat"))
        { PriceButton.IsEnabled = false; PriceButton.ToolTip = "Yetkiniz yok."; }
        if (!EldaRen.Application.UserService.HasPermission(_user, "satiriskonto"))
        { DiscountButton.IsEnabled = false; DiscountButton.ToolTip = "Yetkiniz yok."; }
    }

    /// <summary>
    /// Shows a no-permission message and returns false when the user lacks the key. Callers stop on
    /// false.
    /// </summary>
    private bool RequirePermission(string key)
    {
        if (EldaRen.Application.UserService.HasPermission(_user, key)) return true;
        System.Windows.MessageBox.Show("Bu işlem için yetkiniz yok.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void ApplyQuickVisibility(bool save = false)
    {
        if (QuickSection == null || QuickToggle == null) return;
        // An indeterminate (null) IsChecked counts as shown; only an explicit false hides the
        // panel.
        var show = QuickToggle.IsChecked != false;
        QuickSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!save) return;
        try
        {
            var s = _db.Settings.Find("sale.show_quick");
            var v = show ? "1" : "0";
            if (s is null) _db.Settings.Add(new AppSetting { Key = "sale.show_quick", Value = v });
            else s.Value = v;
            _db.SaveChanges();
        }
        catch (Exception ex) { FileLogger.Write("Sale", "quick-toggle-error", ex.Message); }
    }

    private void QuickNewGroup_Click(object sender, RoutedEventArgs e) => QuickEdit_Click(sender, e);

    private async void Barcode_KeyDown(object sender, KeyEventArgs e)
    {
        // Scanners end a code with Enter, so only that key starts a lookup.
        if (e.Key != Key.Enter) return;
        var code = BarcodeBox.Text.Trim();
        // The box is cleared before the lookup so the next scan starts empty, even if this one
        // fails.
        BarcodeBox.Clear();
        if (code.Length == 0) return;

        try
        {
            ScaleBarcode.Parsed? scaleCode = null;
            var product = await _products.FindByBarcodeAsync(code);
            // Scale-label parsing is tried only when the full code is not a product barcode, so a
            // barcode stored verbatim wins. The embedded product code is then looked up.
            if (product is null && ScaleBarcode.TryParse(code, out scaleCode))
                product = await _products.FindByBarcodeAsync(scaleCode!.ProductCode);
            if (product is not null)
            {
                // Terazi barkodu gramaj taşır → stabil ikinci okuma denenmez, okutulan değer kullanılır
                if (scaleCode is not null) await AddToCartAsync(product, scaleCode.Kilograms, skipScaleRead: true);
                else await AddToCartAsync(product, 1m);
                return;
            }

            // A code that is neither a product nor a scale label is tried as a customer card
            // number.
            var customer = await new CustomerService(_db).GetByCardNoAsync(code);
            if (customer is not null)
            {
                await SelectCustomerAsync(customer.Id, customer.Name);
                // Only limited customers trigger the popup showing defined and remaining limit;
                // others are selected silently.
                if (_customerCreditLimit > 0)
                    System.Windows.MessageBox.Show(
                        $"Müşteri: {customer.Name}\n" +
                        $"Tanımlı limit: {_customerCreditLimit:N2} TL\n" +
                        $"Kalan limit: {_customerLimitBalance:N2} TL",
                        "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            System.Windows.MessageBox.Show($"Ürün bulunamadı: {code}", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { FileLogger.Write("Sale", "barcode-error", ex.ToString()); }
    }

    /// <summary>
    /// Adds a product or merges it into a matching line. Weighed products use a scale reading, an
    /// optional zero-stock check can cancel the add, and in return mode quantities are negated.
    /// </summary>
    private async Task AddToCartAsync(Product product, decimal qty, bool skipScaleRead = false)
    {
        // The scale is read for weighed products unless the quantity already came from a scale
        // barcode. The reading is rounded to three decimals, so 1.23456 kg becomes 1.235. A failed
        // read keeps the passed quantity.
        if ((product.IsWeighted || product.IsScaleProduct) && !skipScaleRead)
        {
            var weighed = await TryReadWeightAsync();
            if (weighed is > 0)
                qty = Math.Round(weighed.Value, 3);
            else
                System.Windows.MessageBox.Show(
                    "Teraziden ağırlık okunamadı; miktar 1 alındı. Miktar Yaz ile düzeltebilirsiniz.",
                    "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Zero-protect: warn once if the line would reach or cross zero stock
        if (WarnOnZeroEnabled() && !_returnMode)
        {
            // Counts what the cart already holds for this product. For example, stock 5 with 4 in
            // the cart and 1 more gives after = 0, which triggers the prompt.
            var inCart = _cart.Where(r => r.ProductId == product.Id).Sum(r => r.Quantity);
            var after = product.StockQuantity - (inCart + qty);
            if (after <= 0)
            {
                var answer = System.Windows.MessageBox.Show(
                    $"{product.Name}\nStok: {product.StockQuantity:N2}\nSatıştan sonra: {after:N2}\n\n" +
                    "Devam edilsin mi?\n(Evet = Devam Et, Hayır = Dur)",
                    "Stok uyarısı", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes) return;
            }
        }

        // Only lines that already hold the product at the base price merge with a scanned piece;
        // priced or discounted lines stay untouched so their money is never overwritten.
        var existing = _cart.FirstOrDefault(r => r.ProductId == product.Id &&
            r.UnitPrice == product.SalePrice && r.Discount == 0 &&
            (_returnMode ? r.Quantity < 0 : r.Quantity > 0));
        // In return mode the quantity is negated. Scanning two pieces adds -2 and merges only into
        // a line that is already negative.
        var delta = _returnMode ? -qty : qty;
        // The merged quantity is rounded with the money rounding helper.
        if (existing is not null) existing.Quantity = MoneyCalculationService.Round(existing.Quantity + delta);
        else _cart.Add(new CartRow
        {
            ProductId = product.Id,
            Name = product.Name,
            UnitCode = product.UnitCode,
            TaxRate = product.TaxRate,
            Quantity = delta,
            UnitPrice = product.SalePrice
        });
        // Needed because merging edits a row field, which does not raise CollectionChanged.
        RefreshTotals();
        // Selecting the row also runs Grid_Selected, which loads that line's quantity into the
        // keypad buffer.
        Grid.SelectedItem = existing ?? _cart[^1];
    }

    /// <summary>
    /// Tries one stable read with an eight-second limit and returns null when the scale is
    /// disabled, misconfigured or throws. The weight panel is updated only for a positive result.
    /// </summary>
    private async Task<decimal?> TryReadWeightAsync()
    {
        var s = ScaleSettingsStore.Load();
        if (!s.Enabled || string.IsNullOrWhiteSpace(s.PortName)) return null;
        try
        {
            using var driver = new SerialScaleService();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var w = await driver.ReadStableWeightAsync(
                new ScaleConnectionSettings("SERIAL", s.PortName, s.BaudRate, s.Brand), cts.Token);
            if (w is > 0)
            {
                WeightText.Text = $"{w:0.###} kg";
                WeightStatus.Text = $"stabil • {DateTime.Now:HH:mm:ss}";
            }
            return w;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Scale", "sale-read-error", ex.Message);
            return null;
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProductSearchWindow(_db, _username) { Owner = Window.GetWindow(this) };
        // Nothing is added unless the search dialog returns true. The product is then loaded fresh
        // by id.
        if (win.ShowDialog() != true) return;
        var product = await _products.GetAsync(win.SelectedProductId);
        if (product is not null) await AddToCartAsync(product, 1m, skipScaleRead: false);
        BarcodeBox.Focus();
    }

    private CartRow? Selected() => Grid.SelectedItem as CartRow;

    /// <summary>
    /// Moves the selected line one unit away from zero: +1 in normal mode, -1 in return mode.
    /// </summary>
    private void QtyPlus_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } row) { row.Quantity = MoneyCalculationService.Round(row.Quantity + (_returnMode ? -1 : 1)); RefreshTotals(); }
    }

    private void QtyMinus_Click(object sender, RoutedEventArgs e)
    {
        // Only allowed while the magnitude is above 1, so the line never reaches zero or changes
        // sign. For example, 2 becomes 1 and then stops, and 1.5 becomes 0.5 and then stops.
        if (Selected() is { } row && Math.Abs(row.Quantity) > 1)
        { row.Quantity = MoneyCalculationService.Round(row.Quantity - (_returnMode ? -1 : 1)); RefreshTotals(); }
    }

    private void QtySet_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        // The dialog shows the magnitude. The sign for the current mode is put back when storing,
        // and zero or negative input is ignored.
        if (PromptNumber("Miktar", Math.Abs(row.Quantity)) is { } value && value > 0)
        {
            row.Quantity = _returnMode ? -value : value;
            RefreshTotals();
        }
    }

    private void Price_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission("fiyat")) return;
        if (Selected() is not { } row) return;
        // Zero is accepted as a price, negatives are not, and the value is rounded with the money
        // helper.
        if (PromptNumber("Birim fiyat", row.UnitPrice) is { } value && value >= 0)
        {
            row.UnitPrice = MoneyCalculationService.Round(value);
            RefreshTotals();
        }
    }

    private void Discount_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission("satiriskonto")) return;
        if (Selected() is not { } row) return;
        // Sets a line discount amount. It must be zero or more and is rounded like money.
        if (PromptNumber("Satır iskontosu", row.Discount) is { } value && value >= 0)
        {
            row.Discount = MoneyCalculationService.Round(value);
            RefreshTotals();
        }
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } row) { _cart.Remove(row); RefreshTotals(); }
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        // Delete removes the selected line through the same path as the remove button.
        if (e.Key == Key.Delete) { RemoveLine_Click(sender, e); e.Handled = true; }
    }

    private void Grid_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Loads the selected line's quantity into the keypad buffer using invariant culture, so
        // 2.5 shows as "2.5". The buffer is marked fresh so the next digit replaces it.
        if (Grid.SelectedItem is not CartRow row) return;
        // Satır seçildiğinde miktar kutusuna o satırın miktarı gelir; "Uygula" ile değiştirilebilir
        _qtyBuffer = Math.Abs(row.Quantity).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        _qtyFresh = true;
        QtyBox.Text = _qtyBuffer;
    }

    /// <summary>
    /// Builds the keypad buffer and applies it to the selected line at once. For example, from a
    /// fresh "1", pressing 5, 2, comma, 5 gives "5", "52", "52," and "52,5", which becomes 52.5.
    /// </summary>
    private void Num_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Content: string text }) return;
        if (text is "," or ".")
        {
            // At most one decimal separator is kept, always stored as a comma. Pressing it again
            // does nothing.
            if (!_qtyBuffer.Contains(',') && !_qtyBuffer.Contains('.')) _qtyBuffer += ",";
            _qtyFresh = false;
        }
        else if (text == "00")
        {
            if (_qtyFresh) _qtyBuffer = "1";
            else if (_qtyBuffer != "0") _qtyBuffer += "00";
            _qtyFresh = false;
        }
        else
        {
            // A fresh buffer or a lone "0" is replaced by the digit instead of appended to, so
            // there is no leading zero.
            _qtyBuffer = _qtyFresh || _qtyBuffer == "0" ? text : _qtyBuffer + text;
            // Input is capped at 12 characters.
            if (_qtyBuffer.Length > 12) _qtyBuffer = _qtyBuffer[..12];
            _qtyFresh = false;
        }
        QtyBox.Text = _qtyBuffer;
        // Applied silently: while the buffer is not a valid positive number, such as "52,"
        // mid-typing or "0", the selected row stays as it was.
        ApplyQtyBuffer(loud: false);
    }

    private void NumBack_Click(object sender, RoutedEventArgs e)
    {
        // Deleting the last character leaves "0" rather than an empty buffer. "0" is not applied
        // because it is not positive.
        _qtyBuffer = _qtyBuffer.Length > 1 ? _qtyBuffer[..^1] : "0";
        _qtyFresh = false;
        QtyBox.Text = _qtyBuffer;
        ApplyQtyBuffer(loud: false);
    }

    private void NumClear_Click(object sender, RoutedEventArgs e)
    {
        _qtyBuffer = "1";
        _qtyFresh = true;
        QtyBox.Text = _qtyBuffer;
        ApplyQtyBuffer(loud: false);
    }

    private void NumApply_Click(object sender, RoutedEventArgs e) => ApplyQtyBuffer(loud: true);

    /// <summary>
    /// Writes the buffer to the selected line with the mode's sign. loud true, used only by the
    /// apply button, explains why nothing happened.
    /// </summary>
    private void ApplyQtyBuffer(bool loud)
    {
        var row = Grid.SelectedItem as CartRow;
        if (row is null)
        {
            if (loud) System.Windows.MessageBox.Show("Önce sepetten bir satır seçin.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The comma is turned into a point and parsed with invariant culture, so "2,5" becomes 2.5
        // whatever the system culture is.
        if (!decimal.TryParse(_qtyBuffer.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            if (loud) System.Windows.MessageBox.Show("Geçerli bir miktar girin.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        row.Quantity = MoneyCalculationService.Round(_returnMode ? -value : value);
        RefreshTotals();
    }

    private void VoidCart_Click(object sender, RoutedEventArgs e)
    {
        // An empty cart may still be voided in return mode; that is how the view leaves return
        // mode without refunding.
        if (_cart.Count == 0 && !_returnMode) return;
        if (System.Windows.MessageBox.Show("Sepet temizlensin mi?", "QuaveVel Eko",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Clears lines, bill discount, return mode and customer together, then shows the idle
        // screen on the display. Display errors there are ignored.
        _cart.Clear();
        _cartDiscount = 0;
        if (_returnMode) SetReturnMode(false);
        ClearCustomer();
        RefreshTotals();
        try { _display?.ShowIdle(DisplayCompany()); } catch { }
        BarcodeBox.Focus();
    }

    /// <summary>
    /// The single refresh point for totals. It updates the total text, the discount buttons, the
    /// limit banner and the customer display from the current cart.
    /// </summary>
    private void RefreshTotals()
    {
        GrandText.Text = $"{Grand():N2} ₺";
        RefreshDiscountUi();
        RefreshLimitWarning();
        UpdateCustomerDisplay();
    }

    /// <summary>Fiş limiti aşılırsa ya da müşteri limiti aşılırsa satış ekranının üstünde canlı uyarı
    /// şeridi gösterir; limitli müşteride sepet sonrası kalan limiti de gösterir.</summary>
    private void RefreshLimitWarning()
    {
        // Returns carry no limits, so the banner is hidden in return mode.
        if (_returnMode)
        {
            LimitWarnText.Visibility = Visibility.Collapsed;
            return;
        }
        var okc = OkcSettingsStore.Load();
        // The fiscal receipt limit is checked first and wins over the customer limit. It applies
        // only when the device is in use for one of the two accepted brands and not in info-slip
        // mode.
        if (!ReceiptInfoMode() && okc.Enabled && (okc.Brand == "HUGIN" || okc.Brand == "INPOS") && okc.ExceedsReceiptLimit(Grand()))
        {
            LimitWarnText.Text = $"Fiş limiti aşıldı (limit {okc.ReceiptLimit:N2} ₺) — " +
                                 "ürün çıkarıp limitin altına inmeden yazarkasaya gönderilmez.";
            LimitWarnText.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
            LimitWarnText.Visibility = Visibility.Visible;
            return;
        }
        if (HasCustomerLimit && _cart.Count > 0)
        {
            var balanceBefore = _customerLimitBalance;
            var cartGross = Grand();   // "limiti AŞAN fark" tanımı: limit eksiksiz kullanılabilir, yalnız üstü ödenir
            // Example: with 100.00 left and a cart of 130.50, the overflow is 30.50 and a red
            // warning appears. With a cart of 80.00, the green line shows 20.00 remaining.
            var overflow = EldaRen.Core.MoneyCalculationService.Round(cartGross - balanceBefore);
            // The 0.005 threshold treats half a cent or less as no overflow, so a cart equal to
            // the balance stays green.
            if (overflow > 0.005m)
            {
                LimitWarnText.Text = $"Müşteri limiti aşıldı: {overflow:N2} ₺ fazla (kalan: {balanceBefore:N2} ₺) — " +
                                     "ürün çıkarın ya da farkı nakit/kart alın.";
                LimitWarnText.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
                LimitWarnText.Visibility = Visibility.Visible;
                return;
            }
            var remainAfter = EldaRen.Core.MoneyCalculationService.Round(balanceBefore - cartGross);
            LimitWarnText.Text = $"Limit: {balanceBefore:N2} ₺ • Sepet: {cartGross:N2} ₺ • " +
                                 $"Sepet sonrası kalan: {remainAfter:N2} ₺";
            LimitWarnText.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
            LimitWarnText.Visibility = Visibility.Visible;
            return;
        }
        LimitWarnText.Visibility = Visibility.Collapsed;
    }

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        BarcodeBox.Focus();
        // Focus moves to the barcode box first, so the touch keyboard types into it.
        TouchKeyboard.Open(Window.GetWindow(this));
    }

    private void SaleList_Click(object sender, RoutedEventArgs e)
    {
        new SaleListWindow(_db, _username) { Owner = Window.GetWindow(this) }.ShowDialog();
        BarcodeBox.Focus();
    }

    private void DayEnd_Click(object sender, RoutedEventArgs e)
    {
        new DayEndWindow(_db, _username) { Owner = Window.GetWindow(this) }.ShowDialog();
        BarcodeBox.Focus();
    }

    private async void KeysToggle_Click(object sender, RoutedEventArgs e)
    {
        var okc = OkcSettingsStore.Load();
        // Commands go to the device only when it is enabled and its brand is one of the two
        // accepted values.
        if (!okc.Enabled || (okc.Brand != "HUGIN" && okc.Brand != "INPOS"))
        { System.Windows.MessageBox.Show("Yazarkasa kullanılmıyor. Tuş komutu gönderilmedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            OkcResult result;
            IOkcService svc = okc.Brand == "HUGIN" ? new HuginOkcService() : new InposOkcService();
            // Sends the opposite of the current state. While keys are marked blocked it asks for
            // unlocking, and the reverse.
            result = await svc.SetKeysAsync(okc, !_keysBlocked);
            FileLogger.Write("Okc", "keys-toggle", result.Message);
            System.Windows.MessageBox.Show(result.Message, "QuaveVel Eko", MessageBoxButton.OK, result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // Local state and the caption change only after the device confirms, so a failed
            // command leaves both as they were.
            if (result.Ok) { _keysBlocked = !_keysBlocked; KeysButton.Content = _keysBlocked ? "Tuş Aç" : "Tuşları Kilitle"; }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Okc", "keys-toggle-error", ex.ToString());
            System.Windows.MessageBox.Show("Tuş komutu gönderilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        BarcodeBox.Focus();
    }

    /// <summary>
    /// Cancels whatever receipt is open on the device after a confirmation. The cart and database
    /// are not touched.
    /// </summary>
    private async void DeviceVoid_Click(object sender, RoutedEventArgs e)
    {
        var okc = OkcSettingsStore.Load();
        if (!okc.Enabled || (okc.Brand != "HUGIN" && okc.Brand != "INPOS"))
        { System.Windows.MessageBox.Show("Yazarkasa kullanılmıyor. İptal komutu gönderilmedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (System.Windows.MessageBox.Show("Yazarkasa POS'taki AÇIK fiş iptal edilsin mi?", "QuaveVel Eko",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            OkcResult result = okc.Brand == "HUGIN"
                ? await new HuginOkcService().HuginCancelAsync(okc)
                : await new InposOkcService().InposCancelAsync(okc);
            FileLogger.Write("Okc", "device-void-button", result.Message);
            System.Windows.MessageBox.Show(result.Message, "QuaveVel Eko", MessageBoxButton.OK,
                result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Okc", "device-void-error", ex.ToString());
            System.Windows.MessageBox.Show("İptal komutu gönderilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        BarcodeBox.Focus();
    }

    private async void Customer_Click(object sender, RoutedEventArgs e)
    {
        // With a real customer selected, the button removes them, which falls back to the default.
        // With the default or no customer, it opens the picker.
        if (!IsDefaultRetail() && _customerId is not null)
        {
            ClearCustomer();
            return;
        }
        var win = new CustomerPickWindow(_db) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
            await SelectCustomerAsync(win.SelectedCustomerId, win.SelectedCustomerName);
        BarcodeBox.Focus();
    }

    private void ReturnToggle_Click(object sender, RoutedEventArgs e)
    {
        // Entering return mode needs an empty cart, so sale lines are never mixed with refund
        // lines.
        if (!_returnMode && _cart.Count > 0)
        {
            System.Windows.MessageBox.Show("İade moduna geçmek için önce sepeti temizleyin.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_returnMode) _cart.Clear();   // iadeden çıkarken eksi satırlar kalmaz
        SetReturnMode(!_returnMode);
        // Every switch also resets the customer to the default and re-totals, which hides the
        // limit banner in return mode.
        ClearCustomer();
        RefreshTotals();
        BarcodeBox.Focus();
    }

    /// <summary>
    /// Only sets the flag and the visual cues. Clearing the cart on the way out is left to the
    /// callers.
    /// </summary>
    private void SetReturnMode(bool on)
    {
        _returnMode = on;
        ReturnBanner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        BarcodeBox.Background = new SolidColorBrush(on ? Color.FromRgb(0xFF, 0xEB, 0xEE) : Colors.White);
        BarcodeBox.BorderBrush = new SolidColorBrush(on ? Color.FromRgb(0xC6, 0x28, 0x28) : Color.FromRgb(0xAB, 0xAD, 0xB3));
        ReturnButton.Content = on ? "İADEDE (kapat)" : "İADE";
        CashButton.Content = on ? "NAKİT İADE" : "NAKİT (F5)";
        CardButton.Content = on ? "KART İADE" : "KART (F6)";
    }

    /// <summary>
    /// Returns true, after telling the user, when limit, split or credit payment is attempted in
    /// return mode, where only cash or card refunds exist.
    /// </summary>
    private bool BlockReturnSplit(string what)
    {
        if (!_returnMode) return false;
        System.Windows.MessageBox.Show($"İadede {what} kullanılmaz. Nakit İade veya Kart İade'ye basın.",
            "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Treats the customer with code "0001" as the default retail customer. A lookup failure counts
    /// as not default.
    /// </summary>
    private bool IsDefaultRetail()
    {
        if (_customerId is null) return false;
        try
        {
            var c = _db.Customers.Find(_customerId.Value);
            return c?.Code == "0001";
        }
        catch { return false; }
    }

    private void ClearCustomer()
    {
        // Falls back to the default customer. Only when that fails are all customer fields
        // emptied.
        if (!ApplyDefaultCustomer())
        {
            _customerId = null;
            _customerName = null;
            _customerCardNo = null;
            _customerCreditLimit = 0;
            _customerLimitBalance = 0;
            CustomerButton.Content = "Müşteri: Seçilmedi";
        }
    }

    private async Task SelectCustomerAsync(int id, string name)
    {
        // Limit fields are reset before the lookup, so a failed lookup never leaves the previous
        // customer's limit in place.
        _customerId = id;
        _customerName = name;
        _customerCardNo = null;
        _customerCreditLimit = 0;
        _customerLimitBalance = 0;
        try
        {
            var c = await new CustomerService(_db).GetAsync(id);
            if (c is not null)
            {
                _customerCardNo = c.CardNo;
                _customerCreditLimit = c.CreditLimit;
                _customerLimitBalance = c.LimitBalance;
            }
        }
        catch (Exception ex) { FileLogger.Write("Sale", "customer-limit-error", ex.Message); }
        RefreshCustomerButton();
        // Re-totals so the limit banner reflects the new customer's balance at once.
        RefreshTotals();
    }

    private void RefreshCustomerButton()
    {
        var act = IsDefaultRetail() ? "(değiştir)" : "(çıkar)";
        CustomerButton.Content = HasCustomerLimit
            ? $"Müşteri: {_customerName} | Limit kalan: {_customerLimitBalance:N2} ₺ {act}"
            : $"Müşteri: {_customerName} {act}";
    }

    /// <summary>Seçili müşterinin harcanmamış limitini söyle.</summary>
    private decimal PayLimitBalance() => _customerId is null ? 0m : _customerLimitBalance;

    /// <summary>
    /// Loads the active customer with code "0001" into the customer fields. It returns false when
    /// none exists or the query throws, so callers can fall back. Totals are not refreshed here.
    /// </summary>
    private bool ApplyDefaultCustomer()
    {
        try
        {
            var def = _db.Customers.FirstOrDefault(c => c.Code == "0001" && c.IsActive);
            if (def is null) return false;
            _customerId = def.Id;
            _customerName = def.Name;
            _customerCardNo = def.CardNo;
            _customerCreditLimit = def.CreditLimit;
            _customerLimitBalance = def.LimitBalance;
            RefreshCustomerButton();
            return true;
        }
        catch { return false; }
    }

    private async void Cash_Click(object sender, RoutedEventArgs e)
    {
        // In return mode the cash and card buttons become refund buttons.
        if (_returnMode) { await CompleteReturnAsync("CASH"); return; }
        await PayAsync("CASH");
    }

    private async void Card_Click(object sender, RoutedEventArgs e)
    {
        if (_returnMode) { await CompleteReturnAsync("CARD"); return; }
        await PayAsync("CARD");
    }

    private async void LimitPay_Click(object sender, RoutedEventArgs e)
    {
        if (BlockReturnSplit("limit")) return;
        if (!EnsureCart()) return;
        if (_customerId is null)
        {
            System.Windows.MessageBox.Show("Limit ile satış için önce müşteri seçin (kart no okutun veya Müşteri düğmesi).",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A balance of zero or below blocks limit payment before the dialog opens.
        if (_customerLimitBalance <= 0)
        {
            System.Windows.MessageBox.Show(
                $"Müşterinin kullanılabilir limiti yok (kalan: {_customerLimitBalance:N2} TL).\n" +
                "Önce Cari → Limit Belirle ile limit yükleyin.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await PayAsync("LIMIT");
    }

    private async void Split_Click(object sender, RoutedEventArgs e)
    {
        if (BlockReturnSplit("parçalı ödeme")) return;
        if (!EnsureCart()) return;
        // The dialog gets the gross before the bill discount, whether a customer is set, no preset
        // method, the current discount input and mode, and the unspent limit.
        var win = new PaymentWindow(GrossGrand(), _customerId != null, null, _cartDiscount, _discountIsPercent, PayLimitBalance())
        { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true || win.Payments.Count == 0) return;
        // The dialog's discount values replace the screen's before the sale is completed with its
        // payment list.
        SyncDiscount(win);
        await CompleteAsync(win.Payments, win.CartDiscount);
    }

    private async void Credit_Click(object sender, RoutedEventArgs e)
    {
        if (BlockReturnSplit("veresiye")) return;
        if (!EnsureCart()) return;
        if (_customerId is null)
        {
            System.Windows.MessageBox.Show("Veresiye için önce müşteri seçin.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var grand = Grand();
        // Credit skips the payment dialog. The whole discounted total becomes one VERESIYE
        // payment, and the screen discount is passed so the saved totals match it.
        await CompleteAsync(new List<PaymentInput> { new("VERESIYE", grand, 0) }, ScreenDiscount());
    }

    private async Task PayAsync(string method)
    {
        if (!EnsureCart()) return;

        var payWin = new PaymentWindow(GrossGrand(), _customerId != null, method, _cartDiscount, _discountIsPercent, PayLimitBalance())
        {
            Owner = Window.GetWindow(this)
        };
        if (payWin.ShowDialog() != true || payWin.Payments.Count == 0) return;
        // Copies the dialog's discount back before completing, so the screen and the saved sale
        // agree.
        SyncDiscount(payWin);   // payment page's discount controls win
        await CompleteAsync(payWin.Payments, payWin.CartDiscount);
    }

    private async Task CompleteReturnAsync(string refundMethod)
    {
        if (!EnsureCart()) return;
        // Return lines are sent with positive quantities. The sign only marks return mode inside
        // the cart.
        var lines = _cart.Select(r => new SaleLineInput(r.ProductId, Math.Abs(r.Quantity), r.UnitPrice, r.Discount)).ToList();
        try
        {
            var result = await _sales.ReturnAsync(lines, refundMethod, _customerId, _username, ScreenDiscount());
            _cart.Clear();
            // Reset only after the refund call succeeded. A failure keeps the cart and mode so the
            // user can try again.
            _cartDiscount = 0;   // aynı tutarın ikinci iadede de uygulanması biter
            ClearCustomer();
            SetReturnMode(false);
            RefreshTotals();
            var progress = new FiscalProgressWindow { Owner = Window.GetWindow(this) };
            progress.Show();
            progress.ShowResult(true, $"İade tamamlandı: {result.ReceiptNumber}\nİade tutarı: {result.GrandTotal:N2} ₺ " +
                                      $"({(refundMethod == "CARD" ? "kart" : "nakit")})", result.ReceiptNumber);
            FileLogger.Write("Sale", "return-ui", result.ReceiptNumber + " iade bitirildi.");
        }
        catch (EkoValidationException ex)
        {
            // Validation failures show their own message without logging. Any other exception is
            // logged and reported as nothing saved.
            System.Windows.MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "return-ui-error", ex.ToString());
            System.Windows.MessageBox.Show("İade tamamlanamadı. İşlem veritabanına kaydedilmedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        BarcodeBox.Focus();
    }

    private void SyncDiscount(PaymentWindow win)
    {
        // Takes both the mode and the raw input from the dialog, then refreshes so the discount
        // buttons show them.
        _discountIsPercent = win.DiscountIsPercent;
        _cartDiscount = win.DiscountInput;
        RefreshTotals();
    }

    private bool EnsureCart()
    {
        if (_cart.Count == 0)
        {
            System.Windows.MessageBox.Show("Sepet boş.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    // Gross before the bill-level discount.
    private decimal GrossGrand()
    {
        // Uses magnitudes, so return carts also produce a positive gross. Each line passes
        // quantity, unit price, tax rate and line discount.
        var t = MoneyCalculationService.CalculateCart(
            _cart.Select(r => new CartLine(Math.Abs(r.Quantity), r.UnitPrice, r.TaxRate, r.Discount)));
        return t.GrandTotal;
    }

    private decimal ScreenDiscount()
    {
        var gross = GrossGrand();
        // Example: on a gross of 250.00, a 10 percent input gives 25.00. An amount input of 300 is
        // clamped to 250.00. Percent input is also clamped to 0–100 here.
        return _discountIsPercent
            ? MoneyCalculationService.Round(gross * Math.Clamp(_cartDiscount, 0, 100) / 100m)
            : MoneyCalculationService.Round(Math.Clamp(_cartDiscount, 0, gross));
    }

    /// <summary>
    /// The payable total: 250.00 gross less a 25.00 discount gives 225.00.
    /// </summary>
    private decimal Grand() => MoneyCalculationService.Round(GrossGrand() - ScreenDiscount());

    private void DiscType_Click(object sender, RoutedEventArgs e)
    {
        _discountIsPercent = !_discountIsPercent;
        _cartDiscount = 0;   // switching basis resets the value so nobody pays a surprising absolute
        RefreshTotals();
    }

    private void DiscValue_Click(object sender, RoutedEventArgs e)
    {
        var gross = GrossGrand();
        var owner = Window.GetWindow(this) ?? throw new System.InvalidOperationException();
        // The prompt label follows the current mode, and a cancelled dialog leaves the discount
        // unchanged.
        var value = TouchNumberDialog.Ask(owner, _discountIsPercent ? "Sepet indirimi (%)" : "Sepet indirimi (₺)", _cartDiscount);
        if (value is null) return;
        // Clamped on entry. A 150 percent input becomes 100, and an amount above the gross becomes
        // the gross.
        _cartDiscount = Math.Clamp(value.Value, 0, _discountIsPercent ? 100 : gross);
        RefreshTotals();
    }

    private void RefreshDiscountUi()
    {
        DiscTypeButton.Content = _discountIsPercent ? "% Yüzde" : "₺ Tutar";
        // Percent shows up to two decimals after a % sign, and an amount shows in N2. The label
        // below shows the money actually taken off.
        DiscValueButton.Content = _discountIsPercent ? $"%{_cartDiscount:0.##}" : $"{_cartDiscount:N2}";
        var applied = ScreenDiscount();
        DiscText.Text = applied > 0 ? $"İndirim: {applied:N2} ₺" : "İndirim yok";
    }

    private async Task CompleteAsync(List<PaymentInput> payments, decimal cartDiscount = 0m)
    {
        // Uses signed quantities; in normal mode these are positive. This list is passed unchanged
        // through every completion path below.
        var lines = _cart.Select(r => new SaleLineInput(r.ProductId, r.Quantity, r.UnitPrice, r.Discount)).ToList();
        // Only asks when the zero-stock setting is on. Saying no returns with the cart intact.
        if (!await ConfirmLowStockAsync(lines)) return;   // zero-protect: operator can cancel

        var okc = OkcSettingsStore.Load();
        // Info-slip mode never goes to the device.
        var infoMode = ReceiptInfoMode();
        // Info-slip mode, a disabled device or an unsupported brand saves directly. Only info-slip
        // mode also prints a slip.
        if (infoMode || !okc.Enabled || (okc.Brand != "HUGIN" && okc.Brand != "INPOS"))
        {
            await CompleteDirectAsync(lines, payments, cartDiscount, printInfoSlip: infoMode);
            return;
        }

        var receipt = await BuildCartReceiptAsync(lines, payments, cartDiscount);
        // Null means the receipt could not be built. The user has already been told, so nothing
        // further happens.
        if (receipt is null) return;

        // Fiş tutarı cihaz fiş limitini aşıyorsa fiş gönderilmez; kasiyer önce limit altına düşürmek zorunda.
        if (okc.ExceedsReceiptLimit(receipt.GrandTotal))
        {
            // The check is repeated on the built receipt total, so an over-limit receipt never
            // reaches the device even if the banner was missed.
            FileLogger.Write("Sale", "receipt-limit",
                $"Fiş limiti aşıldı: tutar={receipt.GrandTotal:N2} ₺, limit={okc.ReceiptLimit:N2} ₺.");
            System.Windows.MessageBox.Show(
                $"Fiş tutarı ({receipt.GrandTotal:N2} ₺) fiş limitini ({okc.ReceiptLimit:N2} ₺) aşıyor.\n" +
                $"Fiş yazarkasa POS'a gönderilmedi.\n\n" +
                $"Ürün çıkarıp tutarı limitin altına indirin, sonra tekrar deneyin.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var fiscalWin = new FiscalProgressWindow { Owner = Window.GetWindow(this) };
        fiscalWin.Show();

        // Device progress messages go to the status line of the progress window.
        var fiscal = await SendFiscalAsync(okc, receipt, fiscalWin.SetStatus);
        // If the user closed the progress window while sending, the flow stops here with the cart
        // left as it is.
        if (fiscalWin.IsClosed) return;

        if (fiscal.Ok)
        {
            // The database is written only after the device confirms, and the device document
            // number is saved with the sale.
            await FinalizeAfterFiscalAsync(lines, payments, cartDiscount, fiscal.DocumentNo, fiscalWin);
            return;
        }

        // Kart hataları ayrı pencerede: tekrar oku / iptal
        if (OkcErrors.IsCardFailure(fiscal.Message))
        {
            // Card failures leave this window for the dedicated retry loop in
            // HandleCardFailureAsync.
            FileLogger.Write("Sale", "card-fail", fiscal.Message);
            fiscalWin.Close();
            await HandleCardFailureAsync(lines, payments, cartDiscount, receipt, fiscal.Message);
            return;
        }

        // Retry reloads device settings, so changes made meanwhile are used. A repeated failure
        // shows the same retry screen again.
        fiscalWin.OnRetry = async () =>
        {
            fiscalWin.SetSending();
            var retry = await SendFiscalAsync(OkcSettingsStore.Load(), receipt, fiscalWin.SetStatus);
            if (fiscalWin.IsClosed) return;
            if (retry.Ok) await FinalizeAfterFiscalAsync(lines, payments, cartDiscount, retry.DocumentNo, fiscalWin);
            else fiscalWin.ShowResult(false, retry.Message, null, true, true);
        };
        // Cancels the open receipt on the device and returns its message for the window to show;
        // the cart is not touched.
        fiscalWin.OnCancelDevice = async () =>
        {
            var okcCancel = OkcSettingsStore.Load();
            var r = okcCancel.Brand == "HUGIN"
                ? await new HuginOkcService().HuginCancelAsync(okcCancel)
                : await new InposOkcService().InposCancelAsync(okcCancel);
            FileLogger.Write("Okc", "device-cancel", r.Message);
            return r.Message;
        };
        // Drops the sale locally without saving anything. This path is for a sale that never
        // reached the database.
        fiscalWin.OnVoidSale = () =>
        {
            _cart.Clear();
            _cartDiscount = 0;
            ClearCustomer();
            RefreshTotals();
            try { _display?.ShowIdle(DisplayCompany()); } catch { }
            FileLogger.Write("Sale", "void-after-fiscal-fail", "Sepet mali hata sonrası iptal edildi (kayıt yok).");
        };
        fiscalWin.ShowResult(false, fiscal.Message, null, true, true);
    }

    /// <summary>
    /// Loops on the card-retry dialog until a retry succeeds or the user gives up. Giving up
    /// cancels the open device receipt and keeps the cart so the sale can be tried again or voided.
    /// </summary>
    private async Task HandleCardFailureAsync(List<SaleLineInput> lines, List<PaymentInput> payments,
        decimal cartDiscount, OkcReceipt receipt, string firstError)
    {
        var owner = Window.GetWindow(this);
        var error = firstError;
        while (true)
        {
            var retryWindow = new CardRetryWindow(OkcSettingsStore.Load().Brand, error) { Owner = owner };
            // Closing the dialog or choosing anything other than Retry counts as giving up.
            if (retryWindow.ShowDialog() != true || retryWindow.SelectedAction != CardRetryAction.Retry)
            {
                await CancelOpenFiscalAsync();
                System.Windows.MessageBox.Show(
                    $"{OkcSettingsStore.Load().Brand} işlemi iptal edildi. Satış ekranı açık kalacak; kartı tekrar deneyebilir veya satışı iptal edebilirsiniz.",
                    "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                BarcodeBox.Focus();
                return;
            }

            var progress = new FiscalProgressWindow { Owner = owner };
            progress.Show();
            try
            {
                var (ok, recovered, recoveredDoc, failReason) = await RetryCardAsync(progress, receipt);
                // Closing the progress window during a retry ends the loop without saving.
                if (progress.IsClosed) return;
                if (ok)
                {
                    // A successful retry saves the sale. The document number can be null when the
                    // device reports the receipt as paid without a receipt number.
                    if (recoveredDoc is not null || recovered)
                        await FinalizeAfterFiscalAsync(lines, payments, cartDiscount, recoveredDoc, progress);
                    return;
                }
                // The failure reason is shown in the next retry dialog.
                error = failReason ?? "Tekrar gönderim başarısız.";
                FileLogger.Write("Sale", "card-retry-fail", error);
            }
            finally
            {
                // The progress window is closed after each failed attempt, so only one is open at
                // a time.
                if (!progress.IsClosed) progress.Close();
            }
        }
    }

    /// <summary>
    /// Returns (ok, recovered, document number, failure reason). Every successful branch returns
    /// recovered = true. Failures carry a message, except when the progress window was closed
    /// mid-send.
    /// </summary>
    private async Task<(bool ok, bool recovered, string? docNo, string? failReason)> RetryCardAsync(
        FiscalProgressWindow progress, OkcReceipt receipt)
    {
        try
        {
            var okc = OkcSettingsStore.Load();
            // For this brand the device status is queried first, so a receipt that was already
            // paid or half-paid is not printed twice.
            if (okc.Brand == "INPOS")
            {
                progress.SetStatus("Cihaz durumu sorgulanıyor...");
                var status = await new InposOkcService().InposQueryStatusAsync(okc);
                FileLogger.Write("Sale", "card-retry-status", $"Ok={status.Ok} Kalem={status.ItemCount} Toplam={status.Total:N2} Kalan={status.ToPay:N2} {status.Message}");
                // If the status cannot be read, nothing is resent, because payment may already
                // have gone through.
                if (!status.Ok)
                    return (false, false, null, $"Cihaza ulaşılamıyor. Ödeme alınmış olabilir; cihazdan fiş durumunu kontrol etmeden tekrar göndermeyin.\nDurum: {status.Message}");

                // Lines are present and nothing is left to pay, so the receipt was completed and
                // is treated as recovered. A receipt number of zero or less becomes null.
                if (status.ItemCount > 0 && status.ToPay <= 0)
                    return (true, true, status.ReceiptNo > 0 ? status.ReceiptNo.ToString() : null, null);

                var cardPayment = receipt.Payments
                    .FirstOrDefault(p => p.Amount > 0 && OkcErrors.IsCardMethod(p.Method));
                var singleCard = receipt.Payments.Count(p => p.Amount > 0) == 1;
                // Only the card step is retried when lines are on the device, money is still due,
                // there is exactly one non-zero payment and it is a card, and the device total
                // matches the receipt total.
                if (status.ItemCount > 0 && status.ToPay > 0 && cardPayment is not null
                    && singleCard && FiscalRecovery.TotalsMatch(status.Total, receipt.GrandTotal))
                {
                    progress.SetStatus("Kart bekleniyor, kartı okutun...");
                    var pay = await new InposOkcService().InposRetryCardAsync(okc, cardPayment.Amount, cardPayment.Method);
                    if (pay.Ok) return (true, true, null, null);
                    return (false, false, null, pay.Message);
                }

                // Otherwise the open receipt is cancelled and the whole receipt is sent again from
                // the start.
                progress.SetStatus("Açık fiş temizleniyor...");
                await new InposOkcService().InposCancelAsync(okc);
                progress.SetSending();
                var send = await SendFiscalAsync(okc, receipt, progress.SetStatus);
                if (progress.IsClosed) return (false, false, null, null);
                if (send.Ok) return (true, true, send.DocumentNo, null);
                return (false, false, null, send.Message);
            }

            progress.SetStatus("Cihaz durumu sorgulanıyor...");
            // For the other brand, the active document is queried. If one is open it is cancelled
            // before the full receipt is sent again.
            var q = await new HuginOkcService().HuginQueryActiveDocumentAsync(okc);
            if (!q.Ok)
                return (false, false, null, $"Cihaza ulaşılamıyor. Ödeme alınmış olabilir; cihazdan fiş durumunu kontrol etmeden tekrar göndermeyin.\nDurum: {q.Message}");

            if (q.DocumentNo is not null)
            {
                progress.SetStatus("Açık fiş temizleniyor...");
                await new HuginOkcService().HuginCancelAsync(okc);
            }

            progress.SetSending();
            var retry = await SendFiscalAsync(okc, receipt, progress.SetStatus);
            if (progress.IsClosed) return (false, false, null, null);
            if (retry.Ok) return (true, true, retry.DocumentNo, null);
            return (false, false, null, retry.Message);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "card-retry-error", ex.ToString());
            // Any exception becomes a failure with a fixed message, so the retry loop asks again
            // instead of crashing.
            return (false, false, null, "Tekrar deneme sırasında hata oluştu. Hiçbir şey değişmedi.");
        }
    }

    /// <summary>
    /// Cancels the open device receipt for the configured brand. Failures are only logged, because
    /// the caller carries on either way.
    /// </summary>
    private async Task CancelOpenFiscalAsync()
    {
        try
        {
            var okc = OkcSettingsStore.Load();
            var r = okc.Brand == "HUGIN"
                ? await new HuginOkcService().HuginCancelAsync(okc)
                : await new InposOkcService().InposCancelAsync(okc);
            FileLogger.Write("Okc", "card-cancel", r.Message);
        }
        catch (Exception ex) { FileLogger.Write("Okc", "card-cancel-error", ex.ToString()); }
    }

    private bool ReceiptInfoMode()
    {
        // Info-slip mode is on only when the receipt type setting is exactly "INFO". Read errors
        // count as off.
        try { return _db.Settings.Find("receipt.type")?.Value == "INFO"; }
        catch { return false; }
    }

    /// <summary>
    /// Saves the sale without a fiscal device, updates the display, resets cart, discount and
    /// customer, and optionally prints an info slip for the saved sale id.
    /// </summary>
    private async Task CompleteDirectAsync(List<SaleLineInput> lines, List<PaymentInput> payments, decimal cartDiscount,
        bool printInfoSlip = false)
    {
        try
        {
            var result = await _sales.CheckoutAsync(lines, payments, _customerId, _username, cartDiscount);
            ShowCompletedOnDisplay(payments, result.GrandTotal, result.ChangeTotal);
            _cart.Clear();
            _cartDiscount = 0;
            ClearCustomer();
            RefreshTotals();
            // The slip is printed after the reset, from the saved record, so it reflects what the
            // database stored.
            if (printInfoSlip) await PrintInfoSlipAsync(result.SaleId);
            var progress = new FiscalProgressWindow { Owner = Window.GetWindow(this) };
            progress.Show();
            progress.ShowResult(true, "Satış tamamlanmıştır.", result.ReceiptNumber);
        }
        catch (EkoValidationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "complete-ui-error", ex.ToString());
            System.Windows.MessageBox.Show("Satış tamamlanamadı. İşlem veritabanına kaydedilmedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        BarcodeBox.Focus();
    }

    /// <summary>
    /// Saves a sale the device has already printed, passing the device document number.
    /// </summary>
    private async Task FinalizeAfterFiscalAsync(List<SaleLineInput> lines, List<PaymentInput> payments,
        decimal cartDiscount, string? fiscalDocNo, FiscalProgressWindow fiscalWin)
    {
        try
        {
            var result = await _sales.CheckoutAsync(lines, payments, _customerId, _username, cartDiscount, fiscalDocNo);
            ShowCompletedOnDisplay(payments, result.GrandTotal, result.ChangeTotal);
            _cart.Clear();
            _cartDiscount = 0;
            ClearCustomer();
            RefreshTotals();
            if (!fiscalWin.IsClosed)
                fiscalWin.ShowResult(true, "Satış tamamlanmıştır.", fiscalDocNo ?? result.ReceiptNumber);
            BarcodeBox.Focus();
        }
        catch (Exception ex)
        {
            // The device already holds the receipt, so the cart is cleared even though saving
            // failed. That stops it from being sent again, and the message asks for
            // reconciliation.
            FileLogger.Write("Sale", "finalize-after-fiscal-FATAL", ex.ToString());
            _cart.Clear();
            _cartDiscount = 0;
            ClearCustomer();
            RefreshTotals();
            if (!fiscalWin.IsClosed)
                fiscalWin.ShowResult(true,
                    "Satış cihaza yazıldı ancak KAYIT tamamlanamadı!\n" +
                    $"Belge No: {fiscalDocNo}\n" +
                    $"Bu fişi TEKRAR gönderMEyin. Uzlaştırma gerekli.", fiscalDocNo);
        }
    }

    private void ShowCompletedOnDisplay(List<PaymentInput> payments, decimal grand, decimal change)
    {
        try
        {
            // Credit payments are excluded from the amount received. Each other payment counts its
            // received amount when positive, otherwise its amount, so cash handed over above the
            // total shows correctly.
            var received = payments.Where(p => p.Method != "VERESIYE")
                .Sum(p => p.ReceivedAmount > 0 ? p.ReceivedAmount : p.Amount);
            var footer = _db.Settings.Find("receipt.footer")?.Value?.Trim() ?? string.Empty;
            _display?.ShowCompleted(DisplayCompany(), grand.ToString("N2") + " ₺", received.ToString("N2") + " ₺",
                change.ToString("N2") + " ₺", string.IsNullOrEmpty(footer) ? "Bizi tercih ettiğiniz için teşekkürler." : footer);
        }
        catch (Exception ex) { FileLogger.Write("Sale", "display-error", ex.Message); }
    }

    /// <summary>
    /// Builds the device receipt from the current lines, reloading each product for name, tax rate
    /// and barcode. It returns null after a message if any product is missing or the build throws.
    /// </summary>
    private async Task<OkcReceipt?> BuildCartReceiptAsync(List<SaleLineInput> lines, List<PaymentInput> payments, decimal cartDiscount)
    {
        try
        {
            var receiptLines = new List<OkcReceiptLine>();
            foreach (var l in lines)
            {
                var product = await _products.GetAsync(l.ProductId);
                if (product is null)
                {
                    System.Windows.MessageBox.Show("Ürün bulunamadı, sepet yenileniyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                // A null line price falls back to the product's current sale price. The barcode is
                // the primary one, else the first one, else empty.
                var gross = MoneyCalculationService.LineGross(l.Quantity, l.UnitPrice ?? product.SalePrice, l.DiscountAmount);
                receiptLines.Add(new OkcReceiptLine(product.Name, l.Quantity, l.UnitPrice ?? product.SalePrice,
                    product.TaxRate, gross, product.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode
                        ?? product.Barcodes.FirstOrDefault()?.Barcode ?? string.Empty));
            }
            // Example: lines of 120.00 and 80.00 with a 20.00 bill discount give a receipt total
            // of 180.00, which is the value the limit check and the retry total match use.
            var grand = MoneyCalculationService.Round(receiptLines.Sum(l => l.LineTotal) - cartDiscount);
            var receiptPayments = payments.Select(p => new OkcReceiptPayment(p.Method, p.Amount)).ToList();
            // The receipt id is built from the current time to the second.
            return new OkcReceipt($"SEPET-{DateTime.Now:HHmmss}", DateTime.Now, receiptLines, receiptPayments, grand,
                _customerName);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "cart-receipt-error", ex.ToString());
            System.Windows.MessageBox.Show("Fiş hazırlanamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private async Task<OkcResult> SendFiscalAsync(OkcSettings okc, OkcReceipt receipt, Action<string> progress)
    {
        try
        {
            IOkcService svc = okc.Brand == "HUGIN" ? new HuginOkcService() : new InposOkcService();
            // No cancellation token is passed, so the device call runs until the service returns
            // or throws.
            return await svc.PrintReceiptAsync(okc, receipt, CancellationToken.None, progress);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Okc", "print-error", ex.ToString());
            // Exceptions become a failed result carrying the innermost message, so callers only
            // need to check Ok.
            return new OkcResult(false, "Fiş gönderilemedi: " + ex.GetBaseException().Message, null);
        }
    }

    private async Task PrintInfoSlipAsync(int saleId)
    {
        try
        {
            // Prints from the saved sale with details, not from the cart, which is already cleared
            // by then.
            var sale = await _sales.GetWithDetailsAsync(saleId);
            if (sale is null) return;
            var text = SlipPrinter.SlipText(_db, sale, true);
            // Quiet skip when no printer is selected for this document.
            if (!SlipPrinter.Print(_db, SlipPrinter.SlipDocument(text),
                    "printer.receipt", "Satış fişi " + sale.ReceiptNumber + " (80mm)",
                    true, SlipPrinter.ReceiptPrinterName))
                FileLogger.Write("Sale", "infoslip-skip", "Yazıcı seçilmedi, fiş basılmadı.");
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "infoslip-error", ex.ToString());
            System.Windows.MessageBox.Show("Satış kaydedildi ancak fiş yazdırılamadı. Son Fiş ile tekrar deneyin.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shows a preview built from the sale and shop settings. The terminal number defaults to "1",
    /// and the device document number is added when given.
    /// </summary>
    private void ShowReceipt(Sale sale, string? okcDoc)
    {
        var shopName = DisplayCompany();
        var footer = _db.Settings.Find("receipt.footer")?.Value?.Trim();
        new ReceiptPreviewWindow(ReceiptTextBuilder.Build(sale, shopName,
                _db.Settings.Find("shop.address")?.Value, _db.Settings.Find("shop.phone")?.Value,
                _db.Settings.Find("pos.terminal_no")?.Value ?? "1", OkcSettingsStore.Load().Enabled, okcDoc,
                footer))
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void LastReceipt_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var sale = await _sales.GetLastSaleAsync();
            if (sale is null)
            {
                System.Windows.MessageBox.Show("Kayıtlı satış yok.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Reprints the most recent sale with its stored device document number.
            ShowReceipt(sale, sale.FiscalDocumentNo);
        }
        catch (Exception ex) { FileLogger.Write("Sale", "last-receipt-error", ex.ToString()); }
    }

    private async void CancelSale_Click(object sender, RoutedEventArgs e)
    {
        var input = PromptText("İptal edilecek fiş no (örn. F000001)");
        if (string.IsNullOrWhiteSpace(input)) return;
        // The entered receipt number is trimmed and upper-cased before an exact match, so
        // "f000001" finds "F000001".
        var sale = _db.Sales.FirstOrDefault(s => s.ReceiptNumber == input.Trim().ToUpperInvariant());
        if (sale is null)
        {
            System.Windows.MessageBox.Show("Bu numarada satış bulunamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (System.Windows.MessageBox.Show($"{sale.ReceiptNumber} ({sale.GrandTotal:N2} ₺) iptal edilsin mi? Stok geri yazılır.", "QuaveVel Eko",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _sales.CancelSaleAsync(sale.Id, "Kasa iptali", _username);
            System.Windows.MessageBox.Show("Satış iptal edildi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (EkoValidationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "cancel-ui-error", ex.ToString());
            System.Windows.MessageBox.Show("İptal sırasında bir hata oluştu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private bool WarnOnZeroEnabled()
    {
        // The zero-stock check is on only for an exact "1". Read errors turn it off.
        try { return _db.Settings.Find("stock.warn_on_zero")?.Value == "1"; }
        catch { return false; }
    }

    private async Task<bool> ConfirmLowStockAsync(List<SaleLineInput> lines)
    {
        if (!WarnOnZeroEnabled() || lines.Count == 0) return true;
        try
        {
            var critical = new List<string>();
            // Quantities are summed per product, so two lines of the same product are checked
            // together. For example, stock 3 with lines of 2 and 1 leaves 0 and is listed.
            foreach (var group in lines.GroupBy(l => l.ProductId))
            {
                var p = await _products.GetAsync(group.Key);
                if (p is null) continue;
                var sold = group.Sum(l => l.Quantity);
                var left = p.StockQuantity - sold;
                if (left <= 0) critical.Add($"{p.Name} (stok {p.StockQuantity:N2} → kalan {left:N2})");
            }
            if (critical.Count == 0) return true;
            // Only the first ten products are listed, followed by a count of the rest.
            var list = string.Join("\n", critical.Take(10));
            var more = critical.Count > 10 ? $"\n... ve {critical.Count - 10} ürün daha" : string.Empty;
            var result = System.Windows.MessageBox.Show(
                "Aşağıdaki ürünlerde stok sıfıra/eksiye düşecek:\n\n" + list + more +
                "\n\nDevam edilsin mi?\n(Evet = Devam Et, Hayır = Dur)",
                "Stok uyarısı", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return result == MessageBoxResult.Yes;
        }
        catch (Exception ex) { FileLogger.Write("Sale", "stock-warn-error", ex.ToString()); return true; }
    }

    private decimal? PromptNumber(string label, decimal current)
    {
        // Throws if the view is not inside a window, since the touch dialog needs an owner.
        return TouchNumberDialog.Ask(Window.GetWindow(this) ?? throw new System.InvalidOperationException(), label, current);
    }

    /// <summary>
    /// Small modal text prompt. Enter accepts and returns the trimmed text; Escape or closing
    /// returns null.
    /// </summary>
    private string? PromptText(string label)
    {
        var win = new Window
        {
            Title = label, Width = 320, Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize
        };
        var box = new TextBox { FontSize = 18, Padding = new Thickness(8), Margin = new Thickness(16) };
        win.Content = box;
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) win.DialogResult = true;
            else if (e.Key == Key.Escape) win.DialogResult = false;
        };
        return win.ShowDialog() == true ? box.Text.Trim() : null;
    }
}
