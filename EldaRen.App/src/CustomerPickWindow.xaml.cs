/*
 * Lets the user search customers and pick one, handing its id and name back to the caller. A
 * search runs when the window loads, then again on the search button or Enter, and each time the
 * grid is replaced with the results of CustomerService.SearchAsync. Choosing a customer copies the
 * selected row into the two public properties before the window closes, so the caller should read
 * them only after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using EldaRen.Application;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Cari seçim penceresi (perakende satışa cari atamak için).</summary>
public partial class CustomerPickWindow : Window
{
    private readonly CustomerService _service;

    /// <summary>
    /// Stays zero until a row is chosen, and is set only in Select_Click just before DialogResult
    /// becomes true.
    /// </summary>
    public int SelectedCustomerId { get; private set; }
    public string SelectedCustomerName { get; private set; } = string.Empty;

    public CustomerPickWindow(EkoDbContext db)
    {
        InitializeComponent();
        _service = new CustomerService(db);
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        TouchKeyboard.Open(this);
    }

    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // A failed search is only logged, so the grid keeps its previous items and the user
            // sees no message.
            var result = await _service.SearchAsync(SearchBox.Text, true, 1, 50);
            Grid.ItemsSource = result.Items;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Customer", "pick-error", ex.ToString());
        }
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, or with anything other than a CustomerRow, the user gets a prompt and
        // the window stays open with DialogResult unset.
        if (Grid.SelectedItem is not CustomerRow row)
        {
            MessageBox.Show("Lütfen bir müşteri seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedCustomerId = row.Id;
        SelectedCustomerName = row.Name;
        // Setting DialogResult to true is what makes the caller's ShowDialog return true.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// A double-click goes through the same path as the button, so a double-click with nothing
    /// selected shows the same prompt.
    /// </summary>
    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Select_Click(sender, e);
}
