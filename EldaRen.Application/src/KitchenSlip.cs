/*
 * Carries one slip's printer name, target Windows printer and text.
 */
namespace EldaRen.Application;

public sealed record KitchenSlip(string PrinterName, string WindowsPrinter, string Text);
