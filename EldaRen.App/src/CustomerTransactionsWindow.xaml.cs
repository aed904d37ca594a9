/*
 * Shows the customer transactions returned by ListTransactionsAsync with a limit of 200, along
 * with debt, credit and balance totals computed from that list. The service is passed in by the
 * caller rather than built from a DbContext. A failed load is logged, a warning is shown and the
 * window closes.
 */
using System.Windows;
using EldaRen.Application;
using EldaRen.Infrastructure;

namespace EldaRen.App;

/// <summary>Read-only list of a customer's recent debit/credit movements with totals.</summary>
public partial class CustomerTransactionsWindow : Window
{
    private readonly CustomerService _service;
    private readonly int _customerId;

    public CustomerTransactionsWindow(CustomerService service, int customerId, string customerName)
    {
        InitializeComponent();
        _service = service;
        _customerId = customerId;
        Title.Text = customerName;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            var txs = await _service.ListTransactionsAsync(_customerId, 200);
            Grid.ItemsSource = txs;
            // The totals cover only the rows fetched under the limit of 200, so they can differ
            // from the statement's closing balance. Directions other than BORC and ALACAK count
            // toward neither total.
            var debt = txs.Where(x => x.Direction == "BORC").Sum(x => x.Amount);
            var credit = txs.Where(x => x.Direction == "ALACAK").Sum(x => x.Amount);
            Summary.Text = $"Borç: {debt:N2} • Alacak: {credit:N2} • Bakiye: {debt - credit:N2}";
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "moves-error", ex.ToString());
            MessageBox.Show("Hareketler alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }
    }
}
