/*
 * Payment dialog for one restaurant order. RefreshAsync loads the order, shows what remains and
 * what has been paid, and tries the fiscal close once if nothing is left. Pay_Click checks the
 * entered amount and calls SendForAsync, which prints a fiscal receipt for the order lines that
 * amount covers. Only after the receipt succeeds is the payment recorded through the service, with
 * the receipt's document number. Mixed mode does this twice, card first and then cash. The window
 * then refreshes, and if the order is settled it is closed through TryCloseAsync before
 * DialogResult is set.
 */
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class ResPaymentWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly RestaurantService _service;
    private readonly int _orderId;
    private ResOrder? _order;
    /// <summary>
    /// Set once a close has been started, so RefreshAsync calls TryCloseAsync at most once per
    /// window and does not repeat the close that Pay_Click runs itself.
    /// </summary>
    private bool _autoClosed;

    public ResPaymentWindow(EkoDbContext db, RestaurantService service, int orderId)
    {
        InitializeComponent();
        _db = db;
        _service = service;
        _orderId = orderId;
        MethodBox.ItemsSource = new[] { "Nakit", "Kart", "Yemek Kartı", "Karma (Nakit+Kart)" };
        MethodBox.SelectedIndex = 0;
        // The card-amount panel is shown only for the item starting with "Karma", and Pay_Click
        // uses the same prefix test to pick mixed mode.
        MethodBox.SelectionChanged += (_, _) => MixedPanel.Visibility = (MethodBox.SelectedItem as string)?.StartsWith("Karma") == true
            ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            _order = await _service.GetOrderAsync(_orderId);
            // A missing order closes the window without setting DialogResult.
            if (_order == null) { Close(); return; }
            var tables = await _service.ListTablesAsync(null);
            // The title uses the name of the table whose OrderId matches this order, or falls back
            // to "Adisyon".
            var t = tables.FirstOrDefault(x => x.OrderId == _orderId);
            TitleText.Text = $"{t?.Name ?? "Adisyon"} — {_order.OrderNo}";
            var remaining = RestaurantService.Remaining(_order);
            RemainingText.Text = $"{remaining:N2} ₺";
            // The amount box is prefilled with the full remainder, so a plain Pay settles the
            // whole bill; the card box is cleared for the next mixed entry.
            AmountBox.Text = remaining.ToString("N2");
            CardBox.Text = string.Empty;
            PaidText.Text = _order.Payments.Count == 0 ? "Ödeme alınmadı."
                : "Alınan: " + string.Join(" + ", _order.Payments.Select(p => $"{ResPayLabel(p.Method)} {p.Amount:N2}"));
            // The 0.01 tolerance treats rounding residue as paid; a remainder of 0.004, for
            // example, counts as settled.
            if (remaining <= 0.01m && !_autoClosed)
            {
                _autoClosed = true;
                await TryCloseAsync();
            }
        }
        catch (Exception ex) { EldaRen.Infrastructure.FileLogger.Write("Restaurant", "pay-refresh-error", ex.ToString()); }
    }

    /// <summary>
    /// Turns stored method codes back into display labels; an unknown code is shown as it is.
    /// </summary>
    private static string ResPayLabel(string method) => method switch { "CASH" => "Nakit", "CARD" => "Kart", "MEAL" => "Yemek Kartı", _ => method };

    private void AmountPad_Click(object sender, RoutedEventArgs e)
    {
        // Text that cannot be parsed starts the keypad at 0.
        var current = TryParse(AmountBox.Text, out var val) ? val : 0m;
        var v = TouchNumberDialog.Ask(this, "Tutar", current, 2);
        if (v.HasValue) AmountBox.Text = v.Value.ToString("N2");
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (_order == null) return;
        try
        {
            Error.Text = string.Empty;
            decimal cash;
            if ((MethodBox.SelectedItem as string)?.StartsWith("Karma") == true)
            {
                // The card part must be positive and no more than the remainder, and cash is the
                // rest. With 100.00 remaining and 60 on card, cash is 40.00; with 100 on card,
                // cash is 0 and only the card receipt is printed.
                if (!TryParse(CardBox.Text, out var card) || card <= 0)
                    throw new EldaRen.Core.EkoValidationException("Kart tutarını girin.");
                var remaining = RestaurantService.Remaining(_order);
                if (card > remaining) throw new EldaRen.Core.EkoValidationException("Kart tutarı kalanı aşamaz.");
                cash = Math.Round(remaining - card, 2);
                var cardDoc = await SendForAsync("CARD", card);
                if (cardDoc == null) return;
                await _service.AddPaymentAsync(_orderId, "CARD", card, _order.WaiterName ?? string.Empty, cardDoc.DocumentNo);
                if (cash > 0)
                {
                    var cashDoc = await SendForAsync("CASH", cash);
                    // If the cash receipt fails here, the card payment above is already recorded
                    // and the window stays open with the error shown.
                    if (cashDoc == null) return;
                    await _service.AddPaymentAsync(_orderId, "CASH", cash, _order.WaiterName ?? string.Empty, cashDoc.DocumentNo);
                }
            }
            else
            {
                // Labels map to service codes, and anything else is treated as CASH.
                var method = (MethodBox.SelectedItem as string) switch { "Kart" => "CARD", "Yemek Kartı" => "MEAL", _ => "CASH" };
                if (!TryParse(AmountBox.Text, out cash))
                    throw new EldaRen.Core.EkoValidationException("Tutar sayı olmalı.");
                var doc = await SendForAsync(method, cash);
                if (doc == null) return;
                await _service.AddPaymentAsync(_orderId, method, cash, _order.WaiterName ?? string.Empty, doc.DocumentNo);
            }
            // Set before refreshing so RefreshAsync does not start the close; the close is handled
            // below, where its result decides DialogResult.
            _autoClosed = true;
            await RefreshAsync();
            if (_order != null && RestaurantService.Remaining(_order) <= 0.01m)
            {
                // If the fiscal close fails, its error is shown and the window stays open.
                if (!await TryCloseAsync()) return;
                DialogResult = true;
            }
            else DialogResult = false;
            Close();
        }
        catch (EldaRen.Core.EkoValidationException ex) { Error.Text = ex.Message; }
        catch (Exception ex)
        {
            EldaRen.Infrastructure.FileLogger.Write("Restaurant", "pay-error", ex.ToString());
            Error.Text = "Ödeme alınamadı.";
        }
    }

    private async System.Threading.Tasks.Task<bool> TryCloseAsync()
    {
        if (_order == null) return false;
        var closed = await ResFiscalCloser.CloseAsync(_db, _service, _orderId, _order.WaiterName ?? string.Empty);
        if (!closed.Closed)
        {
            Error.Text = closed.Error;
            return false;
        }
        return true;
    }

    private async System.Threading.Tasks.Task<ResFiscalSender.SendResult?> SendForAsync(string method, decimal amount)
    {
        if (_order == null) return null;
        // DistributePayment yields (item, quantity) pairs. The receipt total is the rounded sum of
        // quantity × unit price, which can differ from the amount the caller then records.
        var dist = RestaurantService.DistributePayment(_order, amount);
        var lines = dist.Select(x => new ResFiscalSender.PayLine(
            x.Item1.ProductName, x.Item2, x.Item1.UnitPrice, x.Item1.ProductId, x.Item1.Note)).ToList();
        // No lines means the amount covers no item, so nothing is sent to the fiscal device.
        if (lines.Count == 0)
        {
            Error.Text = "Tutar hiçbir kalemi karşılamıyor.\nÖdeme kaydedilmedi.";
            return null;
        }
        var result = await ResFiscalProgress.SendAsync(this, _db, _order.OrderNo, _order.WaiterName, lines, method,
            Math.Round(lines.Sum(l => l.Qty * l.Price), 2));
        if (!result.Ok)
        {
            Error.Text = (result.Error ?? "Mali fiş yazılamadı.") + "\nÖdeme kaydedilmedi.";
            return null;
        }
        return result;
    }

    /// <summary>
    /// Tries the current culture without group separators first, then the invariant one, so both
    /// "12,50" and "12.50" are accepted; a grouped "1.250,00" is read last.
    /// </summary>
    private static bool TryParse(string? text, out decimal value)
        => decimal.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value)
           || decimal.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value)
           || decimal.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value);

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
