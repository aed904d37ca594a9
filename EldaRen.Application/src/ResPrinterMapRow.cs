/*
 * Links one product to a printer, carrying both ids and names.
 */
namespace EldaRen.Application;

public sealed record ResPrinterMapRow(int Id, int ProductId, string ProductName, int PrinterId, string PrinterName);
