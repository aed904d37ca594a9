/*
 * A stock-count grid row whose Counted setter raises change notices for both Counted and Diff, so
 * bound cells refresh when the count is edited.
 */
namespace EldaRen.App;

/// <summary>Sayım ızgarasındaki satır — sayılan miktar ve fark canlı.</summary>
public sealed class CountItemRow : System.ComponentModel.INotifyPropertyChanged
{
    public int ItemId { get; set; }
    public int ProductId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal OnHand { get; set; }
    private decimal _counted;
    public decimal Counted
    {
        get => _counted;
        set { _counted = value; Changed(nameof(Counted)); Changed(nameof(Diff)); }
    }
    /// <summary>
    /// Example: OnHand 10 and Counted 7 give Diff -3, so a shortage shows as a negative value.
    /// </summary>
    public decimal Diff => Counted - OnHand;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string n) => PropertyChanged?.Invoke(this, new(n));
}
