/*
 * Shows the restaurant's tables as colored cards filtered by area, with a bar of area buttons and
 * a toggle that lists only occupied tables across all areas. RefreshAsync reloads the areas, keeps
 * or resets the selected area, redraws the area bar and then the cards. RenderTablesAsync redraws
 * only the cards, using the two view-state fields _selectedAreaId and _occupiedOnly. Clicking a
 * card calls OpenOrderAsync and shows that order in a modal window. Right-click menu items mark a
 * table reserved or empty. Service errors are written to the file log; validation errors from card
 * actions are shown to the user.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Restoran modülü — ana sayfa: bölgeler + masa kartları + masa açma.
/// </summary>
public partial class RestaurantView : UserControl
{
    private readonly EkoDbContext _db;
    private readonly User _user;
    private readonly RestaurantService _service;
    /// <summary>
    /// Null means no area filter; it is the value behind the "Tümü" button.
    /// </summary>
    private int? _selectedAreaId;
    /// <summary>
    /// When true, the area selection is ignored and only tables with status OCCUPIED from every
    /// area are shown.
    /// </summary>
    private bool _occupiedOnly;

    public RestaurantView(EkoDbContext db, User user)
    {
        InitializeComponent();
        _db = db;
        _user = user;
        _service = new RestaurantService(db);
        // Styles the toggle before the first load so it starts in its off look.
        ApplyOccupiedLook();
        // Runs on each Loaded event, so areas and tables are reloaded whenever the control is
        // loaded.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Occupied_Click(object sender, RoutedEventArgs e)
    {
        // Only the cards are redrawn after the toggle; the area bar and the remembered area stay
        // as they were.
        _occupiedOnly = !_occupiedOnly;
        ApplyOccupiedLook();
        await RenderTablesAsync();
    }

    private void ApplyOccupiedLook()
    {
        OccupiedButton.FontWeight = _occupiedOnly ? FontWeights.Bold : FontWeights.Normal;
        // Orange when the filter is on, light gray when it is off.
        OccupiedButton.Background = new SolidColorBrush(_occupiedOnly
            ? Color.FromRgb(0xEF, 0x6C, 0x00) : Color.FromRgb(0xE0, 0xE0, 0xE0));
        OccupiedButton.Foreground = new SolidColorBrush(_occupiedOnly ? Colors.White : Colors.Black);
        OccupiedButton.BorderThickness = new Thickness(0);
    }

    private async Task RefreshAsync()
    {
        try
        {
            var areas = await _service.ListAreasAsync();
            // Keeps the current selection if it still exists; otherwise falls back to the first
            // area. A null selection is "Tümü" once the area bar is drawn and is kept; before the
            // first draw it means nothing is chosen yet, so the first area is taken.
            if (areas.Count > 0 && (_selectedAreaId != null || AreaButtons.Children.Count == 0)
                && areas.All(a => a.Id != _selectedAreaId))
                _selectedAreaId = areas[0].Id;
            RenderAreaButtons(areas);
            await RenderTablesAsync();
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the area bar and cards keep whatever was drawn before.
            FileLogger.Write("Restaurant", "map-error", ex.ToString());
        }
    }

    private void RenderAreaButtons(List<ResArea> areas)
    {
        AreaButtons.Children.Clear();
        // The first button carries a null area id, so it is highlighted exactly when no area is
        // selected.
        AddAreaButton("Tümü", null);
        foreach (var area in areas)
            AddAreaButton(area.Name, area.Id);
    }

    private void AddAreaButton(string name, int? areaId)
    {
        // Compares nullable ints, so null == null marks the "Tümü" button active.
        var active = _selectedAreaId == areaId;
        var btn = new Button
        {
            Content = name,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(16, 6, 16, 6),
            Margin = new Thickness(0, 0, 6, 0),
            Tag = areaId,
            Background = new SolidColorBrush(active
                ? Color.FromRgb(0x15, 0x65, 0xC0) : Color.FromRgb(0xE0, 0xE0, 0xE0)),
            Foreground = new SolidColorBrush(active ? Colors.White : Colors.Black),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        btn.Click += async (_, _) =>
        {
            // The bar is rebuilt after the selection changes because each button's highlight is
            // fixed when the button is created.
            _selectedAreaId = areaId;
            // If the area list cannot be loaded, SafeAreasAsync returns an empty list, so only the
            // "Tümü" button is drawn.
            RenderAreaButtons(await SafeAreasAsync());
            await RenderTablesAsync();
        };
        AreaButtons.Children.Add(btn);
    }

    private async Task<List<ResArea>> SafeAreasAsync()
    {
        // Logs only the message and returns an empty list, so callers never see the exception.
        try { return await _service.ListAreasAsync(); }
        catch (Exception ex) { FileLogger.Write("Restaurant", "areas-error", ex.Message); return []; }
    }

    private async Task RenderTablesAsync()
    {
        // Cleared before loading, so a failed load leaves the panel empty rather than stale.
        TablesPanel.Children.Clear();
        List<ResTableRow> tables;
        int occupied;
        try
        {
            // In occupied-only mode no area is passed, so every area is listed and then reduced to
            // occupied tables.
            tables = await _service.ListTablesAsync(_occupiedOnly ? null : _selectedAreaId);
            // A second call without an area filter, so the count on the button does not depend on
            // the selected area.
            occupied = (await _service.ListTablesAsync()).Count(t => t.Status == "OCCUPIED");
            if (_occupiedOnly)
                tables = tables.Where(t => t.Status == "OCCUPIED").ToList();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "tables-error", ex.ToString());
            return;
        }

        // The count spans all areas, the same tables the button lists.
        OccupiedButton.Content = $"🔥 Dolu Masalar ({occupied})";

        if (tables.Count == 0)
        {
            TablesPanel.Children.Add(new TextBlock
            {
                Text = _occupiedOnly ? "Dolu masa yok." : "Masa yok. Tanımlar'dan bölge ve masa ekleyin.",
                FontSize = 15, Foreground = new SolidColorBrush(Colors.Gray), Margin = new Thickness(8),
            });
            return;
        }
        foreach (var t in tables)
            TablesPanel.Children.Add(BuildCard(t));
    }

    private Button BuildCard(ResTableRow t)
    {
        // Any status other than OCCUPIED or RESERVED falls to the green default.
        var (bg, fg) = t.Status switch
        {
            "OCCUPIED" => ("#E53935", "#FFFFFF"),
            "RESERVED" => ("#FB8C00", "#FFFFFF"),
            _ => ("#43A047", "#FFFFFF"),
        };
        // Boş masaya seçilmiş renk varsa onu kullan; doldukça durum rengine döner
        if (!string.IsNullOrWhiteSpace(t.Color) && t.Status == "EMPTY")
        {
            // A custom color applies only when the status is exactly EMPTY; the text color is
            // chosen for contrast. White text is used when the palette picks a white brush, black
            // otherwise.
            bg = t.Color!;
            fg = ColorPalette.ForegroundFor(bg) == Brushes.White ? "#FFFFFF" : "#000000";
        }

        var status = t.Status switch { "OCCUPIED" => "DOLU", "RESERVED" => "REZERVE", _ => "BOŞ" };
        // With no order, the card shows capacity. With an order, it shows the grand total and the
        // unpaid rest, clamped at zero. For example, a total of 150 with 200 paid shows a
        // remaining 0.00, not -50.00. The waiter's name, when present, goes on a new line.
        var info = t.OrderId == null ? $"Kapasite: {t.Capacity}"
            : $"{t.GrandTotal:N2} ₺ (kalan {Math.Max(0, t.GrandTotal - t.PaidTotal):N2})"
              + (string.IsNullOrWhiteSpace(t.WaiterName) ? string.Empty : "\n" + t.WaiterName);
        var panel = new StackPanel { Margin = new Thickness(6) };
        panel.Children.Add(new TextBlock
        {
            Text = t.Name, FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg)),
            TextAlignment = TextAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = status, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg)),
            TextAlignment = TextAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = info, FontSize = 14,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg)),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });

        var btn = new Button
        {
            Content = panel, Width = 180, Height = 136, Margin = new Thickness(7),
            Tag = t.Id,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        btn.Click += Table_Click;

        // Sağ tık menüsü — rezervasyon
        var menu = new ContextMenu();
        if (t.Status == "EMPTY")
        {
            var reserve = new MenuItem { Header = "Rezerve Et", Tag = t.Id };
            reserve.Click += Reserve_Click;
            menu.Items.Add(reserve);
        }
        else if (t.Status == "RESERVED")
        {
            var unreserve = new MenuItem { Header = "Rezervasyonu Kaldır", Tag = t.Id };
            unreserve.Click += Unreserve_Click;
            menu.Items.Add(unreserve);
        }
        // Tables with any other status get no context menu at all.
        if (menu.Items.Count > 0)
            btn.ContextMenu = menu;

        return btn;
    }

    private async void Table_Click(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not a card button with an int table id.
        if (sender is not Button btn || btn.Tag is not int tableId) return;
        try
        {
            // Reloads the list so the status check uses current data rather than the state when
            // the card was drawn. If the table is no longer in the filtered list, the click does
            // nothing.
            var tables = await _service.ListTablesAsync(_occupiedOnly ? null : _selectedAreaId);
            var table = tables.FirstOrDefault(t => t.Id == tableId);
            if (table == null) return;
            // A reserved table needs an explicit Yes before an order is opened on it.
            if (table.Status == "RESERVED")
            {
                if (System.Windows.MessageBox.Show($"{table.Name} rezerve. Adisyon açılsın mı?",
                        "QuaveVel Eko", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            // The user's name, id and display name are passed along with the table to open the
            // order.
            var order = await _service.OpenOrderAsync(tableId, _user.Username, _user.Id, _user.DisplayName);
            var win = new ResOrderWindow(_db, _service, order.Id, _user.Username)
            {
                Owner = System.Windows.Window.GetWindow(this),
            };
            win.ShowDialog();
            // Redrawn after the modal window closes, since the order may have changed the table's
            // status or totals.
            await RenderTablesAsync();
        }
        catch (EkoValidationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "open-error", ex.ToString());
            System.Windows.MessageBox.Show("Masa açılamadı.", "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reserve and unreserve show validation errors to the user; any other exception is logged
    /// and reported with a warning.
    /// </summary>
    private async void Reserve_Click(object sender, RoutedEventArgs e) => await SetMenuTableStatusAsync(sender, "RESERVED");

    /// <summary>
    /// Setting EMPTY removes the reservation.
    /// </summary>
    private async void Unreserve_Click(object sender, RoutedEventArgs e) => await SetMenuTableStatusAsync(sender, "EMPTY");

    private async Task SetMenuTableStatusAsync(object sender, string status)
    {
        // Ignores senders that are not a menu item carrying an int table id.
        if (sender is not MenuItem { Tag: int tableId }) return;
        // The cards are redrawn only after a successful status change.
        try { await _service.SetTableStatusAsync(tableId, status); await RenderTablesAsync(); }
        catch (EkoValidationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "reserve-error", ex.ToString());
            System.Windows.MessageBox.Show("Masa durumu değiştirilemedi.", "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void Defs_Click(object sender, RoutedEventArgs e)
    {
        // Definitions can add or remove areas and tables, so after the dialog closes the full
        // refresh runs, not just the cards. It is not awaited; RefreshAsync logs its own errors.
        new ResTablesWindow(_db) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
        _ = RefreshAsync();
    }

    private void Kitchen_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is redrawn after the kitchen window closes.
        new ResKitchenWindow(_db) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
    }

    private void OpenOrders_Click(object sender, RoutedEventArgs e)
    {
        new ResOpenOrdersWindow(_db, _service, _user.Username)
        {
            Owner = System.Windows.Window.GetWindow(this),
        }.ShowDialog();
        // Not awaited; RenderTablesAsync logs its own service errors.
        _ = RenderTablesAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
}
