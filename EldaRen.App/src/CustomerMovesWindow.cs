/*
 * A paged list of manual customer collections and payments, filtered by date range, kind and
 * search text. Every reload goes through RefreshAsync, which reads the filter controls and the
 * shared _page counter. Filter actions reset the list to page 1. New, edit and delete actions open
 * CustomerMoveWindow or call the service, and they reload only after a successful dialog or
 * delete.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App
{
    /// <summary>
    /// A flat grid row. Kind is the display label derived from IsCollection, and Id is the entry id
    /// passed to LoadForEditAsync and DeleteManualMoveAsync.
    /// </summary>
    public sealed record MoveRow(
        int Id, int CustomerId, string CustomerCode, string CustomerName,
        DateTime OccurredAt, bool IsCollection, string Kind, string Method, decimal Amount, string Description);

    public partial class CustomerMovesWindow : Window
    {
        private readonly EkoDbContext _db;
        private readonly string _username;
        private readonly CustomerService _service;
        private const int PageSize = 100;
        /// <summary>
        /// Starts at 1. Prev never takes it below 1, and RefreshAsync pulls it back down when Next
        /// goes past the last page.
        /// </summary>
        private int _page = 1;

        public CustomerMovesWindow(EkoDbContext db, string username)
        {
            InitializeComponent();
            _db = db; _username = username;
            _service = new CustomerService(db);
            KindBox.ItemsSource = new[] { "Tümü", "Tahsilat", "Ödeme" };
            KindBox.SelectedIndex = 0;
            var today = DateTime.Today;
            FromBox.SelectedDate = today.AddDays(-30);
            ToBox.SelectedDate = today;
            // The first load waits for Loaded so that the filter controls are already set up.
            Loaded += async (_, _) => await RefreshAsync();
        }

        /// <summary>
        /// Maps the display choice to the reference type codes. "Tümü" or no selection passes null
        /// to the search.
        /// </summary>
        private string? Kind() => (KindBox.SelectedItem as string) switch
        {
            "Tahsilat" => "TAHSILAT",
            "Ödeme" => "ODEME",
            _ => null
        };

        private async void Refresh_Click(object sender, RoutedEventArgs e) { _page = 1; await RefreshAsync(); }
        private async void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        { if (e.Key == System.Windows.Input.Key.Enter) { _page = 1; await RefreshAsync(); } }
        private void Keyboard_Click(object sender, RoutedEventArgs e) { SearchBox.Focus(); TouchKeyboard.Open(this); }
        private async void Prev_Click(object sender, RoutedEventArgs e)
        { if (_page > 1) { _page--; await RefreshAsync(); } }
        /// <summary>
        /// Next has no upper bound of its own and relies on the clamp in RefreshAsync.
        /// </summary>
        private async void Next_Click(object sender, RoutedEventArgs e) { _page++; await RefreshAsync(); }

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                var page = await _service.SearchManualMovesAsync(
                    FromBox.SelectedDate, ToBox.SelectedDate, Kind(), SearchBox.Text, _page, PageSize);
                var rows = page.Items
                    .Select(m => new MoveRow(m.Id, m.CustomerId, m.CustomerCode, m.CustomerName,
                        m.OccurredAt, m.IsCollection, m.IsCollection ? "Tahsilat" : "Ödeme", m.Method, m.Amount, m.Description))
                    .ToList();
                Grid.ItemsSource = rows;
                // For example, 250 records give ceil(2.5) = 3 pages, and 0 records still give 1
                // page.
                var totalPages = Math.Max(1, (int)Math.Ceiling(page.TotalCount / (double)PageSize));
                // If _page went past the end, for example from 3 to 4 with 250 records, it is
                // clamped to 3 and the list reloads once. With no records the page number is left
                // as it is.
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
                FileLogger.Write("Customer", "moves-list-error", ex.ToString());
                MessageBox.Show("Liste alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void NewCollect_Click(object sender, RoutedEventArgs e) => await NewAsync(true);
        private async void NewPay_Click(object sender, RoutedEventArgs e) => await NewAsync(false);

        /// <summary>
        /// A customer must be picked first, and cancelling the picker ends the action without
        /// opening the entry dialog.
        /// </summary>
        private async System.Threading.Tasks.Task NewAsync(bool isCollection)
        {
            var pick = new CustomerPickWindow(_db) { Owner = this };
            if (!(pick.ShowDialog() ?? false)) return;
            var win = new CustomerMoveWindow(_db, _username, pick.SelectedCustomerId, pick.SelectedCustomerName, isCollection) { Owner = this };
            if (win.ShowDialog() == true) await RefreshAsync();
        }

        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (Grid.SelectedItem is not MoveRow row) return;
            var win = new CustomerMoveWindow(_db, _username, row.CustomerId, row.CustomerName, row.IsCollection) { Owner = this };
            // LoadForEditAsync has to finish before ShowDialog. When it returns false the window
            // is never shown.
            if (!await win.LoadForEditAsync(row.Id))
            { MessageBox.Show("Fiş bulunamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (win.ShowDialog() == true) await RefreshAsync();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (Grid.SelectedItem is not MoveRow row) return;
            // The confirmation shows the kind and the amount. Anything other than Yes cancels the
            // delete.
            if (MessageBox.Show(
                    $"{row.Kind} fişi ({row.Amount:N2} TL) silinsin mi? Bakiye geri alınır.",
                    "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // The list reloads only after the delete succeeds. Validation refusals show the
                // service's message, and other errors are logged.
                await _service.DeleteManualMoveAsync(row.Id);
                await RefreshAsync();
            }
            catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex)
            {
                FileLogger.Write("Customer", "moves-delete-error", ex.ToString());
                MessageBox.Show("Silme sırasında bir hata oluştu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A double-click runs the same path as the Edit button, acting on the selected row.
        /// </summary>
        private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Edit_Click(sender, e);
    }
}
