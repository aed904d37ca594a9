/*
 * Dialog for choosing a table from a supplied list. On confirm, SelectedTableId holds the row's Id
 * and DialogResult is true; cancel leaves it null.
 */
using System.Windows;
using System.Windows.Controls;
using EldaRen.Application;

namespace EldaRen.App;

public partial class ResTablePickWindow : Window
{
    public int? SelectedTableId { get; private set; }

    public ResTablePickWindow(IReadOnlyList<ResTableRow> tables)
    {
        InitializeComponent();
        List.ItemsSource = tables;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not ResTableRow row)
        {
            MessageBox.Show("Masa seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedTableId = row.Id;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Double-click reuses Select_Click, so a double-click with nothing selected shows the same
    /// prompt.
    /// </summary>
    private void List_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Select_Click(sender, e);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
