/*
 * Collects how a sale total is paid. A cart discount, given as a percent or a lira amount, lowers
 * the grand total to a payable amount, which is split among cash, card, other, a customer limit
 * balance and the tendered cash. Each click handler reads a number from TouchNumberDialog into a
 * field, rebalances the split through Balance (the limit handler recomputes cash itself), then
 * Refresh redraws the labels and shows change or the amount still open. On OK the split is checked
 * and turned into PaymentInput entries; the caller reads Payments, CartDiscount and the discount
 * inputs once DialogResult is true.
 */
using System;
using System.Collections.Generic;
using EldaRen.Application;
using EldaRen.Core;

namespace EldaRen.App;

public partial class PaymentWindow
{
    /// <summary>
    /// Grand total before discount; it is the base for both the percent and the amount discount and
    /// the cap on an amount discount.
    /// </summary>
    private readonly decimal _grand;
    /// <summary>
    /// When true, an unpaid remainder is accepted and booked as a VERESIYE entry instead of
    /// blocking OK.
    /// </summary>
    private readonly bool _customerSet;
    /// <summary>
    /// Available limit, rounded and never negative; a value of zero hides the limit panel and makes
    /// Limit_Click do nothing.
    /// </summary>
    private readonly decimal _limitBalance;
    private bool _discountIsPercent = true;   // varsayılan: yüzde girişi
    private decimal _discountValue;
    /// <summary>
    /// Which box was edited last. Balance keeps the card fixed only for "card"; any other value
    /// keeps cash fixed and lets card absorb the difference.
    /// </summary>
    private string _lastBox = "cash";

    /// <summary>
    /// _given is the money handed over, kept apart from _cash so that change can be shown; the
    /// other four are the split of the payable amount.
    /// </summary>
    private decimal _cash, _card, _other, _given, _limit;

    /// <summary>Bu pencere kapanırken uygulanan indirim tutarı (₺).</summary>
    public decimal CartDiscount { get; private set; }

    /// <summary>İndirimin girildiği biçim (% ya da ₺).</summary>
    public bool DiscountIsPercent => _discountIsPercent;

    /// <summary>İndirimin girilen değeri (yüzde ya da tutar).</summary>
    public decimal DiscountInput => _discountValue;
    /// <summary>
    /// Stays empty unless Ok_Click succeeds, so a cancelled window yields no payments.
    /// </summary>
    public List<PaymentInput> Payments { get; private set; } = new();

    public PaymentWindow(decimal grandTotal, bool customerSet, string? presetMethod = null,
        decimal initialDiscount = 0m, bool initialIsPercent = true, decimal limitBalance = 0m)
    {
        InitializeComponent();
        _grand = grandTotal;
        _customerSet = customerSet;
        // A negative limit balance is treated as zero, which keeps the limit option hidden.
        _limitBalance = MoneyCalculationService.Round(Math.Max(0, limitBalance));
        GrandText.Text = $"{grandTotal:N2} TL";
        _discountIsPercent = initialIsPercent;
        // The incoming discount is clamped the same way DiscValue_Click clamps it, so a preset
        // can't exceed 100% or the grand total.
        _discountValue = initialIsPercent
            ? Math.Clamp(initialDiscount, 0, 100)
            : Math.Clamp(initialDiscount, 0, grandTotal);

        // The preset fills one box with the whole payable amount. For LIMIT with balance 50 and
        // payable 120, limit becomes 50 while cash and card stay 0, so Refresh shows 70 remaining.
        if (presetMethod == "CARD")
        {
            _card = Payable();
            _lastBox = "card";
        }
        else if (presetMethod == "LIMIT" && _limitBalance > 0)
        {
            _limit = MoneyCalculationService.Round(Math.Min(Payable(), _limitBalance));
            _lastBox = "cash";
        }
        else
        {
            _cash = Payable();
            _lastBox = "cash";
        }

        if (_limitBalance > 0)
            LimitPanel.Visibility = System.Windows.Visibility.Visible;

        UpdateDiscUi();
        Refresh();
    }

    /// <summary>
    /// Example: grand 250 at 10% gives 25.00, payable 225; in amount mode 300 is capped at 250,
    /// giving payable 0.
    /// </summary>
    private decimal DiscountAmount()
        => _discountIsPercent
            ? MoneyCalculationService.Round(_grand * Math.Clamp(_discountValue, 0, 100) / 100m)
            : MoneyCalculationService.Round(Math.Clamp(_discountValue, 0, _grand));

    private decimal Payable() => MoneyCalculationService.Round(_grand - DiscountAmount());

    // İndirim tipi (% / ₺) değişince girilen değer sıfırlanır
    private void DiscType_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string tag }) return;
        // Any tag other than "%" selects the lira amount mode.
        _discountIsPercent = tag == "%";
        // The old value is dropped because a percent figure would be meaningless as an amount and
        // the reverse.
        _discountValue = 0;
        // A new discount changes the payable amount, so Balance trims the limit and redistributes
        // cash and card before redrawing.
        UpdateDiscUi(); Balance(); Refresh();
    }

    private void DiscValue_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The upper bound follows the current mode: 100 for a percent, the grand total for an
        // amount.
        decimal ust = _discountIsPercent ? 100m : _grand;
        var val = TouchNumberDialog.Ask(this, _discountIsPercent ? "İndirim (%)" : "İndirim (TL)", _discountValue, 2);
        if (val == null) return;
        _discountValue = Math.Clamp(val.Value, 0, ust);
        UpdateDiscUi(); Balance(); Refresh();
    }

    private void DiscClear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _discountValue = 0;
        UpdateDiscUi(); Balance(); Refresh();
    }

    private void UpdateDiscUi()
    {
        // seçili tip belirgin, diğeri soluk; değer düğmenin içindedir
        DiscPercentButton.Opacity = _discountIsPercent ? 1.0 : 0.55;
        DiscAmountButton.Opacity = _discountIsPercent ? 0.55 : 1.0;
        DiscValueBox.Content = _discountIsPercent ? $"%{_discountValue:0.##}" : $"{_discountValue:N2}";
        PayableText.Text = DiscountAmount() > 0
            ? $"İndirim: {DiscountAmount():N2} TL   •   Ödenecek: {Payable():N2} TL"
            : $"Ödenecek: {Payable():N2} TL";
    }

    private void Cash_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var val = TouchNumberDialog.Ask(this, "Nakit", _cash, 2);
        if (val == null) return;
        // Negative entries are floored at zero; values above the payable amount are kept, and
        // Refresh caps the applied cash instead.
        _cash = Math.Max(0, val.Value);
        _lastBox = "cash";
        // Verilen para yeni nakitten küçükse nakde eşitlenir
        if (_given < _cash) _given = _cash;
        Balance();
        Refresh();
    }

    private void Card_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var val = TouchNumberDialog.Ask(this, "Kredi kartı", _card, 2);
        if (val == null) return;
        // The card becomes the fixed box, and Balance sets cash to whatever remains; a card larger
        // than what is left is cut down.
        _card = Math.Max(0, val.Value);
        _lastBox = "card";
        Balance();
        Refresh();
    }

    private void Other_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var val = TouchNumberDialog.Ask(this, "Diğer ödeme", _other, 2);
        if (val == null) return;
        _other = Math.Max(0, val.Value);
        // Marking "other" makes Balance keep cash fixed and adjust card. Example: payable 100,
        // cash 60, other entered 20 gives card 20.
        _lastBox = "other";
        Balance();
        Refresh();
    }

    /// <summary>
    /// The limit is reduced if a larger discount shrank the payable. The box edited last stays
    /// fixed and the other of cash/card takes the rest. Example: payable 100, other 10, limit 20,
    /// card entered 30 gives cash 40. A fixed card above what is left is reduced to it, as the
    /// limit is; other is never adjusted here.
    /// </summary>
    private void Balance()
    {
        decimal payable = Payable();
        // The limit can't exceed a payable that a larger discount has shrunk.
        if (_limit > payable) _limit = payable;
        decimal b = Math.Max(0, payable - _other - _limit);
        if (_lastBox == "card")
        {
            if (_card > b) _card = b;
            _cash = MoneyCalculationService.Round(Math.Max(0, b - _card));
        }
        else
            _card = MoneyCalculationService.Round(Math.Max(0, b - _cash));
    }

    private void Limit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_limitBalance <= 0) return;
        var val = TouchNumberDialog.Ask(this, $"Limit (kalan {_limitBalance:N2})", _limit, 2);
        if (val == null) return;
        _limit = MoneyCalculationService.Round(Math.Clamp(val.Value, 0, _limitBalance));
        _lastBox = "cash";
        // Cash takes the rest here without Balance. Example: payable 100, card 30, limit entered
        // 20 gives cash 50.
        _cash = MoneyCalculationService.Round(Math.Max(0, Payable() - _other - _limit - _card));
        if (_given < _cash) _given = _cash;
        Refresh();
    }

    private void Given_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var val = TouchNumberDialog.Ask(this, "Verilen para", _given, 2);
        if (val == null) return;
        _given = Math.Max(0, val.Value);
        Refresh();
    }

    private void Refresh()
    {
        UpdateDiscUi();
        CashBox.Content = $"{_cash:N2}";
        CardBox.Content = $"{_card:N2}";
        OtherBox.Content = $"{_other:N2}";
        GivenBox.Content = $"{_given:N2}";
        if (_limitBalance > 0)
        {
            LimitBox.Content = $"{_limit:N2}";
            LimitInfo.Text = $"Kalan: {_limitBalance:N2} TL";
        }
        decimal payable = Payable();
        // Cash counts only up to what card, other and limit leave open. Example: payable 100, cash
        // entered 150 gives card 0, applied cash 100 and, with 150 given, change 50.
        decimal open = Math.Max(0, payable - _card - _other - _limit);
        decimal cash = Math.Min(_cash, open);
        decimal applied = _card + _other + _limit + cash;
        decimal remaining = MoneyCalculationService.Round(payable - applied);

        InfoText.Text = $"Nakit uygulanan: {cash:N2} TL" + (_customerSet ? "   •   Eksik kalırsa veresiye yazılır." : "");
        // Half a cent of tolerance treats rounding leftovers as fully paid.
        if (remaining <= 0.005m)
        {
            // Change is measured against the applied cash, as Ok_Click books it.
            decimal change = MoneyCalculationService.Round(Math.Max(0, _given - cash));
            StateText.Text = $"Para üstü: {change:N2} TL";
        }
        else
        {
            StateText.Text = _customerSet ? $"Kalan {remaining:N2} TL veresiyeye yazılacak." : $"Kalan: {remaining:N2} TL";
        }
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        decimal payable = Payable();
        decimal open = Math.Max(0, payable - _card - _other - _limit);
        // The same capped cash as Refresh, so what is booked matches what was shown.
        decimal cash = MoneyCalculationService.Round(Math.Min(_cash, open));
        decimal applied = MoneyCalculationService.Round(_card + _other + _limit + cash);

        // Checks run in this order, and each failure shows a message and keeps the window open.
        if (applied <= 0m)
        {
            System.Windows.MessageBox.Show("Ödeme girilmedi.", "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (_limit - 0.005m > _limitBalance)
        {
            System.Windows.MessageBox.Show($"Limit yetersiz. Kalan: {_limitBalance:N2} TL.", "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // A zero given amount skips this check; the cash entry then records the applied cash as
        // given.
        if (_given > 0 && _given + 0.005m < cash)
        {
            System.Windows.MessageBox.Show("Verilen para, nakit tutardan küçük olamaz.", "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        decimal remaining = MoneyCalculationService.Round(payable - applied);
        // A shortfall is refused only when no customer is set; otherwise it becomes the VERESIYE
        // entry below.
        if (remaining > 0.005m && !_customerSet)
        {
            System.Windows.MessageBox.Show(
                $"Ödeme yetersiz. Kalan: {remaining:N2} TL (müşteri seçilirse veresiye yazılabilir).", "QuaveVel Eko",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        CartDiscount = DiscountAmount();
        // A fresh list holds only the nonzero amounts. Card, other and limit record their own
        // amount as received, and cash records the tendered money.
        Payments = new List<PaymentInput>();
        if (cash > 0)
        {
            decimal given = _given > 0 ? _given : cash;
            Payments.Add(new PaymentInput("CASH", cash, given));
        }
        if (_card > 0) Payments.Add(new PaymentInput("CARD", _card, _card));
        if (_other > 0) Payments.Add(new PaymentInput("OTHER", _other, _other));
        if (_limit > 0) Payments.Add(new PaymentInput("LIMIT", _limit, _limit));
        // eksik kalan tutar müşteri seçiliyse veresiye olarak, alınan 0 ile yazılır
        if (remaining > 0.005m && _customerSet) Payments.Add(new PaymentInput("VERESIYE", remaining, 0.00m));

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
