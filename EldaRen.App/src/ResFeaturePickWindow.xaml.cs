/*
 * Dialog that lists a product's active features as checkboxes and turns the checked names into one
 * note string. The caller reads SelectedNote and Skipped after the dialog closes. Both buttons set
 * DialogResult to true, so only Skipped tells confirm and skip apart.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EldaRen.Core;

namespace EldaRen.App;

/// <summary>Özellikli ürün için özellik seçim kutucukları.
/// Seçilen özellikler not olarak eklenir. Onayla/Atla.</summary>
public partial class ResFeaturePickWindow : Window
{
    /// <summary>
    /// This is null when nothing was checked or the dialog was skipped; otherwise it holds the
    /// checked names joined by ", ".
    /// </summary>
    public string? SelectedNote { get; private set; }
    public bool Skipped { get; private set; }

    public ResFeaturePickWindow(string productName, IReadOnlyList<ResFeature> features)
    {
        InitializeComponent();
        TitleText.Text = productName;
        // Inactive features are filtered out and never shown.
        foreach (var f in features.Where(x => x.IsActive))
        {
            FeaturePanel.Children.Add(new CheckBox
            {
                Content = f.Name,
                FontSize = 20,
                Margin = new Thickness(0, 10, 0, 10)
            });
        }
        // With no active features, a gray hint takes the place of the list, and confirming then
        // leaves SelectedNote null.
        if (FeaturePanel.Children.Count == 0)
        {
            FeaturePanel.Children.Add(new TextBlock
            {
                Text = "Tanımlı özellik yok (Tanımlar'dan ekleyin).",
                FontSize = 14, Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap
            });
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Reads the choices back from the panel itself, using each checkbox's Content as the
        // feature name. Names are trimmed, and empty ones are dropped, so checking "A" and "B"
        // gives "A, B".
        var picked = FeaturePanel.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true)
            .Select(c => (c.Content as string ?? string.Empty).Trim())
            .Where(s => s.Length > 0)
            .ToList();
        SelectedNote = picked.Count == 0 ? null : string.Join(", ", picked);
        Skipped = false;
        // ShowDialog returns true here as well as on skip, so callers must check Skipped.
        DialogResult = true;
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        SelectedNote = null;
        Skipped = true;
        // Setting true rather than false keeps skip from looking like a cancelled dialog; the note
        // is cleared.
        DialogResult = true;
        Close();
    }
}
