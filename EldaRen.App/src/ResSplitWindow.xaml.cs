/*
 * Split-payment dialog that lists each unsold order item with an unpaid quantity. The user toggles
 * rows and edits the quantity to pay, and Pay prints one fiscal receipt for the selected rows. The
 * rows are then recorded through PayItemsAsSaleAsync with that receipt's number. After each
 * payment the rows are reloaded, so several partial payments can be taken in one session. The
 * window closes with DialogResult true only once no unpaid rows remain.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class ResSplitWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly RestaurantService _service;
    private readonly int _orderId;
    private readonly string _username;
    private string _orderNo = string.Empty;
    /// <summary>
    /// Bound to the grid. SplitRow raises PropertyChanged only for Selected and PayQty, the fields
    /// the user changes; the rest are set once at load.
    /// </summary>
    private readonly ObservableCollection<SplitRow> _rows = new();

    private sealed class SplitRow : INotifyPropertyChanged
    {
        private bool _selected;
        private decimal _payQty;
        public int ItemId { get; set; }
        public int? ProductId { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Unpaid { get; set; }
        public decimal Price { get; set; }
        public bool Selected { get => _selected; set { _selected = value; Changed(); } }
        public decimal PayQty { get => _payQty; set { _payQty = value; Changed(); } }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public ResSplitWindow(EkoDbContext db, RestaurantService service, int orderId, string username)
    {
        InitializeComponent();
        _db = db;
        _service = service;
        _orderId = orderId;
        _username = username;
        MethodBox.ItemsSource = new[] { "Nakit", "Kart", "Yemek Kartı" };
        MethodBox.SelectedIndex = 0;
        Grid.ItemsSource = _rows;
        Loaded += async (_, _) =>
        {
            WindowFitter.Fit(this, 60, 40);
            await LoadAsync();
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            var order = await _service.GetOrderAsync(_orderId);
            _rows.Clear();
            // Rows are cleared first, so a missing order leaves an empty grid.
            if (order == null) return;
            _orderNo = order.OrderNo;
            TotalText.Text = $"Kalan: {RestaurantService.Remaining(order):N2} ₺";
            foreach (var it in order.Items.Where(x => !x.IsSold).OrderBy(x => x.Id))
            {
                // The unpaid quantity is Quantity minus PaidQuantity, rounded to 2 places; 3
                // ordered with 1.5 paid gives a 1.5 row, and fully paid items are skipped. PayQty
                // defaults to the full unpaid quantity.
                var unpaid = Math.Round(it.Quantity - it.PaidQuantity, 2);
                if (unpaid <= 0) continue;
                _rows.Add(new SplitRow
                {
                    ItemId = it.Id,
                    ProductId = it.ProductId,
                    Name = it.ProductName + (string.IsNullOrWhiteSpace(it.Note) ? "" : $" ({it.Note})"),
                    Unpaid = unpaid,
                    Price = it.UnitPrice,
                    PayQty = unpaid,
                });
            }
            UpdateSelectedTotals(order);
        }
        catch (Exception ex) { EldaRen.Infrastructure.FileLogger.Write("Restaurant", "split-load-error", ex.ToString()); }
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is SplitRow r)
        {
            // A click toggles the row, and clearing the selection lets a second click on the same
            // row raise SelectionChanged again.
            r.Selected = !r.Selected;
            Grid.SelectedItem = null;
            UpdateSelectedTotals(null);
        }
    }

    private void UpdateSelectedTotals(ResOrder? order)
    {
        var selected = _rows.Where(r => r.Selected).Sum(r => r.PayQty * r.Price);
        // With an order, the totals use GrandTotal minus PaidTotal; after a toggle or edit (order
        // null) they use the unpaid rows and paid 0. Unpaid rows 2×10 and 1×5 with the first
        // selected give Seçilen 20.00 and Seçilmeyen 5.00; the rest is clamped at 0.
        var total = order?.GrandTotal ?? _rows.Sum(r => r.Unpaid * r.Price);
        var paid = order?.PaidTotal ?? 0m;
        var rest = Math.Max(0m, total - paid - selected);
        SelectedText.Text = $"Seçilen: {selected:N2} ₺ • Seçilmeyen: {rest:N2} ₺";
    }

    private void Grid_CellEdited(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred through the dispatcher because CellEditEnding fires before the edited value is
        // committed to the row.
        Dispatcher.BeginInvoke(new Action(() => UpdateSelectedTotals(null)));
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Error.Text = string.Empty;
            var rows = _rows.Where(r => r.Selected).ToList();
            if (rows.Count == 0) { Error.Text = "Kalem seçin."; return; }
            var method = (MethodBox.SelectedItem as string) switch { "Kart" => "CARD", "Yemek Kartı" => "MEAL", _ => "CASH" };
            // Item ids and quantities go to the service, while the rounded sum of quantity × price
            // is the receipt amount.
            var lines = rows.Select(r => (r.ItemId, r.PayQty)).ToList();
            var amount = Math.Round(rows.Sum(r => r.PayQty * r.Price), 2);
            // The note is passed as null because Name already includes it.
            var payLines = rows.Select(r => new ResFiscalSender.PayLine(r.Name, r.PayQty, r.Price, r.ProductId, null)).ToList();
            var fiscal = await ResFiscalProgress.SendAsync(this, _db, _orderNo, _username, payLines, method, amount);
            // If the receipt fails, nothing is recorded.
            if (!fiscal.Ok)
            {
                Error.Text = (fiscal.Error ?? "Mali fiş yazılamadı.") + "\nÖdeme kaydedilmedi.";
                return;
            }
            await _service.PayItemsAsSaleAsync(_orderId, lines, method, _username, fiscal.DocumentNo);
            await LoadAsync();
            if (_rows.Count == 0)
            {
                DialogResult = true;
                Close();
            }
        }
        catch (EldaRen.Core.EkoValidationException ex) { Error.Text = ex.Message; }
        catch (Exception ex)
        {
            EldaRen.Infrastructure.FileLogger.Write("Restaurant", "split-pay-error", ex.ToString());
            Error.Text = "Ödeme alınamadı.";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
