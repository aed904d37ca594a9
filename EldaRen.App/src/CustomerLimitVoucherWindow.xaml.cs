/*
 * Builds a new customer limit voucher. The user searches customers in a source grid, adds the
 * selected ones as LimitLine rows, sets each amount through a touch number dialog, and saves every
 * line in one CreateAsync call. _lines is bound to LineGrid, and its CollectionChanged event plus
 * explicit RefreshTotal calls keep the total text current. A successful save sets DialogResult to
 * true so that the opening window can reload its list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Bindable voucher line. Only Amount raises PropertyChanged, so the grid's amount cell updates
/// after Amount_Click edits it, while the other fields are set once when the line is added.
/// </summary>
public sealed class LimitLine : INotifyPropertyChanged
{
    public int CustomerId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    private decimal _amount;
    public decimal Amount { get => _amount; set { _amount = value; Changed(); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling property's name, here "Amount".
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public partial class CustomerLimitVoucherWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly string _username;
    private readonly CustomerService _customers;
    private readonly CustomerLimitService _limits;
    private readonly ObservableCollection<LimitLine> _lines = new();

    public CustomerLimitVoucherWindow(EkoDbContext db, string username)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _customers = new CustomerService(db);
        _limits = new CustomerLimitService(db);
        LineGrid.ItemsSource = _lines;
        // Fires on add and remove but not on Amount edits, which is why Amount_Click calls
        // RefreshTotal itself.
        _lines.CollectionChanged += (_, _) => RefreshTotal();
        Loaded += async (_, _) => await RefreshSourceAsync();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await RefreshSourceAsync();
    private async void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) await RefreshSourceAsync(); }
    private async Task RefreshSourceAsync()
    {
        // Asks for page 1 with 100 rows and passes true, the same value the customer list sends
        // when its active-only box is checked. On error the failure is only logged and the grid
        // keeps its previous rows.
        try { var page = await _customers.SearchAsync(SearchBox.Text, true, 1, 100); SourceGrid.ItemsSource = page.Items; }
        catch (Exception ex) { FileLogger.Write("Limit", "source-error", ex.ToString()); }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        foreach (CustomerRow row in SourceGrid.SelectedItems.OfType<CustomerRow>())
        {
            // A customer already on the voucher is skipped and keeps its existing amount.
            if (_lines.Any(l => l.CustomerId == row.Id)) continue;
            _lines.Add(new LimitLine { CustomerId = row.Id, Code = row.Code, Name = row.Name });
        }
        RefreshTotal();
    }

    /// <summary>
    /// Adds every currently selected source row, not only the one under the mouse.
    /// </summary>
    private void Source_DoubleClick(object sender, MouseButtonEventArgs e) => Add_Click(sender, e);

    private void Amount_Click(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is not LimitLine line) { MessageBox.Show("Önce sağ listeden bir satır seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var value = TouchNumberDialog.Ask(this, line.Name + " — limit tutarı", line.Amount, 2);
        if (value is null) return;
        // Zero or a negative amount leaves the line's previous amount unchanged.
        if (value.Value <= 0) { MessageBox.Show("Limit tutarı sıfırdan büyük olmalı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Rounds through MoneyCalculationService before storing. The setter raises PropertyChanged
        // so the grid cell updates.
        line.Amount = MoneyCalculationService.Round(value.Value);
        RefreshTotal();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (LineGrid.SelectedItem is LimitLine line) _lines.Remove(line);
        RefreshTotal();
    }

    /// <summary>
    /// Example: lines of 150 and 249.5 give "2 müşteri" with the total 399.50 formatted as N2 in
    /// the current culture.
    /// </summary>
    private void RefreshTotal() => TotalText.Text = _lines.Count == 0 ? "Satır yok" : $"{_lines.Count} müşteri • Toplam: {_lines.Sum(l => l.Amount):N2} TL";

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_lines.Count == 0) { MessageBox.Show("Fişe müşteri ekleyin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // New lines start with the decimal default of 0, so this catches lines the user never set.
        // Only the first such line is named in the message.
        var missing = _lines.Where(l => l.Amount <= 0).ToList();
        if (missing.Count > 0) { MessageBox.Show("Tutar girilmemiş satır var: " + missing[0].Name + " (Tutar Gir ile yazın).", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            // Sends the lines as (CustomerId, Amount) tuples along with the user and the note
            // text.
            var result = await _limits.CreateAsync(_lines.Select(l => (l.CustomerId, l.Amount)).ToList(), _username, NoteBox.Text);
            MessageBox.Show($"Limit fişi oluştu: {result.VoucherNo} ({result.TotalAmount:N2} TL).", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true; Close();
        }
        catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
        catch (Exception ex)
        {
            FileLogger.Write("Limit", "voucher-ui-error", ex.ToString());
            MessageBox.Show("Limit fişi kaydedilemedi. İşlem veritabanına yazılmadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
