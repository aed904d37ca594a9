/*
 * Prints plain text as graphics to a named Windows printer in a monospaced font, splitting the
 * text into lines and breaking pages at the bottom margin. Both outcomes are logged, and any
 * failure comes back as an InvalidOperationException that wraps the cause.
 */
using EldaRen.Infrastructure;
using System.Drawing;
using System.Drawing.Printing;

namespace EldaRen.App;

/// <summary>Windows yazıcı sürücüsüne grafik olarak yazıyı basar.</summary>
public static class KitchenPrinter
{
    public static void Print(string windowsPrinter, string text)
    {
        try
        {
            using var document = new PrintDocument();
            document.PrinterSettings = new PrinterSettings { PrinterName = windowsPrinter };
            if (!document.PrinterSettings.IsValid)
                throw new InvalidOperationException("Yazıcı bulunamadı: " + windowsPrinter);
            // Line endings are normalised to "\n", and null text prints a single empty line.
            var lines = (text ?? string.Empty).Replace("\r", "").Split('\n');
            // The handler captures index and keeps it across PrintPage calls, so each page resumes
            // at the first line that did not fit.
            var index = 0;
            using var font = new Font("Consolas", 11);
            document.PrintPage += (_, e) =>
            {
                if (e.Graphics is null) { e.HasMorePages = false; return; }
                float y = e.MarginBounds.Top;
                var lineHeight = font.GetHeight(e.Graphics) + 2f;
                while (index < lines.Length)
                {
                    // Each line takes the font height plus 2 units. When the next line would cross
                    // the bottom margin, another page is requested.
                    if (y + lineHeight > e.MarginBounds.Bottom) { e.HasMorePages = true; return; }
                    e.Graphics.DrawString(lines[index], font, Brushes.Black, e.MarginBounds.Left, y);
                    y += lineHeight;
                    index++;
                }
                e.HasMorePages = false;
            };
            document.Print();
            FileLogger.Write("Restaurant", "kitchen-print", "Yazdırıldı: " + windowsPrinter);
        }
        catch (Exception exception)
        {
            // Only the exception message is logged, and the original exception stays attached as
            // the inner exception.
            FileLogger.Write("Restaurant", "kitchen-print-error", windowsPrinter + ": " + exception.Message);
            throw new InvalidOperationException("Mutfak yazıcısına gönderilemedi (" + windowsPrinter + ").", exception);
        }
    }
}
