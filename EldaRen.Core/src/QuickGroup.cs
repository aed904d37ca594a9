/*
 * A named, sortable group that holds QuickGroupItem entries; the list is empty when the group is
 * created.
 */
namespace EldaRen.Core;

public sealed class QuickGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    public List<QuickGroupItem> Items { get; set; } = new();
}
