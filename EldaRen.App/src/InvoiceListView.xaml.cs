/*
 * Lists invoices one page of 100 at a time, filtered by direction and search text, and opens the
 * edit window for new or selected invoices. The current page is the only paging state: a new
 * filter or search resets it to 1, and every change runs RefreshAsync, which queries
 * InvoiceService and clamps the page when it runs past the last one. After an edit dialog returns
 * true, or after a confirmed cancellation of an open invoice, the list is queried again.
 */
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Persistence;
using EldaRen.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EldaRen.App;

public partial class InvoiceListView : UserControl
{
    private readonly EkoDbContext _db;
    private readonly string _username;
    private readonly InvoiceService _service;
    private const int PageSize = 100;
    private int _page = 1;

    public InvoiceListView(EkoDbContext db, string username)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new InvoiceService(db, new CustomerService(db));
        DirectionBox.ItemsSource = new[] { "Tümü", "Alış", "Satış" };
        DirectionBox.SelectedIndex = 0;
        // The first query runs once the control is loaded.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Any selection other than purchase or sales, including "Tümü", sends a null direction.
    /// </summary>
    private string? Direction() => DirectionBox.SelectedItem switch
    {
        "Alış" => "PURCHASE",
        "Satış" => "SALES",
        _ => null
    };

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex in the constructor fires this before the control is loaded. The
        // guard skips that call, and the Loaded handler does the first query instead.
        if (!IsLoaded) return;
        _page = 1;
        await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        TouchKeyboard.Open(Window.GetWindow(this));
    }

    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _page = 1;
            await RefreshAsync();
        }
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 1) { _page--; await RefreshAsync(); }
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound is checked here, because RefreshAsync pulls the page back to the last
        // one.
        _page++;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            var result = await _service.SearchAsync(SearchBox.Text, Direction(), _page, PageSize);
            Grid.ItemsSource = result.Items;
            // At least one page is shown: 250 records give ceil(2.5) = 3 pages, and 0 records give
            // 1.
            var pages = Math.Max(1, (int)Math.Ceiling(result.TotalCount / (double)PageSize));
            // A page past the end is clamped to the last page and queried again, so the grid shows
            // that page's rows. With zero records no clamping happens.
            if (_page > pages && result.TotalCount > 0)
            {
                _page = pages;
                await RefreshAsync();
                return;
            }
            PageInfo.Text = $"{result.TotalCount} kayıt • Sayfa {_page}/{pages}";
        }
        catch (Exception x)
        {
            FileLogger.Write("Invoice", "list-error", x.ToString());
            MessageBox.Show("Fatura listesi alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void NewPurchase_Click(object sender, RoutedEventArgs e) => await NewAsync("PURCHASE");
    private async void NewSales_Click(object sender, RoutedEventArgs e) => await NewAsync("SALES");

    private async Task NewAsync(string direction)
    {
        var window = new InvoiceEditWindow(_db, _username, direction, null) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) await RefreshAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e) => await OpenSelectedAsync();
    private async void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => await OpenSelectedAsync();
    private async void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await OpenSelectedAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.F9)
        {
            await NewAsync("PURCHASE");
            e.Handled = true;
        }
        else if (e.Key == Key.F10)
        {
            await NewAsync("SALES");
            e.Handled = true;
        }
    }

    private async Task OpenSelectedAsync()
    {
        if (Grid.SelectedItem is not InvoiceRow row) return;
        // The full invoice is reloaded with its details, because the edit window reads its items
        // and customer.
        var invoice = await _service.GetWithDetailsAsync(row.Id);
        if (invoice is null)
        {
            // The row may no longer exist by the time it is opened, so the list is refreshed to
            // drop it.
            MessageBox.Show("Fatura bulunamadı. Liste yenileniyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAsync();
            return;
        }
        var window = new InvoiceEditWindow(_db, _username, invoice.Direction, invoice) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true) await RefreshAsync();
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not InvoiceRow row) return;
        // Any status other than "OPEN" is treated as already cancelled.
        if (row.Status != "OPEN")
        {
            MessageBox.Show("Bu fatura zaten iptal edilmiş.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"{row.InvoiceNumber} iptal edilsin mi? Stok geri yazılır.", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _service.CancelAsync(row.Id, _username);
            await RefreshAsync();
        }
        catch (EkoValidationException x)
        {
            MessageBox.Show(x.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception x)
        {
            FileLogger.Write("Invoice", "cancel-ui-error", x.ToString());
            MessageBox.Show("İptal sırasında bir hata oluştu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
