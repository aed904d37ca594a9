/*
 * Lets the user set main group, sub group and three special codes on several selected products at
 * once. When the window loads it fills the combo boxes with existing values from the service; Save
 * sends the typed texts and the product ids to BulkUpdateGroupsAsync and reports how many products
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;

namespace EldaRen.App;

public partial class ProductBulkGroupWindow
{
    private readonly ProductService _service;
    private readonly List<int> _ids;

    public ProductBulkGroupWindow(ProductService service, IReadOnlyList<int> ids)
    {
        InitializeComponent();
        _service = service;
        // Duplicate ids are removed, so the count shown and the ids sent to the update match the
        // distinct products.
        _ids = ids.Distinct().ToList();
        InfoText.Text = $"{_ids.Count} ürün seçildi.";

        // If loading the suggestion lists fails, the error is only logged and the boxes stay
        // empty, so values can still be typed.
        Loaded += async (_, _) =>
        {
            try
            {
                var lists = await _service.DistinctGroupsAsync();
                MainGroup.ItemsSource = lists.MainGroups;
                SubGroup.ItemsSource = lists.SubGroups;
                SpecialCode1.ItemsSource = lists.Code1;
                SpecialCode2.ItemsSource = lists.Code2;
                SpecialCode3.ItemsSource = lists.Code3;
            }
            catch (Exception ex)
            {
                FileLogger.Write("Stock", "group-list-error", ex.Message);
            }
        };
    }

    /// <summary>
    /// The update runs with whatever text each box holds when Save is clicked.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            int count = await _service.BulkUpdateGroupsAsync(
                _ids, MainGroup.Text, SubGroup.Text,
                SpecialCode1.Text, SpecialCode2.Text, SpecialCode3.Text);
            MessageBox.Show($"{count} ürün güncellendi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Other failures log the full exception text and show a general message; DialogResult
            // stays unset.
            FileLogger.Write("Stock", "group-bulk-ui-error", ex.ToString());
            MessageBox.Show("Toplu güncelleme başarısız.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
