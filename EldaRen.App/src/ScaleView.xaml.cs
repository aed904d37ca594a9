/*
 * Drives a settings screen for a weighing scale with three parts: serial connection settings,
 * file-export settings, and a grid of scale products with their PLU numbers. The constructor fills
 * the pickers, shows the stored settings and defers loading the grid until the control is loaded.
 * Each save handler reloads the stored settings and replaces only its own section's fields, so the
 * serial and file sections do not overwrite each other. Export writes the products that have a
 * barcode to a file, marks those products as sent and reloads the grid. Failures are logged
 * through FileLogger and reported in status text or a message box.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Grid row for one scale product. Only Plu raises PropertyChanged; the other values are set once
/// when RefreshPluAsync builds the row.
/// </summary>
public sealed class PluRow : INotifyPropertyChanged
{
    private int _plu;
    public int ProductId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int Plu
    {
        get => _plu;
        set { _plu = value; Changed(nameof(Plu)); }
    }
    public DateTime? LastSentAt { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string n) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public partial class ScaleView : UserControl
{
    private readonly EkoDbContext _db;
    private readonly ProductService _products;
    /// <summary>
    /// Bound once as the grid's ItemsSource and refilled in place by RefreshPluAsync, so the grid
    /// always shows this same collection.
    /// </summary>
    private readonly ObservableCollection<PluRow> _plus = [];
    public ScaleView(EkoDbContext db)
    {
        InitializeComponent();
        _db = db;
        _products = new ProductService(db);
        PluGrid.ItemsSource = _plus;
        BrandBox.ItemsSource = ScaleBrands.All;
        // The rates are boxed ints, which the "is int b" checks in ReadSerial and Save_Click rely
        // on; any other selection falls back to 9600.
        BaudBox.ItemsSource = new[] { 4800, 9600, 19200, 38400 };
        FormatBox.ItemsSource = ScaleFileFormats.All;
        RefreshPorts();
        var current = ScaleSettingsStore.Load();
        BrandBox.SelectedItem = current.Brand;
        BaudBox.SelectedItem = current.BaudRate;
        PortBox.SelectedItem = current.PortName;
        // A saved port that is not currently present is added to the list, so the stored value
        // stays visible and is not lost on the next save.
        if (PortBox.SelectedItem is null && !string.IsNullOrEmpty(current.PortName))
        {
            PortBox.Items.Add(current.PortName);
            PortBox.SelectedItem = current.PortName;
        }
        EnabledBox.IsChecked = current.Enabled;
        FileBrandBox.Text = current.FileBrand;
        FormatBox.SelectedItem = current.FileFormat;
        PathBox.Text = current.FilePath;
        // The grid is filled from the Loaded handler, so it is reloaded on every Loaded event, not
        // once per instance.
        Loaded += async (_, _) => await RefreshPluAsync();
    }
    private void RefreshPorts()
    {
        // Captured before Clear, because clearing the items resets the selection.
        var previous = PortBox.SelectedItem as string;
        PortBox.Items.Clear();
        try
        {
            foreach (var port in SerialPort.GetPortNames().OrderBy(x => x))
                PortBox.Items.Add(port);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Scale", "ports-error", ex.Message);
        }
        // If the previous port is gone, the first port is selected instead; with no ports found,
        // nothing is selected and ReadSerial passes an empty port name.
        if (previous is not null && PortBox.Items.Contains(previous))
            PortBox.SelectedItem = previous;
        else if (PortBox.Items.Count > 0)
            PortBox.SelectedIndex = 0;
    }
    /// <summary>
    /// Built from the current picker values, not the stored settings, so Test and Read use choices
    /// that have not been saved yet; the fallbacks match those in Save_Click.
    /// </summary>
    private ScaleConnectionSettings ReadSerial() => new(
        "SERIAL",
        PortBox.SelectedItem as string ?? string.Empty,
        BaudBox.SelectedItem is int b ? b : 9600,
        BrandBox.SelectedItem as string ?? "CAS ER JR");
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Loading first keeps the stored file-export fields, and the with expression replaces only
        // the connection fields.
        var settings = ScaleSettingsStore.Load() with
        {
            Enabled = EnabledBox.IsChecked == true,
            Brand = BrandBox.SelectedItem as string ?? "CAS ER JR",
            PortName = PortBox.SelectedItem as string ?? string.Empty,
            BaudRate = BaudBox.SelectedItem is int b ? b : 9600
        };
        ScaleSettingsStore.Save(settings);
        SerialStatus.Text = "Terazi bağlantı ayarları kaydedildi.";
    }
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SerialStatus.Text = "Test ediliyor...";
            // A new driver is created for each click and disposed when the try block ends.
            using var driver = new SerialScaleService();
            await driver.TestConnectionAsync(ReadSerial());
            SerialStatus.Text = "Bağlantı başarılı: teraziden veri alındı.";
        }
        catch (Exception ex)
        {
            FileLogger.Write("Scale", "test-error", ex.ToString());
            SerialStatus.Text = "Bağlantı kurulamadı: " + ex.Message;
        }
    }
    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            WeightText.Text = "...";
            using var driver = new SerialScaleService();
            var weight = await driver.ReadStableWeightAsync(ReadSerial());
            // A null result means no stable weight was read. Up to three decimals are shown, so
            // 1.25 shows as "1.25 kg" and 2 shows as "2 kg".
            WeightText.Text = weight is null ? "okunamadı" : $"{weight:0.###} kg";
        }
        catch (Exception ex)
        {
            FileLogger.Write("Scale", "read-error", ex.ToString());
            WeightText.Text = "hata";
            SerialStatus.Text = "Okuma hatası: " + ex.Message;
        }
    }
    private void DefaultPath_Click(object sender, RoutedEventArgs e)
    {
        var format = FormatBox.SelectedItem as string ?? "TRZ";
        PathBox.Text = ScaleFileExporter.DefaultPath(format);
    }
    private void FileSave_Click(object sender, RoutedEventArgs e)
    {
        var settings = ScaleSettingsStore.Load() with
        {
            FileBrand = string.IsNullOrWhiteSpace(FileBrandBox.Text) ? "Genel" : FileBrandBox.Text.Trim(),
            FileFormat = FormatBox.SelectedItem as string ?? "TRZ",
            FilePath = PathBox.Text.Trim()
        };
        ScaleSettingsStore.Save(settings);
        FileStatus.Text = "Terazi tanımı kaydedildi.";
    }
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var products = await _products.ListScaleProductsAsync();
            // Products without a barcode are left out of the file; their codes are kept for the
            // status message and to exclude them from the sent mark.
            var missingBarcode = products
                .Where(r => string.IsNullOrWhiteSpace(r.Barcode))
                .Select(r => r.Code)
                .ToList();
            var lines = products
                .Where(r => !string.IsNullOrWhiteSpace(r.Barcode))
                .Select(r => new ScaleFileExporter.ExportLine(
                    r.Barcode, r.ScaleName, r.Price, r.UnitCode, r.Plu))
                .ToList();
            var settings = ScaleSettingsStore.Load();
            var path = ScaleFileExporter.Export(lines, settings);
            // Only the products written to the file are marked as sent.
            await _products.MarkScaleSentAsync(products.Where(r => !missingBarcode.Contains(r.Code)).Select(r => r.ProductId));
            await RefreshPluAsync();
            // At most ten skipped codes are listed; with 12 skipped, the message shows the count
            // 12 and the first 10 codes.
            FileStatus.Text = $"{lines.Count} ürün yazıldı: {path}" +
                (missingBarcode.Count > 0
                    ? $"\nBarkodsuz atlandı ({missingBarcode.Count}): {string.Join(", ", missingBarcode.Take(10))}"
                    : string.Empty);
            FileLogger.Write("Scale", "export", $"{lines.Count} ürün → {path}");
        }
        catch (Exception ex)
        {
            FileLogger.Write("Scale", "export-error", ex.ToString());
            // Any failure, including one after the file was written, shows this same message; the
            // details go only to the log.
            FileStatus.Text = "Dosya hazırlanamadı. Yolu ve yazma iznini kontrol edin.";
        }
    }
    private async void PluRefresh_Click(object sender, RoutedEventArgs e) =>
        await RefreshPluAsync();
    private async Task RefreshPluAsync()
    {
        try
        {
            // The grid is cleared before the query, so if loading fails the grid stays empty and
            // the error is only logged.
            _plus.Clear();
            foreach (var row in await _products.ListScaleProductsAsync())
            {
                _plus.Add(new PluRow
                {
                    ProductId = row.ProductId,
                    Code = row.Code,
                    Name = row.Name,
                    Barcode = row.Barcode,
                    Price = row.Price,
                    Plu = row.Plu,
                    LastSentAt = row.LastSentAt
                });
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Scale", "plu-list-error", ex.ToString());
        }
    }
    private async void PluSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Pushes a pending cell edit into its row, so a PLU still being typed is saved too.
            PluGrid.CommitEdit();
            // Every row is saved one at a time, changed or not. An exception stops the loop with
            // earlier rows already saved and skips the refresh.
            foreach (var row in _plus)
                await _products.SavePluAsync(row.ProductId, row.Plu);
            await RefreshPluAsync();
            FileStatus.Text = "PLU numaraları kaydedildi.";
        }
        catch (EkoValidationException ex)
        {
            // Validation failures show their own message as information; other failures are logged
            // and shown as a generic warning.
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Scale", "plu-save-error", ex.ToString());
            MessageBox.Show("PLU kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
