/*
 * Customer list panel with a paged search and an optional active-only filter. Its buttons open the
 * card, transactions, statement, limit, move and move-list windows, or delete the selected row.
 * _page and PageSize feed each RefreshAsync call, and most dialogs reload the list when they
 * return true. The database context and username are passed on to the windows that take them,
 * while the card and transactions windows share this view's CustomerService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class CustomerListView : UserControl
{
    private readonly CustomerService _service;
    private readonly EkoDbContext _db;
    private readonly string _username;
    /// <summary>
    /// One-based page number. It is reset to 1 only by Enter in the search box, so Refresh keeps
    /// the current page.
    /// </summary>
    private int _page = 1;
    private const int PageSize = 100;

    public CustomerListView(EkoDbContext db, string username = "")
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new CustomerService(db);
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        TouchKeyboard.Open(Window.GetWindow(this));
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { _page = 1; await RefreshAsync(); }
    }

    private async void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 1) { _page--; await RefreshAsync(); } }
    /// <summary>
    /// Has no upper bound here, because RefreshAsync pulls _page back to the last page when it goes
    /// past it.
    /// </summary>
    private async void Next_Click(object sender, RoutedEventArgs e) { _page++; await RefreshAsync(); }

    private async Task RefreshAsync()
    {
        try
        {
            // An unchecked box sends null rather than false.
            var result = await _service.SearchAsync(SearchBox.Text, ActiveOnly.IsChecked == true ? true : null, _page, PageSize);
            Grid.ItemsSource = result.Items;
            // Example: 250 records give ceil(2.5) = 3 pages. With 0 records Math.Max still gives
            // 1, so the label reads "Sayfa 1/1".
            var pages = Math.Max(1, (int)Math.Ceiling(result.TotalCount / (double)PageSize));
            // Example: with _page 4 and 3 pages, _page becomes 3 and the query runs again. The
            // inner call writes PageInfo, so the return skips a second write. A zero count never
            // retries, which avoids a loop on an empty result.
            if (_page > pages && result.TotalCount > 0) { _page = pages; await RefreshAsync(); return; }
            PageInfo.Text = $"{result.TotalCount} kayıt • Sayfa {_page}/{pages}";
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "list-error", ex.ToString());
            MessageBox.Show("Cari listesi alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // A null customer opens an empty card for a new record.
        var window = new CustomerCardWindow(_service, null) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) await RefreshAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e) => await OpenSelectedAsync();

    private async void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => await OpenSelectedAsync();

    private async void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { await OpenSelectedAsync(); e.Handled = true; }
        else if (e.Key == Key.F9) { New_Click(sender, e); e.Handled = true; }
    }

    private async Task OpenSelectedAsync()
    {
        if (Grid.SelectedItem is not CustomerRow row) return;
        try
        {
            // Reloads the customer by id rather than trusting the grid row, so a record removed
            // since the list loaded shows up as null.
            var customer = await _service.GetAsync(row.Id);
            if (customer is null) { MessageBox.Show("Kayıt bulunamadı. Liste yenileniyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); await RefreshAsync(); return; }
            var window = new CustomerCardWindow(_service, customer) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true) await RefreshAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "open-error", ex.ToString());
            MessageBox.Show("Cari kartı açılamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Moves_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not CustomerRow row) return;
        var window = new CustomerTransactionsWindow(_service, row.Id, row.Name) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void Limit_Click(object sender, RoutedEventArgs e)
    {
        // The list is not refreshed after this window closes.
        var window = new CustomerLimitListWindow(_db, _username) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private async void MovesList_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerMovesWindow(_db, _username) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        // Refreshes whatever the dialog returns, since it has no true/false check.
        await RefreshAsync();
    }
    private async void Collect_Click(object sender, RoutedEventArgs e) => await MoveAsync(true);
    private async void Pay_Click(object sender, RoutedEventArgs e) => await MoveAsync(false);

    private async Task MoveAsync(bool isCollection)
    {
        if (Grid.SelectedItem is not CustomerRow row) return;
        var window = new CustomerMoveWindow(_db, _username, row.Id, row.Name, isCollection) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) await RefreshAsync();
    }

    private void Statement_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not CustomerRow row) return;
        var window = new CustomerStatementWindow(_db, row.Id, row.Name) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not CustomerRow row) return;
        if (MessageBox.Show("“" + row.Name + "” silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The list is reloaded only after a successful delete. A validation exception shows its
        // message instead.
        try { await _service.DeleteAsync(row.Id); await RefreshAsync(); }
        catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
        catch (Exception ex) { FileLogger.Write("Customer", "delete-ui-error", ex.ToString()); MessageBox.Show("Silme sırasında bir hata oluştu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
