/*
 * Lists the open restaurant orders in a grid, showing each order's table name and remaining
 * amount, and opens the selected order in a modal order window. When the window loads it is fitted
 * to the screen and the list is filled. The database context and service passed in are handed on
 * to the order window, and the list is reloaded once that dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using EldaRen.Application;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Açık siparişler listesi; çift tıkla siparişi açar.</summary>
public partial class ResOpenOrdersWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly RestaurantService _service;
    private readonly string _username;

    private sealed record Row(int OrderId, string TableName, string OrderNo, string WaiterName,
        DateTime OpenedAt, decimal GrandTotal, decimal Remaining);

    public ResOpenOrdersWindow(EkoDbContext db, RestaurantService service, string username)
    {
        InitializeComponent();
        _db = db;
        _service = service;
        _username = username;
        Loaded += async (_, _) => { WindowFitter.Fit(this, 60, 40); await RefreshAsync(); };
    }

    private async Task RefreshAsync()
    {
        try
        {
            var orders = await _service.ListOpenOrdersAsync();
            // Tables are keyed by Id so each order finds its table by lookup; an unknown TableId
            // shows "?".
            var tables = await _db.ResTables.AsNoTracking().ToDictionaryAsync(t => t.Id);
            Grid.ItemsSource = orders.Select(o =>
            {
                tables.TryGetValue(o.TableId, out var t);
                return new Row(o.Id,
                    t is null ? "?" : t.Name,
                    o.OrderNo, o.WaiterName, o.OpenedAt, o.GrandTotal,
                    RestaurantService.Remaining(o));
            }).ToList();
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the grid keeps its previous rows.
            FileLogger.Write("Restaurant", "open-list-error", ex.ToString());
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected.
        if (Grid.SelectedItem is not Row r) return;
        var w = new ResOrderWindow(_db, _service, r.OrderId, _username) { Owner = this };
        w.ShowDialog();
        // Reloads without awaiting once the dialog has closed, so edits made there show in the
        // list.
        _ = RefreshAsync();
    }

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Open_Click(sender, e);

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
