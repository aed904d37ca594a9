/*
 * Lists customer limit vouchers from the last 90 days, filtered by the search text, and shows the
 * lines of the selected voucher in a second grid. RefreshAsync runs on load, on the refresh
 * button, on Enter in the search box, and after the new-voucher dialog returns true.
 * Voucher_Selected uses a version counter and a one-slot semaphore so that only the latest
 * selection fills the line grid.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using EldaRen.Application;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class CustomerLimitListWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly string _username;
    private readonly CustomerLimitService _service;
    /// <summary>
    /// Lets only one LinesAsync call run at a time.
    /// </summary>
    private readonly SemaphoreSlim _linesGate = new(1, 1);
    /// <summary>
    /// Bumped on every selection change so that older handlers can tell their result is stale.
    /// </summary>
    private int _linesVersion;

    public CustomerLimitListWindow(EkoDbContext db, string username)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new CustomerLimitService(db);
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private void Keyboard_Click(object sender, RoutedEventArgs e) { SearchBox.Focus(); TouchKeyboard.Open(this); }
    private async void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) await RefreshAsync(); }

    private async Task RefreshAsync()
    {
        try
        {
            // Only the first page of up to 200 vouchers is requested, so TotalCount can exceed the
            // rows shown.
            var page = await _service.SearchAsync(DateTime.Today.AddDays(-90), DateTime.Today, SearchBox.Text, 1, 200);
            VoucherGrid.ItemsSource = page.Items;
            PageInfo.Text = $"{page.TotalCount} fiş";
            // The voucher list has changed, so lines from the old selection would no longer match
            // it.
            LineGrid.ItemsSource = null;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Limit", "list-error", ex.ToString());
            MessageBox.Show("Limit fişleri alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Voucher_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Bumped before the null check, so clearing the selection also invalidates a load that is
        // still running.
        var version = ++_linesVersion;
        if (VoucherGrid.SelectedItem is not CustomerLimitService.VoucherRow row) { LineGrid.ItemsSource = null; return; }
        await _linesGate.WaitAsync();
        try
        {
            // Catches a newer selection made while this handler waited for the gate.
            if (version != _linesVersion) return;
            var lines = await _service.LinesAsync(row.Id);
            // Example: selecting A and then B quickly gives versions 1 and 2. A's query finishes
            // with 1 != 2 and is dropped, and then B loads and assigns.
            if (version == _linesVersion) LineGrid.ItemsSource = lines;
        }
        catch (Exception ex) { FileLogger.Write("Limit", "lines-error", ex.ToString()); }
        finally { _linesGate.Release(); }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerLimitVoucherWindow(_db, _username) { Owner = this };
        if (window.ShowDialog() == true) await RefreshAsync();
    }
}
