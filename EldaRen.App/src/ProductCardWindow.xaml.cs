/*
 * Shows one stock card in a window, filling its boxes either from an existing Product or from the
 * defaults of a fresh ProductEditModel. On save it copies every box back into that same model and
 * hands it to ProductService.SaveAsync. The model is the state kept for the window's whole life:
 * the constructor fills it, the helper buttons read its Id, and Save_Click overwrites it from the
 * controls. Category, unit and group lists arrive asynchronously once the window has loaded, so
 * each list fill puts back whatever text its box already held.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;

namespace EldaRen.App;

/// <summary>Stok kartı: yeni ürün ekler ya da var olanı düzenler; kayıt ProductService.SaveAsync ile.</summary>
public partial class ProductCardWindow : Window
{
    /// <summary>
    /// Serves the code lists, the next-code and barcode helpers, the barcode check, the save and
    /// the price history window.
    /// </summary>
    private readonly ProductService _service;
    /// <summary>
    /// Id and Version live only here, not in any box, so they reach SaveAsync unchanged from the
    /// entity the card was opened with.
    /// </summary>
    private readonly ProductEditModel _model = new();
    /// <summary>
    /// Passed to SaveAsync with the model.
    /// </summary>
    private readonly string _username;

    public ProductCardWindow(ProductService service, Product? entity, string username)
    {
        InitializeComponent();
        _service = service;
        _username = username;
        // Save_Click parses TaxRateBox.Text rather than the selected item, so the rate that is
        // saved is whatever text the box holds.
        TaxRateBox.ItemsSource = new[] { "0", "1", "10", "20" };
        // A new card shows the model's defaults (20 percent tax, unit ADET, active).
        if (entity is not null)
        {
            _model.Id = entity.Id;
            // Version goes back with the save, so a card changed elsewhere meanwhile is refused.
            _model.Version = entity.Version;
            _model.CategoryId = entity.CategoryId;
            Code.Text = entity.Code;
            ProductName.Text = entity.Name;
            ShortName.Text = entity.ShortName;
            // Unit and tax go through the model instead of straight into their boxes, so the lines
            // after this block show them the same way for new and existing cards.
            _model.UnitCode = entity.UnitCode;
            _model.TaxRate = entity.TaxRate;
            Brand.Text = entity.Brand ?? string.Empty;
            MainGroup.Text = entity.MainGroup ?? string.Empty;
            SubGroup.Text = entity.SubGroup ?? string.Empty;
            SpecialCode1.Text = entity.SpecialCode1 ?? string.Empty;
            SpecialCode2.Text = entity.SpecialCode2 ?? string.Empty;
            SpecialCode3.Text = entity.SpecialCode3 ?? string.Empty;
            // The numeric fields also go through the model, so new and existing cards share one
            // formatting path below.
            _model.BuyPrice = entity.BuyPrice;
            _model.SalePrice = entity.SalePrice;
            _model.StockQuantity = entity.StockQuantity;
            _model.MinStock = entity.MinStock;
            _model.MaxStock = entity.MaxStock;
            _model.WeightGrams = entity.WeightGrams;
            // Only the first primary and the first non-primary barcode are shown; with none, each
            // box is left empty.
            PrimaryBarcode.Text = entity.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode ?? string.Empty;
            SecondaryBarcode.Text = entity.Barcodes.FirstOrDefault(b => !b.IsPrimary)?.Barcode ?? string.Empty;
            ImagePath.Text = entity.ImagePath ?? string.Empty;
            Description.Text = entity.Description ?? string.Empty;
            ActiveBox.IsChecked = entity.IsActive;
            IsLocalProduction.IsChecked = entity.IsLocalProduction;
            IsScaleProduct.IsChecked = entity.IsScaleProduct;
            IsWeighted.IsChecked = entity.IsWeighted;
            // Enabled only when editing, since the history window is opened with _model.Id.
            PriceHistoryButton.IsEnabled = true;
            Title = "Stok Kartı — " + entity.Code;
        }
        UnitBox.Text = _model.UnitCode;
        // Shows at most two decimals with no trailing zeros, so a rate of 20 shows as 20.
        TaxRateBox.Text = _model.TaxRate.ToString("0.##");
        // N2 writes group separators in the current culture. Under a comma-decimal culture 1234.5
        // becomes 1.234,50, which ParseNumber's first attempt rejects because of the dot.
        BuyPrice.Text = _model.BuyPrice.ToString("N2");
        SalePrice.Text = _model.SalePrice.ToString("N2");
        StockQuantity.Text = _model.StockQuantity.ToString("0.###");
        MinStock.Text = _model.MinStock.ToString("0.###");
        MaxStock.Text = _model.MaxStock.ToString("0.###");
        WeightGrams.Text = _model.WeightGrams.ToString("0.##");

        // Code lists load after the window shows; on failure the boxes stay editable and empty.
        Loaded += async (_, _) =>
        {
            try
            {
                var categories = await _service.ListCategoriesAsync();
                CategoryBox.ItemsSource = categories;
                // With no CategoryId, or an Id not in the list, nothing is selected, and
                // Save_Click then sends a null CategoryId.
                CategoryBox.SelectedItem = categories.FirstOrDefault(c => c.Id == _model.CategoryId);
                // Same keep-the-text step as FillKeepingText, done inline for the unit box.
                var unitText = UnitBox.Text;
                UnitBox.ItemsSource = (await _service.ListUnitsAsync()).Select(u => u.Code).ToList();
                UnitBox.Text = unitText;
                // Existing group and special-code values become suggestions while the typed text
                // is kept.
                var lists = await _service.DistinctGroupsAsync();
                FillKeepingText(MainGroup, lists.MainGroups);
                FillKeepingText(SubGroup, lists.SubGroups);
                FillKeepingText(SpecialCode1, lists.Code1);
                FillKeepingText(SpecialCode2, lists.Code2);
                FillKeepingText(SpecialCode3, lists.Code3);
            }
            catch (Exception ex)
            {
                FileLogger.Write("Stock", "card-lists-error", ex.Message);
            }
        };
    }

    /// <summary>Setting ItemsSource on an editable box clears its text, so the text is put back.</summary>
    private static void FillKeepingText(ComboBox box, System.Collections.Generic.List<string> items)
    {
        var text = box.Text;
        box.ItemsSource = items;
        box.Text = text;
    }

    private async void NextCode_Click(object sender, RoutedEventArgs e)
    {
        // The current text and the product Id go to the service, which returns the code to show.
        // Only EkoValidationException is handled here.
        try { Code.Text = await _service.NextCodeAsync(Code.Text, _model.Id); }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void GenerateBarcode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PrimaryBarcode.Text = await _service.GenerateBarcodeAsync(PrimaryBarcode.Text, _model.Id);
            // The new barcode replaces any barcode an earlier check warned about, so that warning
            // is cleared.
            BarcodeWarning.Text = string.Empty;
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Early warning only; SaveAsync refuses a barcode owned by another product anyway.</summary>
    private async void Barcode_LostFocus(object sender, RoutedEventArgs e)
    {
        // Both barcode boxes share this handler; the sender says which one was left.
        if (sender is not TextBox box) return;
        try
        {
            // One warning label serves both boxes, so the last checked box decides what it shows,
            // and an unused barcode clears it.
            BarcodeWarning.Text = await _service.BarcodeExistsAsync(box.Text, _model.Id)
                ? $"{box.Text.Trim()} başka bir üründe kayıtlı."
                : string.Empty;
        }
        catch (Exception ex) { FileLogger.Write("Stock", "barcode-check-error", ex.Message); }
    }

    /// <summary>The chosen picture is copied into the data folder's Images and stored by file name.</summary>
    private void PickImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Resim|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            Directory.CreateDirectory(AppPaths.ImagesDir);
            // A yyyyMMddHHmmss prefix keeps same-named pictures apart. The same file picked twice
            // within one second gets the same name, and overwrite replaces it.
            var name = $"{DateTime.Now:yyyyMMddHHmmss}-{Path.GetFileName(dialog.FileName)}";
            File.Copy(dialog.FileName, Path.Combine(AppPaths.ImagesDir, name), overwrite: true);
            // Setting the text raises ImagePath_TextChanged, which refreshes the preview.
            ImagePath.Text = name;
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "image-copy-error", ex.ToString());
            MessageBox.Show("Resim kopyalanamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// This also fires while the constructor fills an existing card, so its picture appears at
    /// once; the preview is 128 in the size ProductImageStore.Load takes.
    /// </summary>
    private void ImagePath_TextChanged(object sender, TextChangedEventArgs e) =>
        ImagePreview.Source = ProductImageStore.Load(ImagePath.Text, 128);

    private void PriceHistory_Click(object sender, RoutedEventArgs e) =>
        new ProductPriceHistoryWindow(_service, _model.Id, ProductName.Text) { Owner = this }.ShowDialog();

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Every field is read from the boxes before the single SaveAsync call. A number that
            // fails to parse stops here with a message, and nothing is written.
            _model.Code = Code.Text;
            _model.Name = ProductName.Text;
            _model.ShortName = ShortName.Text;
            // Null when no category is selected.
            _model.CategoryId = (CategoryBox.SelectedItem as Category)?.Id;
            _model.UnitCode = UnitBox.Text;
            // Parsed like the other numbers, so an empty tax box saves as 0.
            _model.TaxRate = ParseNumber(TaxRateBox.Text, "KDV oranı");
            _model.Brand = Brand.Text;
            _model.MainGroup = MainGroup.Text;
            _model.SubGroup = SubGroup.Text;
            _model.SpecialCode1 = SpecialCode1.Text;
            _model.SpecialCode2 = SpecialCode2.Text;
            _model.SpecialCode3 = SpecialCode3.Text;
            _model.BuyPrice = ParseNumber(BuyPrice.Text, "Alış fiyatı");
            _model.SalePrice = ParseNumber(SalePrice.Text, "Satış fiyatı");
            _model.StockQuantity = ParseNumber(StockQuantity.Text, "Stok miktarı");
            _model.MinStock = ParseNumber(MinStock.Text, "Asgari stok");
            _model.MaxStock = ParseNumber(MaxStock.Text, "Azami stok");
            _model.WeightGrams = ParseNumber(WeightGrams.Text, "Gramaj");
            _model.PrimaryBarcode = PrimaryBarcode.Text;
            _model.SecondaryBarcode = SecondaryBarcode.Text;
            _model.ImagePath = ImagePath.Text;
            _model.Description = Description.Text;
            // IsChecked is nullable; an indeterminate box counts as false.
            _model.IsActive = ActiveBox.IsChecked == true;
            _model.IsLocalProduction = IsLocalProduction.IsChecked == true;
            _model.IsScaleProduct = IsScaleProduct.IsChecked == true;
            _model.IsWeighted = IsWeighted.IsChecked == true;
            await _service.SaveAsync(_model, _username);
            // DialogResult is set only after a successful save; on any error the input stays.
            DialogResult = true;
            Close();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "card-save-error", ex.ToString());
            // Unexpected errors are logged in full, and the user gets only a general message.
            MessageBox.Show("Kayıt sırasında bir hata oluştu. İşlem veritabanına yazılmadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The current culture without group separators is tried first, then the invariant one, then
    /// the grouped current culture, as on the customer card. An empty box counts as 0.
    /// </summary>
    private static decimal ParseNumber(string text, string label)
    {
        // For example, a blank MaxStock box saves as 0 instead of failing.
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        // AllowThousands is left off on the first try. Under a comma-decimal culture a dot would
        // otherwise be taken as a group separator, turning 12.5 into 125. Instead, 12.5 fails the
        // first try and reads as 12.5 under the invariant culture.
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var value)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
            return value;
        // The label names the field in the message.
        throw new EkoValidationException(label + " sayı olmalı.");
    }

    /// <summary>
    /// DialogResult stays unset, so the caller's ShowDialog does not return true.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
