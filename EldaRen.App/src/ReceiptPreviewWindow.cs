/*
 * Shows receipt text and prints it as a Consolas flow document sized to the chosen printer's
 * printable width. Printed turns true only after a print completes; failures are logged and
 * reported instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EldaRen.Infrastructure;

namespace EldaRen.App;

public partial class ReceiptPreviewWindow : Window
{
    public bool Printed { get; private set; }
    public ReceiptPreviewWindow(string text)
    {
        InitializeComponent();
        Body.Text = text;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new PrintDialog();
            // ShowDialog returns a nullable bool, so cancel and close both skip printing.
            if (dialog.ShowDialog() != true) return;
            var run = new Run(Body.Text) { FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            // Setting ColumnWidth to the page width keeps the text in one column.
            var document = new FlowDocument(new Paragraph(run)) { PageWidth = dialog.PrintableAreaWidth, ColumnWidth = dialog.PrintableAreaWidth };
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "QuaveVel Eko Fiş");
            Printed = true;
        }
        catch (Exception exception)
        {
            // Exceptions are not rethrown, so Printed stays false.
            FileLogger.Write("Printer", "print-error", exception.ToString());
            MessageBox.Show("Yazdırma başarısız. Fiş veritabanında kayıtlı; daha sonra tekrar yazdırabilirsiniz.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
