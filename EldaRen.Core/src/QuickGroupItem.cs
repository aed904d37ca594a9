/*
 * Places one product in a quick group at a sort position, with an optional button color for that
 * entry.
 */
namespace EldaRen.Core;

public sealed class QuickGroupItem
{
    public int Id { get; set; }
    public int GroupId { get; set; }
    public int ProductId { get; set; }
    public int SortOrder { get; set; }
    public string? ButtonColor { get; set; }

    public QuickGroup Group { get; set; } = null!;
    public Product Product { get; set; } = null!;
}
