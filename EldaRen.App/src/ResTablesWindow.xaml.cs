/*
 * Runs a WPF window for maintaining restaurant areas, table groups, tables and table features, and
 * also shows the receipt-type setting, the Android waiter license status and the list of open
 * orders. Every add, edit and delete handler calls RestaurantService and then RefreshAsync, which
 * reloads all lists, combo boxes, the license status and the open-order list. Validation failures
 * come back as EkoValidationException and are shown in a message box. The window and its service
 * share one EkoDbContext, which is used both through the service and directly for reading and
 * writing settings rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// Restaurant table management: areas, groups, tables and features.
/// </summary>
public partial class ResTablesWindow : Window
{
    /// <summary>
    /// Shared with _service; settings rows are read and written through it directly, without going
    /// through the service.
    /// </summary>
    private readonly EkoDbContext _db;
    private readonly RestaurantService _service;

    public ResTablesWindow(EkoDbContext db)
    {
        InitializeComponent();
        _db = db;
        // The service is built on the same context instance, so its changes and the direct
        // settings writes go through one change tracker.
        _service = new RestaurantService(db);
        // Clicking a swatch writes its hex code into the text box and redraws the preview, so the
        // box and the preview stay in step.
        ColorPalette.BuildSwatches(GroupColorSwatches, hex =>
        {
            GroupColor.Text = hex;
            ColorPalette.ShowPreview(GroupColorPreview, hex);
        });
        // Draws the preview once for whatever text the color box starts with, since no TextChanged
        // event has fired yet.
        ColorPalette.ShowPreview(GroupColorPreview, GroupColor.Text);
        // Sizing and the first data load wait for Loaded. They do not run in the constructor, so
        // the window is laid out before its lists are filled.
        Loaded += async (_, _) =>
        {
            WindowFitter.Fit(this, 60d, 40d);
            await RefreshAsync();
        };
    }

    private void GroupColor_TextChanged(object sender, TextChangedEventArgs e) =>
        ColorPalette.ShowPreview(GroupColorPreview, GroupColor.Text);

    /// <summary>
    /// The awaits run one after another because an EF Core DbContext does not allow overlapping
    /// operations. Any exception is logged and not shown, so the controls keep their previous
    /// contents.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var areas = await _service.ListAreasAsync();
            var groups = await _service.ListGroupsAsync();
            var tables = await _service.ListTablesAsync();
            var features = await _service.ListFeaturesAsync();
            AreaList.ItemsSource = areas;
            GroupList.ItemsSource = groups;
            TableList.ItemsSource = tables;
            FeatureList.ItemsSource = features;
            TableArea.ItemsSource = areas;
            // Puts a "(Yok)" entry with Id 0 in front of the real groups so the user can pick no
            // group. The table handlers turn Id 0 into a null group id.
            TableGroup.ItemsSource = new[] { new ResTableGroup { Id = 0, Name = "(Yok)" } }.Concat(groups).ToList();
            // After the lists are rebound, each combo box falls back to its first entry when
            // nothing is selected.
            if (TableArea.Items.Count > 0 && TableArea.SelectedItem == null) TableArea.SelectedIndex = 0;
            if (TableGroup.Items.Count > 0 && TableGroup.SelectedItem == null) TableGroup.SelectedIndex = 0;
            // Receipt type selector (FISCAL = till receipt, SALE = sales receipt).
            ReceiptTypeBox.ItemsSource = new[] { "Yazarkasa Fişi", "Satış Fişi" };
            // A missing setting counts as FISCAL, and any stored value other than "SALE" shows the
            // till-receipt entry.
            ReceiptTypeBox.SelectedItem =
                (_db.Settings.Find("restaurant.receipt_type")?.Value ?? "FISCAL") == "SALE" ? "Satış Fişi" : "Yazarkasa Fişi";
            RefreshGarsonStatus();
            // Runs last so that the open-order list is rebuilt from the same refresh as the table
            // list.
            await RefreshStuckAsync();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Restaurant", "defs-error", ex.ToString());
        }
    }

    /// <summary>
    /// Id 0 tells SaveAreaAsync to create a new area. Only EkoValidationException is caught here.
    /// </summary>
    private async void AreaAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _service.SaveAreaAsync(0, AreaName.Text);
            AreaName.Clear();
            // Clearing the selection means a later Edit or Delete needs a fresh pick from the
            // list.
            AreaList.SelectedIndex = -1;
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void AreaList_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Copies the selected name into the text box for editing. Deselecting leaves the text as
        // it is.
        if (AreaList.SelectedItem is ResArea a) AreaName.Text = a.Name;
    }

    private async void AreaEdit_Click(object sender, RoutedEventArgs e)
    {
        if (AreaList.SelectedItem is not ResArea a)
        {
            MessageBox.Show("Önce listeden bir bölge seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Saves under the selected area's Id, so the existing record is renamed and no new one
            // is added.
            await _service.SaveAreaAsync(a.Id, AreaName.Text);
            AreaName.Clear();
            AreaList.SelectedIndex = -1;
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void AreaDel_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, Delete just returns without a message, unlike Edit.
        if (AreaList.SelectedItem is not ResArea a) return;
        if (MessageBox.Show($"“{a.Name}” bölgesi silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        try
        {
            await _service.DeleteAreaAsync(a.Id);
            AreaName.Clear();
            AreaList.SelectedIndex = -1;
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void GroupAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _service.SaveGroupAsync(0, GroupName.Text, GroupColor.Text);
            GroupName.Clear();
            GroupList.SelectedIndex = -1;
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Selecting a group fills both fields for editing.</summary>
    private void GroupList_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Fires with a null item when the selection is cleared after a save, and that case is
        // ignored.
        if (GroupList.SelectedItem is not ResTableGroup g) return;
        GroupName.Text = g.Name;
        // A group with a blank color shows ColorCodes.Default, so the preview always has a value
        // to draw.
        GroupColor.Text = string.IsNullOrWhiteSpace(g.Color) ? ColorCodes.Default : g.Color;
        ColorPalette.ShowPreview(GroupColorPreview, GroupColor.Text);
    }

    private async void GroupEdit_Click(object sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not ResTableGroup g)
        {
            MessageBox.Show("Önce listeden bir grup seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Sends both the name and the color, so editing also overwrites the group's stored
            // color with the text box value.
            await _service.SaveGroupAsync(g.Id, GroupName.Text, GroupColor.Text);
            GroupName.Clear();
            GroupList.SelectedIndex = -1;
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void GroupDel_Click(object sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not ResTableGroup g) return;
        if (MessageBox.Show($"“{g.Name}” grubu silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        try
        {
            await _service.DeleteGroupAsync(g.Id);
            GroupName.Clear();
            GroupList.SelectedIndex = -1;
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void TableAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (TableArea.SelectedItem is not ResArea area)
            {
                MessageBox.Show("Önce bölge seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Becomes null when no group is selected or when the "(Yok)" entry (Id 0) is chosen.
            int? groupId = (TableGroup.SelectedItem as ResTableGroup)?.Id;
            groupId = groupId is > 0 ? groupId : null;
            // Capacity falls back to 4 on bad input. For example, "abc", "0" or "-2" become 4,
            // while " 6 " is trimmed and parsed as 6.
            if (!int.TryParse(TableCapacity.Text.Trim(), out var cap) || cap <= 0) cap = 4;
            // Id 0 creates a new table in the chosen area.
            await _service.SaveTableAsync(0, area.Id, TableName.Text, TableCode.Text, groupId, cap);
            // Only the name and code are cleared. Area, group and capacity stay selected so the
            // next table can be added quickly.
            TableName.Clear();
            TableCode.Clear();
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void TableDel_Click(object sender, RoutedEventArgs e)
    {
        // Table rows are ResTableRow items, the projection returned by ListTablesAsync.
        if (TableList.SelectedItem is not ResTableRow t) return;
        if (MessageBox.Show($"{t.Name} silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        try
        {
            await _service.DeleteTableAsync(t.Id);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void BulkAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (TableArea.SelectedItem is not ResArea area)
            {
                MessageBox.Show("Önce bölge seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            int? groupId = (TableGroup.SelectedItem as ResTableGroup)?.Id;
            groupId = groupId is > 0 ? groupId : null;
            // The count must be a positive integer. Empty or non-numeric input stops with a prompt
            // and no call to the service.
            if (!int.TryParse(BulkCount.Text.Trim(), out var count) || count <= 0)
            {
                MessageBox.Show("Adet girin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!int.TryParse(TableCapacity.Text.Trim(), out var cap) || cap <= 0) cap = 4;
            // The count is capped at 200, so an input of 500 asks for 200 tables. The message then
            // shows the number the service says it created.
            var created = await _service.BulkAddTablesAsync(area.Id, BulkName.Text, BulkCode.Text, Math.Min(count, 200), groupId, cap);
            MessageBox.Show($"{created} masa oluşturuldu.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void FeatureAdd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _service.SaveFeatureAsync(0, FeatureName.Text);
            FeatureName.Clear();
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void FeatureDel_Click(object sender, RoutedEventArgs e)
    {
        // Features are deleted without a confirmation prompt.
        if (FeatureList.SelectedItem is not ResFeature f) return;
        try
        {
            await _service.DeleteFeatureAsync(f.Id);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RefreshGarsonStatus()
    {
        try
        {
            // A null cache shows "doğrulanamadı". Otherwise the GarsonActive flag picks "Aktif" or
            // "Pasif". Failures are logged with the message only.
            var c = LicensePolicy.LoadCache();
            GarsonStatus.Text = c == null ? "Durum: doğrulanamadı" : c.GarsonActive ? "Durum: Aktif" : "Durum: Pasif";
        }
        catch (Exception ex) { FileLogger.Write("Restaurant", "garson-status-error", ex.Message); }
    }

    private void GarsonLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The server URL may be missing, and the value is passed to ServerBase as it is read.
            // Only the identity number is required.
            var server = _db.Settings.Find("license.server_url")?.Value;
            var tax = _db.Settings.Find("license.identity_no")?.Value;
            // Without an identity number the purchase page is not opened, and the user is sent to
            // the license settings.
            if (string.IsNullOrWhiteSpace(tax))
            {
                MessageBox.Show("Önce lisans kimliği (T.C./Vergi No) girilmeli. Ayarlar/Lisans ekranından tanımlayın.",
                    "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Ekogarson is a separate license.
            LicensePurchase.Open(LicensePurchase.BuildUrl(LicensePurchase.ServerBase(server), tax, null, "ekogarson"));
            // The log entry is written only after Open returns without throwing. A failure goes to
            // the catch block, which logs it and shows a warning.
            FileLogger.Write("License", "buy-garson-open", "Ekogarson lisans sayfası açıldı (tanımlar).");
            MessageBox.Show(
                "Ekogarson lisans sayfası açıldı.\n\nLisans firmanız adına açılır; sunucu panelinden PASİF tutun, onaylayınca AKTİF edin.\n" +
                "Aktif olunca üst barda “Android Garson: aktif” görünür ve telefonlar bağlanır.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "buy-garson-open-error", ex.ToString());
            MessageBox.Show("Satın alma sayfası açılamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ReceiptType_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window has finished loading.
        if (!IsLoaded) return;
        try
        {
            var isSaleReceipt = (ReceiptTypeBox.SelectedItem as string) == "Satış Fişi";
            var value = isSaleReceipt ? "SALE" : "FISCAL";
            // Upsert of a single settings row: it is added if missing, otherwise updated, and then
            // saved immediately.
            var row = _db.Settings.Find("restaurant.receipt_type");
            if (row == null) _db.Settings.Add(new AppSetting { Key = "restaurant.receipt_type", Value = value });
            else row.Value = value;
            _db.SaveChanges();
        }
        catch (Exception ex) { FileLogger.Write("Restaurant", "receipt-type-error", ex.Message); }
    }

    /// <summary>
    /// Builds the open-order list, labelling each order with the table that holds it. Errors are
    /// logged and the previous list stays.
    /// </summary>
    private async Task RefreshStuckAsync()
    {
        try
        {
            var orders = await _service.ListOpenOrdersAsync();
            var tables = await _service.ListTablesAsync();
            // Maps order id to table name. DistinctBy keeps the first table for each order, so
            // ToDictionary cannot throw when several tables point at the same order.
            var names = tables.Where(t => t.OrderId.HasValue).DistinctBy(t => t.OrderId)
                .ToDictionary(t => t.OrderId!.Value, t => t.Name);
            // Each entry reads like "Masa 3 • <order no> • toplam 150,00 / ödenen 50,00", with
            // number formatting from the current culture. An order with no matching table shows
            // "?".
            StuckBox.ItemsSource = orders.Select(o =>
            {
                return new StuckRow(o.Id, $"{(names.TryGetValue(o.Id, out var tname) ? tname : "?")} • {o.OrderNo} • " +
                    $"toplam {o.GrandTotal:N2} / ödenen {o.PaidTotal:N2}");
            }).ToList();
            // The combo box shows StuckRow.Text, and ForceEmpty_Click reads OrderId from the
            // selected row.
            StuckBox.DisplayMemberPath = "Text";
            if (StuckBox.Items.Count > 0 && StuckBox.SelectedItem == null) StuckBox.SelectedIndex = 0;
        }
        catch (Exception ex) { FileLogger.Write("Restaurant", "stuck-refresh-error", ex.Message); }
    }

    private async void ForceEmpty_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless an open order is selected. The warning below states that payments
        // and lines are kept and no sales receipt is produced.
        if (StuckBox.SelectedItem is not StuckRow sr) return;
        if (MessageBox.Show(
            "Adisyon iptal edilip masa boşa düşürülecek.\nÖdemeler ve satırlar denetim için korunur, satış fişi oluşmaz.\n\nDevam edilsin mi?",
            "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // ForceEmptyAsync returns the text to show the user. The list reloads only after that
            // call succeeds, so a validation error leaves the selection in place.
            MessageBox.Show(await _service.ForceEmptyAsync(sr.OrderId, "servis"), "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshAsync();
            await RefreshStuckAsync();
        }
        catch (EkoValidationException ex) { MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Pairs an order id with its display label so that the selected item can be acted on without
    /// parsing the text.
    /// </summary>
    private sealed record StuckRow(int OrderId, string Text);
}
