/*
 * Lists sales in pages of 100, filtered by date range, payment method, status and search text, and
 * acts on the selected row. Actions that change the filter reset the page to 1 before calling
 * RefreshAsync. RefreshAsync queries SaleService and pulls the page back if it ran past the end.
 * Detail and reprint reload the full sale by id before opening a window. Cancel goes through the
 * service and then reloads the list.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Satış fişleri — tarih/ödeme/durum filtresiyle listeler, detay gösterir, eski fişi tekrar yazdırır, iptal eder.</summary>
public partial class SaleListWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly string _username;
    private readonly SaleService _service;
    private const int PageSize = 100;
    private int _page = 1;

    public SaleListWindow(EkoDbContext db, string username)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new SaleService(db, new CustomerService(db));
        MethodBox.ItemsSource = new[] { "Tümü", "Nakit", "Kart", "Diğer", "Veresiye", "Limit" };
        MethodBox.SelectedIndex = 0;
        StatusBox.ItemsSource = new[] { "Tümü", "Tamamlanan", "İade", "İptal" };
        StatusBox.SelectedIndex = 0;
        var today = DateTime.Today;
        FromBox.SelectedDate = today.AddDays(-30);
        ToBox.SelectedDate = today;
        // The first query runs on Loaded, after the defaults above are set: all methods, all
        // statuses, and the last 30 days up to today.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Each label must match the ItemsSource text exactly. "Tümü" and any unmatched selection
    /// return null, which means no method filter. Status below works the same way.
    /// </summary>
    private string? Method() => (MethodBox.SelectedItem as string) switch
    {
        "Nakit" => "CASH",
        "Kart" => "CARD",
        "Diğer" => "OTHER",
        "Veresiye" => "VERESIYE",
        "Limit" => "LIMIT",
        _ => null
    };

    private string? Status() => (StatusBox.SelectedItem as string) switch
    {
        "Tamamlanan" => "COMPLETED",
        "İade" => "RETURN",
        "İptal" => "CANCELLED",
        _ => null
    };

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _page = 1;
        await RefreshAsync();
    }

    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _page = 1;
            await RefreshAsync();
        }
    }

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        TouchKeyboard.Open(this);
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 1)
        {
            _page--;
            await RefreshAsync();
        }
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound is checked here; RefreshAsync moves back to the last page if this one is
        // past the end.
        _page++;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            var page = await _service.SearchSalesAsync(FromBox.SelectedDate, ToBox.SelectedDate, Method(), Status(),
                SearchBox.Text, _page, PageSize);
            Grid.ItemsSource = page.Items;
            // Rounds up, so 250 records give 3 pages. Zero records still count as 1 page.
            var totalPages = Math.Max(1, (int)Math.Ceiling(page.TotalCount / (double)PageSize));
            // Moves to the last page and queries again only when records exist. Once clamped the
            // page is within range, so this normally ends after one extra query.
            if (_page > totalPages && page.TotalCount > 0)
            {
                _page = totalPages;
                await RefreshAsync();
                return;
            }

            PageInfo.Text = $"{page.TotalCount} kayıt • Sayfa {_page}/{totalPages}";
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "list-error", ex.ToString());
            MessageBox.Show("Liste alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Detail_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, or no sale found for the id, nothing happens.
        if (Grid.SelectedItem is not SaleService.SaleRow row) return;
        var sale = await _service.GetWithDetailsAsync(row.Id);
        if (sale is null) return;
        new SaleDetailWindow(_db, sale) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void Reprint_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not SaleService.SaleRow row) return;
        var sale = await _service.GetWithDetailsAsync(row.Id);
        if (sale is null) return;
        // Uses the same header fallback as the detail window: receipt.header, then shop.name, then
        // the fixed name.
        var header = _db.Settings.Find("receipt.header")?.Value?.Trim();
        if (string.IsNullOrEmpty(header))
        {
            var shop = _db.Settings.Find("shop.name")?.Value?.Trim();
            header = shop is {Length: > 0} ? shop : "QuaveVel Eko";
        }

        // OKC settings are loaded fresh on each reprint, and the terminal number falls back to
        // "1". The text is only previewed in a window, not sent to a printer here.
        var okc = OkcSettingsStore.Load();
        var text = ReceiptTextBuilder.Build(sale, header!, _db.Settings.Find("shop.address")?.Value,
            _db.Settings.Find("shop.phone")?.Value, _db.Settings.Find("pos.terminal_no")?.Value ?? "1",
            okc.Enabled, sale.FiscalDocumentNo, footerMessage: _db.Settings.Find("receipt.footer")?.Value?.Trim());
        new ReceiptPreviewWindow(text) { Owner = this }.ShowDialog();
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not SaleService.SaleRow row) return;
        // Any status other than COMPLETED, including RETURN, gets the already-cancelled message.
        if (row.Status != "COMPLETED")
        {
            MessageBox.Show("Bu fiş zaten iptal edilmiş.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"{row.ReceiptNumber} ({row.GrandTotal:N2} TL) iptal edilsin mi? Stok geri yazılır.",
                "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Validation errors from the service show their own message. Any other exception is
            // logged and replaced by a general warning.
            await _service.CancelSaleAsync(row.Id, "Fiş listesinden iptal", _username);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "cancel-ui-error", ex.ToString());
            MessageBox.Show("İptal sırasında bir hata oluştu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Double-clicking a row runs the same path as the detail button.
    /// </summary>
    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Detail_Click(sender, e);
}
