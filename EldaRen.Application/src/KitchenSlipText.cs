/*
 * Builds a kitchen slip as plain text: a header with the upper-cased printer name, table, order
 * number, open time and optional waiter, then a dash rule, then the item lines.
 */
using System.Text;
using EldaRen.Core;

namespace EldaRen.Application;

public static class KitchenSlipText
{
    public static string Build(string tableName, string orderNo, string? waiter, DateTime openedAt, string printerName, IReadOnlyList<ResOrderItem> items)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"*** {printerName.ToUpperInvariant()} ***");
        sb.AppendLine($"{tableName} - {orderNo}");
        sb.AppendLine($"{openedAt:dd.MM HH:mm}{(string.IsNullOrWhiteSpace(waiter) ? "" : " - " + waiter)}");
        sb.AppendLine(new string('-', 32));
        foreach (var item in items)
        {
            // The 0.## format drops trailing zeros, so 1.50 prints as 1.5 and 2 prints as 2.
            sb.AppendLine($"{item.Quantity:0.##} x {item.ProductName}");
            if (!string.IsNullOrWhiteSpace(item.Note)) sb.AppendLine($"  * {item.Note}");
        }
        return sb.ToString();
    }
}
