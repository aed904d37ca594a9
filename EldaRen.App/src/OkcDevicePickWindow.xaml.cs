/*
 * Shows the given devices in a grid for the operator to choose one. Selected and a true
 * DialogResult are set only when a row is chosen, so callers should read Selected only after
 * ShowDialog returns true.
 */
using System.Windows;
using EldaRen.Devices;

namespace EldaRen.App;

/// <summary>Birden fazla ÖKC bulunduğunda operatörün kendi cihazını seçmesi için.</summary>
public partial class OkcDevicePickWindow : Window
{
    public QuaveVelOkcDevice Selected { get; private set; } = default!;

    public OkcDevicePickWindow(IReadOnlyList<QuaveVelOkcDevice> devices)
    {
        InitializeComponent();
        Grid.ItemsSource = devices;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not QuaveVelOkcDevice d)
        {
            System.Windows.MessageBox.Show("Cihaz seçin.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Selected = d;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Double-clicking runs the same check as the button, so double-clicking with no row selected
    /// shows the same prompt.
    /// </summary>
    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Select_Click(sender, e);
}
