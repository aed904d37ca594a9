/*
 * Shows one product and lets the user pick a stored label design and a local print queue, then
 * prints a chosen number of identical labels. The constructor fills both pickers and fixes the
 * barcode once. Print_Click reads the copy count and the design, and opens the system print dialog
 * preset to the chosen queue. It then renders and sends one visual per copy, and closes the window
 * only after every copy has been sent.
 */
using System.Printing;
using System.Windows;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;

namespace EldaRen.App;

public partial class LabelQuickPrintWindow : Window
{
    private readonly Product _product;
    private readonly string _barcode;

    public LabelQuickPrintWindow(Product product)
    {
        InitializeComponent();
        _product = product;
        // The barcode comes from the primary barcode, else the first listed barcode, else the
        // product code, so the label always has text to encode.
        _barcode = product.Barcodes.FirstOrDefault(b => b.IsPrimary)?.Barcode
                   ?? product.Barcodes.FirstOrDefault()?.Barcode ?? product.Code;
        ProductText.Text = product.Code + " — " + product.Name;

        DesignBox.ItemsSource = LabelDesignStore.Load();
        if (DesignBox.Items.Count > 0) DesignBox.SelectedIndex = 0;

        // Failures while listing printers are only logged. The printer box then stays empty and
        // the print dialog keeps its own default queue.
        try
        {
            PrinterBox.ItemsSource = new LocalPrintServer().GetPrintQueues().Select(q => q.FullName).OrderBy(n => n).ToList();
            if (PrinterBox.Items.Count > 0) PrinterBox.SelectedIndex = 0;
        }
        catch (Exception ex) { FileLogger.Write("Printer", "enum-error", ex.Message); }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Blank or non-numeric input becomes 1. The clamp turns "0" into 1 and "1500" into 999,
        // and the value is written back so the box shows the count actually printed.
        int copies = int.TryParse((CopiesBox.Text ?? string.Empty).Trim(), out var c) ? c : 1;
        copies = Math.Clamp(copies, 1, 999);
        CopiesBox.Text = copies.ToString();

        // The design is the selected item, else the first stored design, else a built-in 50 x 30
        // mm design.
        var design = DesignBox.SelectedItem as LabelDesign ?? LabelDesignStore.Load().FirstOrDefault() ?? LabelDesign.Default("50 x 30 mm", 50, 30);
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (PrinterBox.SelectedItem is string printer)
                try { dialog.PrintQueue = new PrintQueue(new LocalPrintServer(), printer); } catch { /* driver default */ }
            // Cancelling the dialog returns without printing and leaves this window open.
            if (dialog.ShowDialog() != true) return;
            try { dialog.PrintTicket.PageMediaSize = new PageMediaSize(LabelDesignRenderer.MmToPx(design.WidthMm), LabelDesignRenderer.MmToPx(design.HeightMm)); }
            catch { /* printer default */ }

            var item = new LabelItem(_product.Id, _product.ShortName, _barcode, _product.Code, _product.UnitCode, _product.SalePrice, _product.TaxRate, 1, _product.WeightGrams, _product.IsLocalProduction);
            // Each copy is rendered again and sent through its own PrintVisual call, so every copy
            // becomes a separate print job.
            for (int i = 0; i < copies; i++)
            {
                var visual = LabelDesignRenderer.Render(item, design, DateTime.Today);
                var page = new LabelVisual(visual, LabelDesignRenderer.MmToPx(design.WidthMm), LabelDesignRenderer.MmToPx(design.HeightMm));
                // Measure and Arrange give the element its size before printing. An element that
                // was never laid out has no size to print.
                page.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                page.Arrange(new Rect(page.DesiredSize));
                dialog.PrintVisual(page, "Eko Etiket " + item.Code);
            }
            FileLogger.Write("Printer", "labels", $"{copies} etiket yazdırıldı ({item.Code}).");
            Close();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Printer", "print-error", ex.ToString());
            MessageBox.Show("Etiket yazdırılamadı. Yazıcı seçimini kontrol edin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
