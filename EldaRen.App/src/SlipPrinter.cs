/*
 * Builds receipt text from a sale and the shop settings, wraps it in a monospaced FlowDocument and
 * prints it. Print tries a preferred queue name first, then the queue saved under settingKey, then
 * a print dialog. It saves whichever queue it used under settingKey, so later prints skip the
 * dialog. Failures in queue lookup, page sizing and saving are only logged.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Fiş metnini ve yazdırılabilir belgeyi hazırlar; yazıcı kuyruğunu seçer
/// ve seçilen kuyruğu ayarlarda hatırlar.
/// </summary>
public static class SlipPrinter
{
    public const string ReceiptPrinterName = "adisyon";

    public static FlowDocument SlipDocument(string text)
    {
        // A fixed-width font keeps the columns of the receipt text aligned.
        var run = new Run(text) { FontFamily = new FontFamily("Consolas") };
        var para = new Paragraph(run);
        return new FlowDocument(para);
    }

    public static string SlipText(EkoDbContext db, Sale sale, bool infoMode,
        string? fiscalDocNo = null)
    {
        var headerRaw = db.Settings.Find("receipt.header")?.Value?.Trim();
        // A non-blank header setting wins; otherwise the trimmed shop name is used, and if that is
        // blank too, a built-in fallback name.
        var shop = !string.IsNullOrEmpty(headerRaw)
            ? headerRaw
            : (db.Settings.Find("shop.name")?.Value?.Trim() is { Length: > 0 } n ? n : "QuaveVel Eko");
        return ReceiptTextBuilder.Build(
            sale,
            shopName: shop,
            shopAddress: db.Settings.Find("shop.address")?.Value,
            shopPhone: db.Settings.Find("shop.phone")?.Value,
            terminalNo: db.Settings.Find("pos.terminal_no")?.Value ?? "1",
            okcEnabled: !infoMode,
            okcDocumentNo: fiscalDocNo,
            footerMessage: db.Settings.Find("receipt.footer")?.Value?.Trim());
    }

    /// <param name="preferredQueueName">Önce denenecek yazıcı adı; bulunursa
    /// diyalog açılmadan bu kuyruğa yazdırılır.</param>
    public static bool Print(EkoDbContext db, FlowDocument doc, string settingKey, string jobName,
        bool pageWidthFromDialog, string? preferredQueueName = null)
    {
        PrintQueue? queue = null;
        if (!string.IsNullOrWhiteSpace(preferredQueueName))
            queue = FindQueue(preferredQueueName!);

        var queueName = db.Settings.Find(settingKey)?.Value?.Trim();
        if (queue is null && !string.IsNullOrEmpty(queueName))
        {
            try
            {
                queue = new LocalPrintServer().GetPrintQueue(queueName);
            }
            catch (Exception ex)
            {
                FileLogger.Write("Sale", "printqueue-missing",
                    $"{settingKey}={queueName}: {ex.Message}");
            }
        }

        if (queue is null)
        {
            var dlg = new System.Windows.Controls.PrintDialog();
            // Cancelling the dialog prints nothing and returns false, which is the only way this
            // method returns false.
            if (dlg.ShowDialog() != true) return false;

            queue = dlg.PrintQueue;
            // Setting both the page and column width to the printable width makes the document
            // print as one column as wide as the printable area.
            if (pageWidthFromDialog)
            {
                doc.PageWidth = dlg.PrintableAreaWidth;
                doc.ColumnWidth = dlg.PrintableAreaWidth;
            }
            RememberQueue(db, settingKey, dlg.PrintQueue);
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, jobName);
            return true;
        }

        // Saving here also overwrites the stored choice whenever a queue was found through the
        // preferred name.
        RememberQueue(db, settingKey, queue);
        // This dialog object only prints to the chosen queue and is never shown.
        var printDialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue };
        if (pageWidthFromDialog)
        {
            try
            {
                // Page width comes from the queue's imageable area; if the capabilities cannot be
                // read, the document keeps its current width.
                var caps = queue.GetPrintCapabilities();
                var area = caps.PageImageableArea;
                if (area != null)
                {
                    doc.PageWidth = area.ExtentWidth;
                    doc.ColumnWidth = area.ExtentWidth;
                }
            }
            catch (Exception ex)
            {
                FileLogger.Write("Sale", "printarea-error", ex.Message);
            }
        }
        printDialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, jobName);
        return true;
    }

    public static PrintQueue? FindQueue(string name)
    {
        try
        {
            var server = new LocalPrintServer();
            foreach (var q in server.GetPrintQueues())
            {
                string n, fullName;
                // Queues whose names cannot be read are skipped, and the search goes on.
                try { n = q.Name; fullName = q.FullName; }
                catch { continue; }
                // The name is matched case-insensitively against either the short name or the full
                // name, and the first match wins.
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fullName, name, StringComparison.OrdinalIgnoreCase))
                    return q;
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "findqueue-error", ex.Message);
        }

        return null;
    }

    private static void RememberQueue(EkoDbContext db, string key, PrintQueue queue)
    {
        try
        {
            var fullName = queue.FullName;
            var row = db.Settings.Find(key);
            if (row == null)
                db.Settings.Add(new AppSetting { Key = key, Value = fullName });
            else
                row.Value = fullName;
            // SaveChanges commits every pending change tracked by this context, not only this
            // setting row.
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Sale", "printqueue-save-error", ex.Message);
        }
    }
}
