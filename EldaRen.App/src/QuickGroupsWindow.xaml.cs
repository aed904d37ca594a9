/*
 * A WPF window for managing quick-sale groups and the product buttons in each one. It adds,
 * renames and deletes groups, and adds, removes, reorders and colors the items of the selected
 * group. Both lists are bound to anonymous projections, so handlers read the selected `Id` or
 * `ItemId` through `dynamic`. Each change goes through `QuickSaleService` and then reloads the
 * data from it. The item list follows the group selection, and the color preview follows the item
 * selection.
 */
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class QuickGroupsWindow
{
    private readonly EkoDbContext _db;
    private readonly QuickSaleService _service;
    private readonly ProductService _products;
    private readonly string _username;

    public QuickGroupsWindow(EkoDbContext db, string username)
    {
        InitializeComponent();
        _db = db;
        _username = username;
        _service = new QuickSaleService(db);
        _products = new ProductService(db);
        // The task returned by the swatch callback is discarded, so `SetSelectedItemColorAsync`
        // must report its own failures, which its `catch` blocks do.
        ColorPalette.BuildSwatches(ItemColorSwatches, hex => _ = SetSelectedItemColorAsync(hex));
        // Groups are fetched only once the window has loaded, not during construction.
        Loaded += async (_, _) => await RefreshGroupsAsync();
    }

    private async Task RefreshGroupsAsync()
    {
        try
        {
            // The selected group's id is captured before `ItemsSource` is replaced, because
            // replacing it drops the current selection.
            var selected = (GroupList.SelectedItem as dynamic)?.Id as int?;
            var groups = await _service.ListAsync();
            GroupList.ItemsSource = groups.Select(g => new { g.Id, g.Name }).ToList();
            var index = groups.FindIndex(g => g.Id == selected);
            // This restores the earlier selection by id. If group 5 was selected and now sits
            // third, index 2 is reselected. If it was deleted, the first group is chosen, or -1
            // when no groups remain.
            GroupList.SelectedIndex = index >= 0 ? index : (groups.Count > 0 ? 0 : -1);
            // Passing the list just fetched avoids querying the service a second time.
            await RefreshItemsAsync(groups);
        }
        catch (Exception ex) { FileLogger.Write("QuickSale", "groups-error", ex.ToString()); }
    }

    private async Task RefreshItemsAsync(List<QuickGroupDto>? groups = null)
    {
        // Callers that pass no list get a fresh fetch, so every item edit shows saved data.
        groups ??= await _service.ListAsync();
        var id = (GroupList.SelectedItem as dynamic)?.Id as int?;
        var group = groups.FirstOrDefault(g => g.Id == id);
        ItemsTitle.Text = group == null ? "ÜRÜNLER" : $"ÜRÜNLER — {group.Name}";
        // The cast gives both sides of `??` a common type. With no group selected, the null result
        // becomes an empty list, which clears the items.
        ItemList.ItemsSource = (System.Collections.IEnumerable?)group?.Items
            .Select(i => new { i.ItemId, i.Name, i.Color }).ToList()
              ?? new List<object>();
        // Replacing the item source clears the item selection, so the preview is refreshed to
        // match.
        UpdateItemColorPreview();
    }

    private void Item_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => UpdateItemColorPreview();

    private void UpdateItemColorPreview()
    {
        // `Color` is null when no item is selected or the item has none.
        var color = (ItemList.SelectedItem as dynamic)?.Color as string;
        ColorPalette.ShowPreview(ItemColorPreview, color);
    }

    private async void ItemColorClear_Click(object sender, System.Windows.RoutedEventArgs e)
        => await SetSelectedItemColorAsync(null);

    private async Task SetSelectedItemColorAsync(string? hex)
    {
        var itemId = (ItemList.SelectedItem as dynamic)?.ItemId;
        // With no item selected, `dynamic` yields null and the pattern fails, so the user is
        // prompted instead.
        if (itemId is not int id)
        {
            MessageBox.Show("Önce listeden bir ürün seçin.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            await _service.SetItemColorAsync(id, hex);
            await RefreshItemsAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("QuickSale", "item-color-error", ex.ToString());
            MessageBox.Show("Renk kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Group_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => await RefreshItemsAsync();

    private async void GroupAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Id 0 is passed here, while rename passes the selected group's id. The name box is
        // cleared only after a successful save, so rejected text stays for correction.
        try { await _service.SaveGroupAsync(0, GroupNameBox.Text); GroupNameBox.Clear(); await RefreshGroupsAsync(); }
        catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
        catch (Exception ex)
        {
            FileLogger.Write("QuickSale", "group-save-error", ex.ToString());
            MessageBox.Show("İşlem tamamlanamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void GroupRename_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing happens when no group is selected.
        if ((GroupList.SelectedItem as dynamic)?.Id is not int id) return;
        // Rename rejects a blank name before calling the service; add leaves that check to the
        // service.
        if (string.IsNullOrWhiteSpace(GroupNameBox.Text))
        {
            MessageBox.Show("Yeni adı üstteki kutuya yazın.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try { await _service.SaveGroupAsync(id, GroupNameBox.Text); GroupNameBox.Clear(); await RefreshGroupsAsync(); }
        catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private async void GroupDelete_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((GroupList.SelectedItem as dynamic)?.Id is not int id) return;
        // Deletion goes ahead only on an explicit Yes.
        if (MessageBox.Show("Grup ve düğmeleri silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _service.DeleteGroupAsync(id);
            await RefreshGroupsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Write("QuickSale", "group-delete-error", ex.ToString());
            MessageBox.Show("İşlem tamamlanamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ItemAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((GroupList.SelectedItem as dynamic)?.Id is not int groupId) return;
        // The product picker is modal and owned by this window.
        var picker = new ProductSearchWindow(_db, _username) { Owner = this };
        // A false or null dialog result counts as a cancel.
        if (!picker.ShowDialog().GetValueOrDefault()) return;
        try
        {
            await _service.AddItemAsync(groupId, picker.SelectedProductId, null);
            await RefreshItemsAsync();
        }
        catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private async void ItemRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((ItemList.SelectedItem as dynamic)?.ItemId is not int id) return;
        try
        {
            await _service.RemoveItemAsync(id);
            await RefreshItemsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Write("QuickSale", "item-remove-error", ex.ToString());
            MessageBox.Show("İşlem tamamlanamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// `true` moves the selected item up and `false` moves it down, both through
    /// `MoveSelectedItemAsync`.
    /// </summary>
    private async void ItemUp_Click(object sender, System.Windows.RoutedEventArgs e) => await MoveSelectedItemAsync(true);

    private async void ItemDown_Click(object sender, System.Windows.RoutedEventArgs e) => await MoveSelectedItemAsync(false);

    private async Task MoveSelectedItemAsync(bool up)
    {
        if ((ItemList.SelectedItem as dynamic)?.ItemId is not int id) return;
        try
        {
            await _service.MoveItemAsync(id, up);
            // The reload replaces the item source, so the moved item is no longer selected
            // afterwards.
            await RefreshItemsAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Write("QuickSale", "item-move-error", ex.ToString());
            MessageBox.Show("İşlem tamamlanamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
