/*
 * Shows one past sale and lets it be printed again on an 80 mm slip or an A4 page. The constructor
 * fills every text block once from the given Sale and its item and payment collections. It keeps
 * the shop header and customer name in fields so the A4 print can reuse them without querying
 * again. The 80 mm print hands both the slip text and its layout to SlipPrinter. The A4 print
 * builds its own FlowDocument here. Both print handlers log any exception and show a warning
 * instead of letting it escape.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>Geçmiş fiş detayı + tekrar yazdırma. Ödeme satırlarını ve belge no'yu gösterir.</summary>
public partial class SaleDetailWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly Sale _sale;
    private readonly string _shop;
    private readonly string _customerName;

    public SaleDetailWindow(EkoDbContext db, Sale sale)
    {
        InitializeComponent();
        _db = db;
        _sale = sale;
        // Picks the header in order: the trimmed receipt.header setting if it is non-empty, else
        // the trimmed shop.name, else the fixed name. A header of "  " trims to length 0 and falls
        // through to shop.name.
        _shop = db.Settings.Find("receipt.header")?.Value?.Trim()
                is {Length: > 0} h ? h : db.Settings.Find("shop.name")?.Value?.Trim() is {Length: > 0} n ? n : "QuaveVel Eko";

        ReceiptNo.Text = $"{sale.ReceiptNumber} • {sale.OccurredAt:dd.MM.yyyy HH:mm}";
        // A sale with no customer id and one whose customer row is not found both show
        // "Perakende".
        var customerName = sale.CustomerId is not null
            ? db.Customers.Find(sale.CustomerId.Value)?.Name ?? "Perakende"
            : "Perakende";
        _customerName = customerName;
        Info.Text = $"Durum: {StatusLabel(sale.Status)}   •   Müşteri: {customerName}   •   " +
                    $"Belge: {sale.FiscalDocumentNo ?? "-"}";
        // Sorting by LineNumber keeps the grid in the same order as the A4 print, whatever order
        // the collection holds.
        Grid.ItemsSource = sale.Items.OrderBy(i => i.LineNumber).ToList();
        Totals.Text = $"Ara: {sale.GrossSubtotal:N2} ₺   •   İskonto: {sale.DiscountTotal:N2} ₺   •   " +
                      $"KDV: {sale.TaxTotal:N2} ₺";
        Grand.Text = $"TOPLAM: {sale.GrandTotal:N2} ₺";
        // Payments are joined with " + ", so a cash and a card payment show as "Nakit … ₺ + Kart …
        // ₺". With no payments the line shows "-".
        Pays.Text = "Ödeme: " + (sale.Payments.Count == 0
            ? "-"
            : string.Join(" + ", sale.Payments.Select(p => $"{PayLabel(p.Method)} {p.Amount:N2} ₺")));
    }

    /// <summary>
    /// Any status code not listed here is shown as stored.
    /// </summary>
    private static string StatusLabel(string status) => status switch
    {
        "COMPLETED" => "Tamamlandı",
        "CANCELLED" => "İptal",
        "RETURN" => "İade",
        _ => status
    };

    private static string PayLabel(string method) => method switch
    {
        "CASH" => "Nakit",
        "CARD" => "Kart",
        "OTHER" => "Diğer",
        "VERESIYE" => "Veresiye",
        "LIMIT" => "Limit",
        _ => method
    };

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Print80_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The slip is built with infoMode off and the stored fiscal document number. It goes
            // to the printer named by the printer.receipt setting, preferring a queue called
            // "adisyon", with the page width taken from the print dialog.
            var slip = SlipPrinter.SlipText(_db, _sale, infoMode: false, fiscalDocNo: _sale.FiscalDocumentNo);
            SlipPrinter.Print(_db, SlipPrinter.SlipDocument(slip), "printer.receipt", $"Fiş {_sale.ReceiptNumber} (80mm)",
                pageWidthFromDialog: true, preferredQueueName: "adisyon");
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "detail-print80-error", ex.ToString());
            MessageBox.Show("Yazdırma başarısız.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PrintA4_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var doc = new System.Windows.Documents.FlowDocument { FontSize = 12 };
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_shop))
                { FontSize = 16, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                $"SATIŞ FİŞİ — {_sale.ReceiptNumber} • {_sale.OccurredAt:dd.MM.yyyy HH:mm}"))
                { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                $"Müşteri: {_customerName}   •   Durum: {StatusLabel(_sale.Status)}"))
                { TextAlignment = TextAlignment.Center });

            var table = new System.Windows.Documents.Table { CellSpacing = 0 };
            // The five widths must stay in step with the five header captions and the five cells
            // added for each item.
            double[] widths = { 260, 60, 70, 70, 80 };
            foreach (var w in widths) table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(w) });
            var group = new System.Windows.Documents.TableRowGroup();
            var header = new System.Windows.Documents.TableRow { FontWeight = FontWeights.Bold, Background = System.Windows.Media.Brushes.LightGray };
            foreach (var h in new[] { "Ürün", "Miktar", "Fiyat", "İskonto", "Toplam" })
                header.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(h))
                    { Margin = new Thickness(2) }));
            group.Rows.Add(header);
            foreach (var it in _sale.Items.OrderBy(x => x.LineNumber))
            {
                var row = new System.Windows.Documents.TableRow();
                foreach (var cell in new[] { it.ProductName, $"{it.Quantity:N2}", $"{it.UnitPrice:N2} ₺", $"{it.DiscountAmount:N2} ₺", $"{it.LineTotal:N2} ₺" })
                    row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(cell))
                        { Margin = new Thickness(2) }));
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            doc.Blocks.Add(table);
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                $"Ara: {_sale.GrossSubtotal:N2} ₺ • İskonto: {_sale.DiscountTotal:N2} ₺ • " +
                $"KDV: {_sale.TaxTotal:N2} ₺ • TOPLAM: {_sale.GrandTotal:N2} ₺"))
                { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right });
            // Reuses the payment line already shown on screen, so the printed and displayed
            // payments always match. This relies on the constructor having filled Pays.
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(Pays.Text)));

            // A4 output uses the printer.a4 setting and, unlike the slip, does not take its page
            // width from the dialog.
            SlipPrinter.Print(_db, doc, "printer.a4", $"Fiş {_sale.ReceiptNumber} (A4)", pageWidthFromDialog: false);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "detail-printa4-error", ex.ToString());
            MessageBox.Show("Yazdırma başarısız.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
