/*
 * Shows a card-payment error under a title built from the provider name and lets the user either
 * retry or cancel the document. Both buttons close the dialog with a true result, so callers read
 * SelectedAction to tell the two apart.
 */
using System.Windows;

namespace EldaRen.App;

public partial class CardRetryWindow : Window
{
    public CardRetryAction SelectedAction { get; private set; }

    public CardRetryWindow(string providerName, string errorMessage)
    {
        InitializeComponent();
        // A blank provider name falls back to "ÖKC"; any other name is trimmed and upper-cased, so
        // " pos " becomes "POS".
        string name = string.IsNullOrWhiteSpace(providerName) ? "ÖKC" : providerName.Trim().ToUpperInvariant();
        Title = $"{name} Ödeme Uyarısı";
        DetailText.Text = errorMessage?.Trim() ?? string.Empty;
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = CardRetryAction.Retry;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = CardRetryAction.CancelDocument;
        DialogResult = true;
        Close();
    }
}
