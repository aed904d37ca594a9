/*
 * Screen that gathers products into a label list and previews or prints them with the selected
 * design. Products come in by scanning a barcode, by single search or by multi-pick, and all three
 * go through AddRow. AddRow raises the copy count of a product already listed instead of adding a
 * second row. Expand turns the rows into one item–design pair per copy. Preview renders the first
 * 50 of these, and Print sends each one to the printer separately. Errors are written to
 * FileLogger, and some are also shown to the user.
 */
using System.Collections.ObjectModel;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class LabelPrintView : UserControl
{
    private readonly EkoDbContext _db;
    private readonly ProductService _products;
    /// <summary>
    /// Source of the grid and the only list that Expand, preview and print read.
    /// </summary>
    private readonly ObservableCollection<LabelRow> _rows = new();

    public LabelPrintView(EkoDbContext db)
    {
        InitializeComponent();
        _db = db;
        _products = new ProductService(db);
        Grid.ItemsSource = _rows;

        ReloadDesigns();
        try
        {
            // Lists printers by full name in alphabetical order and preselects the first. If
            // listing fails, the error is logged, the box stays empty, and printing uses the
            // dialog's default queue.
            var server = new LocalPrintServer();
            PrinterBox.ItemsSource = server.GetPrintQueues().Select(q => q.FullName).OrderBy(n => n).ToList();
            PrinterBox.SelectedIndex = 0;
        }
        catch (Exception ex) { FileLogger.Write("Printer", "enum-error", ex.Message); }

        Loaded += (_, _) => BarcodeBox.Focus();
    }

    // ---- Tasarımlar ----
    private void ReloadDesigns(string? select = null)
    {
        var designs = LabelDesignStore.Load();
        DesignBox.ItemsSource = designs;
        // With no name to select, only a design with an empty name matches. If nothing matches,
        // the first design is selected, or -1 when there are none.
        var idx = designs.FindIndex(d => d.Name == (select ?? string.Empty));
        DesignBox.SelectedIndex = idx >= 0 ? idx : (designs.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// Falls back from the selected design to the first stored design, then to a built-in 50 × 30
    /// mm design, so a design is always returned.
    /// </summary>
    private LabelDesign CurrentDesign()
        => DesignBox.SelectedItem as LabelDesign
           ?? LabelDesignStore.Load().FirstOrDefault()
           ?? LabelDesign.Default("50 x 30 mm", 50, 30);

    private void Design_Changed(object sender, SelectionChangedEventArgs e) => Preview_Click(sender, e);

    private void Design_Click(object sender, RoutedEventArgs e)
    {
        var sel = DesignBox.SelectedItem as LabelDesign;
        var win = new LabelDesignerWindow(sel?.Name) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        // The list is reloaded from the store after the designer closes, and the design is
        // selected again by name.
        ReloadDesigns((DesignBox.SelectedItem as LabelDesign)?.Name);
    }

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        BarcodeBox.Focus();
        TouchKeyboard.Open(Window.GetWindow(this));
    }

    // ---- Ürün ekleme ----
    private async void Barcode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) { return; }
        var code = BarcodeBox.Text.Trim();
        // The box is cleared before the lookup so the next scan starts empty, even if this barcode
        // is not found.
        BarcodeBox.Clear();
        if (code.Length == 0) { return; }
        var p = await _products.FindByBarcodeAsync(code);
        if (p is null)
        {
            MessageBox.Show("Ürün bulunamadı: " + code, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The product's primary barcode is used when it has one, so scanning a secondary barcode
        // still prints the primary; otherwise the scanned code is used.
        AddRow(p, p.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode ?? code);
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProductSearchWindow(_db, "") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) { return; }
        // Waits for the lookup synchronously. If the product has no primary barcode, its product
        // code is used as the barcode text.
        var p = _products.GetAsync(win.SelectedProductId).GetAwaiter().GetResult();
        if (p is not null)
        {
            AddRow(p, p.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode ?? p.Code);
        }
        BarcodeBox.Focus();
    }

    // Arama + Çoklu seç. Önce kullanıcı birden fazla ürünü işaretler,
    // sonra bu buton hepsini tek seferde etikete döker.
    private async void BulkAdd_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProductMultiPickWindow(_db, "") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true || win.PickedIds.Count == 0) { return; }
        var added = 0;
        // A product that fails to load is logged and skipped, so the remaining picks are still
        // added. added counts products whose row was added or whose copies were raised.
        foreach (var id in win.PickedIds.Distinct())
        {
            try
            {
                var p = await _products.GetAsync(id);
                if (p is null) { continue; }
                AddRow(p, p.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode ?? p.Code);
                added++;
            }
            catch (Exception ex)
            {
                FileLogger.Write("Printer", "bulk-add-error", ex.ToString());
            }
        }
        BarcodeBox.Focus();
        FileLogger.Write("Printer", "bulk-add", $"{added} ürün listeye aktarıldı.");
    }

    private void AddRow(Product p, string barcode)
    {
        // Rows are matched by ProductId. A repeated product adds one copy, up to 999, and keeps
        // the barcode from its first addition.
        var existing = _rows.FirstOrDefault(r => r.ProductId == p.Id);
        if (existing != null) { existing.Copies += 1; return; }
        // Copies the product's values at the time it is added, so later product edits do not reach
        // rows already in the list.
        _rows.Add(new LabelRow
        {
            ProductId = p.Id,
            Name = p.ShortName,
            Barcode = barcode,
            Code = p.Code,
            UnitCode = p.UnitCode,
            Price = p.SalePrice,
            TaxRate = p.TaxRate,
            WeightGrams = p.WeightGrams,
            IsLocalProduction = p.IsLocalProduction
        });
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is LabelRow r) { _rows.Remove(r); }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _rows.Clear();
        // Also clears the preview, which would otherwise keep showing the removed labels.
        PreviewHost.Children.Clear();
    }

    // ---- Önizleme / Yazdırma ----
    private List<(LabelItem Item, LabelDesign Design)> Expand()
    {
        // Every label uses the one design selected now. Each LabelItem is repeated once per copy,
        // so rows with 3 and 2 copies give 5 entries.
        var design = CurrentDesign();
        var list = new List<(LabelItem, LabelDesign)>();
        foreach (var r in _rows)
        {
            var item = new LabelItem(r.ProductId, r.Name, r.Barcode, r.Code,
                                     r.UnitCode, r.Price, r.TaxRate, 1, r.WeightGrams, r.IsLocalProduction);
            for (var i = 0; i < r.Copies; i++) { list.Add((item, design)); }
        }
        return list;
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PreviewHost.Children.Clear();
            // Only the preview is capped at 50; printing uses the full list.
            foreach (var (item, design) in Expand().Take(50)) // performans: önizleme en fazla 50
            {
                var v = LabelDesignRenderer.Render(item, design, DateTime.Today);
                var w = LabelDesignRenderer.MmToPx(design.WidthMm);
                var h = LabelDesignRenderer.MmToPx(design.HeightMm);
                PreviewHost.Children.Add(new Border
                {
                    Child = new VisualHost(v, w, h),
                    BorderBrush = System.Windows.Media.Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Printer", "preview-error", ex.ToString());
            MessageBox.Show("Önizleme oluşturulamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var labels = Expand();
        if (labels.Count == 0)
        {
            MessageBox.Show("Yazdırılacak etiket yok.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var dialog = new PrintDialog();
            if (PrinterBox.SelectedItem is string printerName)
            {
                // If a queue cannot be opened for the selected name, the dialog keeps its own
                // queue.
                try { dialog.PrintQueue = new PrintQueue(new LocalPrintServer(), printerName); }
                catch { // yazıcı adı eşleşmezse Windows varsayılanını kullan
                }
            }
            if (dialog.ShowDialog() != true) { return; }

            // The design is read again after the dialog closes, and the page size is set in
            // 1/96-inch units, the same pixels the renderer uses. If setting the size fails, the
            // printer's default size stays.
            var design = CurrentDesign();
            try
            {
                dialog.PrintTicket.PageMediaSize = new PageMediaSize(
                    LabelDesignRenderer.MmToPx(design.WidthMm),
                    LabelDesignRenderer.MmToPx(design.HeightMm));
            }
            catch { }// özel boyut desteklenmiyorsa varsayılan kalır

            foreach (var (item, d) in labels)
            {
                // Each label is a separate PrintVisual call, so copies are sent one by one.
                var visual = LabelDesignRenderer.Render(item, d, DateTime.Today);
                var host = new LabelVisual(visual,
                    LabelDesignRenderer.MmToPx(d.WidthMm),
                    LabelDesignRenderer.MmToPx(d.HeightMm));
                // Measure and Arrange give the host its fixed label size before it is printed.
                host.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                host.Arrange(new Rect(host.DesiredSize));
                dialog.PrintVisual(host, "Eko Etiket " + item.Code);
            }
            // The count covers every copy, not the number of rows.
            FileLogger.Write("Printer", "labels", $"{labels.Count} etiket yazdırıldı.");
        }
        catch (Exception ex)
        {
            FileLogger.Write("Printer", "print-error", ex.ToString());
            MessageBox.Show("Etiket yazdırılamadı. Yazıcı seçimini kontrol edin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
