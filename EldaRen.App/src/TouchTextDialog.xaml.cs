/*
 * A text entry dialog that, once loaded, focuses the input, selects its text and opens the touch
 * keyboard. OK stores the trimmed text, and Ask returns it, or null when the dialog is cancelled.
 */
using System.Windows;

namespace EldaRen.App;

public partial class TouchTextDialog : System.Windows.Window
{
    public string Text { get; private set; } = string.Empty;

    public TouchTextDialog(string title, string initial = "")
    {
        InitializeComponent();
        TitleText.Text = title;
        Title = title;
        InputBox.Text = initial ?? string.Empty;
        // Runs on Loaded, so the input can take focus once the window is shown.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
            TouchKeyboard.Open(this);
        };
    }

    public static string? Ask(Window owner, string title, string initial = "")
    {
        var dialog = new TouchTextDialog(title, initial) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Text = InputBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
