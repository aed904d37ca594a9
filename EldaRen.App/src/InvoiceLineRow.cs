/*
 * Holds one editable invoice line for data binding. Each of quantity, price and discount raises a
 * change notification for itself and for the computed Total, so a bound grid redraws the line
 * total on every edit.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EldaRen.Core;

namespace EldaRen.App;

public sealed class InvoiceLineRow : INotifyPropertyChanged
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal TaxRate { get; set; }
    private decimal _qty = 1m;
    private decimal _price;
    private decimal _discount;

    public decimal Quantity
    {
        get => _qty;
        set { _qty = value; Changed(); Changed(nameof(Total)); }
    }

    public decimal UnitPrice
    {
        get => _price;
        set { _price = value; Changed(); Changed(nameof(Total)); }
    }

    public decimal Discount
    {
        get => _discount;
        set { _discount = value; Changed(); Changed(nameof(Total)); }
    }

    // Anlık satır brütü; negatif miktar/fiyat/iskonto sıfır sayılır.
    public decimal Total => MoneyCalculationService.LineGross(
        Quantity > 0 ? Quantity : 0, UnitPrice >= 0 ? UnitPrice : 0, Discount >= 0 ? Discount : 0);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the property being set, so each setter can call
    /// Changed() without passing a name.
    /// </summary>
    private void Changed([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
