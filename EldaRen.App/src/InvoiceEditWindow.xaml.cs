/*
 * Backs the invoice editing dialog: it loads an existing invoice or starts a blank one, keeps an
 * observable list of line rows bound to the grid, and recomputes the totals panel after every
 * change to that list or its rows. Line values are changed through a number dialog rather than
 * inline cells. Direction decides which product price is used when a line is added. Saving hands
 * the header and lines to InvoiceService and sets DialogResult to true only on success, which is
 * the signal callers use to reload their lists.
 */
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Persistence;
using EldaRen.Infrastructure;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace EldaRen.App;

public partial class InvoiceEditWindow
{
    private readonly EkoDbContext _db;
    private readonly string _username;
    private readonly InvoiceService _service;
    private readonly ProductService _products;
    private readonly int _editId;
    private readonly ObservableCollection<InvoiceLineRow> _lines = [];
    private int _customerId;

    public InvoiceEditWindow(EkoDbContext db, string username, string direction, Invoice? existing)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new InvoiceService(db, new CustomerService(db));
        _products = new ProductService(db);
        Grid.ItemsSource = _lines;
        _lines.CollectionChanged += (_, _) => RefreshTotals();
        DirectionBox.ItemsSource = new[] { "Alış", "Satış" };
        // Any direction other than "PURCHASE" opens the window as a sales invoice.
        DirectionBox.SelectedItem = direction == "PURCHASE" ? "Alış" : "Satış";
        DateBox.SelectedDate = DateTime.Today;
        if (existing is not null)
        {
            _editId = existing.Id;
            // In edit mode the stored direction replaces the one passed in and is locked, so a
            // saved invoice cannot switch between purchase and sales.
            DirectionBox.SelectedItem = existing.Direction == "PURCHASE" ? "Alış" : "Satış";
            DirectionBox.IsEnabled = false;
            NumberBox.Text = existing.InvoiceNumber;
            DateBox.SelectedDate = existing.OccurredAt;
            DescriptionBox.Text = existing.Description ?? string.Empty;
            // Falls back to a numbered label when the customer navigation is not loaded, for
            // example "Müşteri #7".
            if (existing.CustomerId is int c) { _customerId = c; CustomerButton.Content = existing.Customer?.Name ?? $"Müşteri #{c}"; }
            // Rows are ordered by their stored line number so the grid shows, and Save sends back,
            // the lines in their saved order.
            foreach (var it in existing.Items.OrderBy(x => x.LineNumber))
                _lines.Add(new InvoiceLineRow
                {
                    ProductId = it.ProductId,
                    Name = it.ProductName,
                    TaxRate = it.TaxRate,
                    Quantity = it.Quantity,
                    UnitPrice = it.UnitPrice,
                    Discount = it.DiscountAmount
                });
        }
        RefreshTotals();
    }

    private void Customer_Click(object sender, RoutedEventArgs e)
    {
        var window = new CustomerPickWindow(_db) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _customerId = window.SelectedCustomerId;
            CustomerButton.Content = window.SelectedCustomerName;
        }
    }

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProductSearchWindow(_db, _username) { Owner = this };
        if (window.ShowDialog() != true) return;
        // Waits synchronously for the product lookup before the row is built; an unknown id adds
        // nothing.
        var product = _products.GetAsync(window.SelectedProductId).GetAwaiter().GetResult();
        if (product is null) return;
        var direction = Direction();
        // The price is copied when the line is added, so changing the direction afterwards does
        // not reprice existing lines.
        _lines.Add(new InvoiceLineRow
        {
            ProductId = product.Id,
            Name = product.Name,
            TaxRate = product.TaxRate,
            Quantity = 1,
            UnitPrice = direction == "PURCHASE" ? product.BuyPrice : product.SalePrice
        });
        RefreshTotals();
    }

    /// <summary>
    /// Anything other than "Alış", including no selection, counts as SALES.
    /// </summary>
    private string Direction() => DirectionBox.SelectedItem as string == "Alış" ? "PURCHASE" : "SALES";

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is InvoiceLineRow row) { _lines.Remove(row); RefreshTotals(); }
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            RemoveLine_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.F3)
        {
            AddProduct_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Grid_CellEdited(object? sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        // Deferred through the dispatcher because the edit-ending event fires before the edited
        // value is written to the row.
        Dispatcher.BeginInvoke(RefreshTotals);
    }

    private void Grid_BeginningEdit(object? sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
    {
        // Columns at display positions 1 to 3 (quantity, unit price, line discount) open the
        // number dialog, and the grid's own editor is cancelled. The mapping follows display
        // order, so reordering columns changes which value is edited.
        if (Grid.SelectedItem is not InvoiceLineRow line) return;
        if (e.Column.DisplayIndex is not (1 or 2 or 3)) return;
        e.Cancel = true;
        var (label, value) = e.Column.DisplayIndex switch
        {
            1 => ("Miktar", line.Quantity),
            2 => ("Birim fiyat", line.UnitPrice),
            _ => ("Satır iskontosu", line.Discount)
        };
        var result = TouchNumberDialog.Ask(this, label, value, 2);
        // A null or negative answer leaves the row unchanged. Zero is rejected only for quantity,
        // so a free line or a zero discount is allowed.
        if (result is null or < 0) return;
        if (e.Column.DisplayIndex == 1 && result == 0)
        {
            MessageBox.Show("Miktar sıfırdan büyük olmalı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Quantity is stored as entered, while price and discount are rounded to money precision.
        if (e.Column.DisplayIndex == 1) line.Quantity = result.Value;
        else if (e.Column.DisplayIndex == 2) line.UnitPrice = MoneyCalculationService.Round(result.Value);
        else line.Discount = MoneyCalculationService.Round(result.Value);
        // Changing a row's property does not raise CollectionChanged, so the totals are refreshed
        // here explicitly.
        RefreshTotals();
    }

    /// <summary>
    /// Non-positive quantities and negative prices or discounts count as zero. The subtotal is
    /// gross before discounts: two lines of 2 × 50 and 1 × 30 with a 10 discount show 130 subtotal
    /// and 10 discount, while tax and grand total come from CalculateCart. The tax detail groups
    /// lines by rate in ascending order, as in "%10: … • %20: …".
    /// </summary>
    private void RefreshTotals()
    {
        try
        {
            var rows = _lines.ToList();
            var cart = MoneyCalculationService.CalculateCart(rows.Select(l => new CartLine(
                l.Quantity > 0 ? l.Quantity : 0, l.UnitPrice >= 0 ? l.UnitPrice : 0, l.TaxRate, l.Discount >= 0 ? l.Discount : 0)), 0, 0);
            var sub = rows.Sum(l => (l.Quantity > 0 ? l.Quantity : 0) * (l.UnitPrice >= 0 ? l.UnitPrice : 0));
            var discount = rows.Sum(l => l.Discount >= 0 ? l.Discount : 0);
            SubText.Text = $"{sub:N2} TL";
            DiscountText.Text = $"{discount:N2} TL";
            TaxText.Text = $"{cart.TaxTotal:N2} TL";
            GrandText.Text = $"{cart.GrandTotal:N2} TL";
            var taxParts = rows.GroupBy(l => l.TaxRate).OrderBy(g => g.Key).Select(g =>
            {
                var gross = g.Sum(l => MoneyCalculationService.LineGross(l.Quantity > 0 ? l.Quantity : 0, l.UnitPrice >= 0 ? l.UnitPrice : 0, l.Discount >= 0 ? l.Discount : 0));
                return $"%{g.Key:0.##}: {MoneyCalculationService.ExtractTax(gross, g.Key):N2}";
            });
            TaxDetailText.Text = string.Join("  •  ", taxParts);
        }
        catch
        {
            GrandText.Text = "Hesaplanamadı";
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // A customer id of 0 means none has been picked.
        if (_customerId == 0)
        {
            MessageBox.Show("Müşteri seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // An _editId of 0 marks a new invoice. A missing date falls back to today, and line
            // values are sent as entered, without the clamping used for display.
            await _service.SaveAsync(new InvoiceSaveModel(
                            _editId,
                            Direction(),
                            NumberBox.Text,
                            DateBox.SelectedDate ?? DateTime.Today,
                            _customerId,
                            DescriptionBox.Text,
                            _lines.Select(l => new InvoiceLineInput(l.ProductId, l.Quantity, l.UnitPrice, l.Discount)).ToList()),
                _username);
            DialogResult = true;
            Close();
        }
        catch (EkoValidationException x)
        {
            MessageBox.Show(x.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception x)
        {
            FileLogger.Write("Invoice", "edit-save-error", x.ToString());
            MessageBox.Show("Fatura kaydedilemedi. Stok hareketi oluşmadan kayıt yazılmadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
