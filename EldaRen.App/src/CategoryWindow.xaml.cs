/*
 * Lists, edits, adds and deletes categories through ProductService. RefreshAsync fills the grid
 * when the window loads and again after every successful save or delete. Selecting a row copies
 * its id, code and name into the edit boxes, and New clears them and sets _id back to 0. Save
 * sends _id with the box texts to SaveCategoryAsync, so one call covers both new and existing
 * records. Validation errors are shown with their own message; any other failure is written to the
 * Stock log and reported with a generic warning.
 */
using System;
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;

namespace EldaRen.App;

/// <summary>Kategori listesi: seçilen kategori düzenlenir, Yeni ile boş kayıt açılır, Sil ile silinir.</summary>
public partial class CategoryWindow : Window
{
    private readonly ProductService _service;
    /// <summary>0 while a new category is being entered; otherwise the selected category's id.</summary>
    private int _id;

    public CategoryWindow(ProductService service)
    {
        InitializeComponent();
        _service = service;
        // The list is loaded in Loaded rather than in the constructor. RefreshAsync catches its
        // own exceptions, so this async lambda never has one to surface.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        // A failed load is only logged, and the grid keeps what it showed before, which is nothing
        // on the first load.
        try { Grid.ItemsSource = await _service.ListCategoriesAsync(); }
        catch (Exception ex) { FileLogger.Write("Stock", "category-list-error", ex.ToString()); }
    }

    private void Grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection becomes null when New clears it, and the type check skips that case, so the
        // boxes and _id stay as New set them.
        if (Grid.SelectedItem is not Category c) return;
        _id = c.Id;
        CodeBox.Text = c.Code;
        NameBox.Text = c.Name;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Grid.SelectedItem = null;
        _id = 0;
        CodeBox.Text = NameBox.Text = string.Empty;
        CodeBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _service.SaveCategoryAsync(_id, CodeBox.Text, NameBox.Text);
            // Switching back to a new, empty entry after saving means the next Save inserts a
            // record instead of overwriting the one just saved.
            New_Click(sender, e);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "category-save-error", ex.ToString());
            MessageBox.Show("Kategori kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Delete works from the grid's selected row, not from _id, so it does nothing while a new
        // entry is open.
        if (Grid.SelectedItem is not Category c) return;
        if (MessageBox.Show($"“{c.Name}” kategorisi silinsin mi?", "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await _service.DeleteCategoryAsync(c.Id);
            New_Click(sender, e);
            await RefreshAsync();
        }
        catch (EkoValidationException ex)
        {
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.Write("Stock", "category-delete-error", ex.ToString());
            MessageBox.Show("Kategori silinemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
