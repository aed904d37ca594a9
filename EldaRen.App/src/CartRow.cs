/*
 * Holds one editable cart line for data binding. Quantity, unit price and discount each announce
 * their own change and a change to Total. Total is not stored but recomputed on every read from
 * the absolute quantity, so a quantity of -2 gives the same total as 2.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public sealed class CartRow : INotifyPropertyChanged
{
    private decimal _qty;
    private decimal _price;
    private decimal _discount;

    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string UnitCode { get; set; } = "ADET";
    public decimal TaxRate { get; set; }

    /// <summary>
    /// Each setter also raises Total, because Total has no setter of its own and a bound total
    /// column would otherwise show a stale value.
    /// </summary>
    public decimal Quantity { get => _qty; set { _qty = value; Changed(nameof(Quantity)); Changed(nameof(Total)); } }
    public decimal UnitPrice { get => _price; set { _price = value; Changed(nameof(UnitPrice)); Changed(nameof(Total)); } }
    public decimal Discount { get => _discount; set { _discount = value; Changed(nameof(Discount)); Changed(nameof(Total)); } }
    public decimal Total => MoneyCalculationService.LineGross(Math.Abs(Quantity), UnitPrice, Discount);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
