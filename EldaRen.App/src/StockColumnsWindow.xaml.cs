/*
 * Lets the user choose which stock grid columns are shown, with one checkbox per string-headed
 * column in display order, ticked when the column is visible. OK returns header-to-visible pairs
 * in Result. Reset returns every header as visible and sets ResetToDefault. Cancel closes without
 * setting DialogResult and leaves Result empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace EldaRen.App;

/// <summary>Stok listesi sütun görünürlük seçici (CheckList doldurulur).</summary>
public partial class StockColumnsWindow : Window
{
    /// <summary>Kullanıcı varsayılana dönmeyi seçtiyse true; bu durumda tüm
    /// sütunlar görünür olarak döner.</summary>
    public bool ResetToDefault { get; private set; }
    public Dictionary<string, bool> Result { get; private set; } = new();
    private readonly List<CheckBox> _boxes = new();

    public StockColumnsWindow(IList<DataGridColumn> columns)
    {
        InitializeComponent();
        foreach (var c in columns.OrderBy(c => c.DisplayIndex))
        {
            // Columns whose header is not a string get no checkbox, so they never appear in
            // Result.
            if (c.Header is not string name) continue;
            var cb = new CheckBox
            {
                Content = name,
                FontSize = 15,
                Margin = new Thickness(0, 6, 0, 6),
                IsChecked = c.Visibility == Visibility.Visible
            };
            _boxes.Add(cb);
            CheckList.Children.Add(cb);
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Header texts are the dictionary keys, so two columns with the same header text would
        // make ToDictionary throw.
        Result = _boxes.Where(b => b.Content is string)
                       .ToDictionary(b => (string)b.Content, b => b.IsChecked == true);
        DialogResult = true;
        Close();
    }
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        Result = _boxes.Where(b => b.Content is string)
                       .ToDictionary(b => (string)b.Content, _ => true);
        ResetToDefault = true;
        DialogResult = true;
        Close();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
