/*
 * Manages kitchen printers and which printer each product goes to, working through
 * RestaurantService and listing products from ProductService. After every successful add, delete,
 * map or unmap, RefreshAsync reloads every list so the printer list, both pickers and the mapping
 * list stay in step. An EkoValidationException from a click handler is shown in an information
 * message box. A failure inside RefreshAsync is only written to the file log, and the lists keep
 * their previous contents.
 */
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// QuaveVel Eko: Mutfak ayarları — yazıcı tanımları (Windows yazıcı adı)
/// ve ürün→yazıcı eşleştirmesi.
/// </summary>
public partial class ResKitchenWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly RestaurantService _service;
    private readonly ProductService _products;

    public ResKitchenWindow(EkoDbContext db)
    {
        InitializeComponent();
        _db = db;
        _service = new RestaurantService(db);
        _products = new ProductService(db);

        // The window is fitted before the first load. Loading runs in the Loaded handler rather
        // than the constructor, so the constructor does not wait on it.
        Loaded += async (_, _) =>
        {
            WindowFitter.Fit(this, 60, 40);
            await RefreshAsync();
        };
    }

    private async Task RefreshAsync()
    {
        try
        {
            var printers = await _service.ListPrintersAsync();
            // One printer list feeds both the delete list and the mapping picker, so the two
            // always show the same printers.
            PrinterList.ItemsSource = printers;
            PrinterBox.ItemsSource = printers;
            var maps = await _service.ListPrinterMapsAsync();
            // Each mapping is shown as plain text, so MapList items are strings rather than
            // mapping objects. Unmapping therefore works from the product picker instead.
            MapList.ItemsSource = maps
                .Select(m => m.ProductName + " → " + m.PrinterName)
                .ToList();
            var catalog = await _products.SearchAsync(null, null, true, 1, 500);
            ProductBox.ItemsSource = catalog.Items;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "kitchen-ui-error", ex.ToString());
        }
    }

    private async void PrinterAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _service.SavePrinterAsync(0, PrinterName.Text, WindowsPrinter.Text);
            // The text fields are cleared only after a successful save, so rejected input stays on
            // screen for editing.
            PrinterName.Clear();
            WindowsPrinter.Clear();
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void PrinterDel_Click(object sender, RoutedEventArgs e)
    {
        if (PrinterList.SelectedItem is not ResPrinter printer)
        {
            return;
        }
        if (MessageBox.Show(printer.Name + " silinsin mi? (eşleşmeler de silinir)",
            "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _service.DeletePrinterAsync(printer.Id);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Map_Click(object sender, RoutedEventArgs e)
    {
        // Mapping needs both a product and a printer, and each missing selection gets its own
        // prompt.
        if (ProductBox.SelectedItem is not ProductRow product)
        {
            MessageBox.Show("Ürün seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (PrinterBox.SelectedItem is not ResPrinter printer)
        {
            MessageBox.Show("Yazıcı seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            await _service.MapProductAsync(product.Id, printer.Id);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void Unmap_Click(object sender, RoutedEventArgs e)
    {
        if (ProductBox.SelectedItem is not ProductRow product)
        {
            return;
        }

        try
        {
            // Passing null as the printer clears the product's mapping. Only a product selection
            // is needed, and with none selected the click does nothing.
            await _service.MapProductAsync(product.Id, null);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
