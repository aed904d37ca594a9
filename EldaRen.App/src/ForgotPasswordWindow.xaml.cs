/*
 * Resets a password through UserService from the username, identity and phone fields, after
 * checking that the two new-password boxes match. Validation errors show their own message, and
 * any other error is logged and replaced by a generic one. On success it shows a message, waits
 * 1.5 seconds and closes with DialogResult true.
 */
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;

namespace EldaRen.App;

public partial class ForgotPasswordWindow : Window
{
    private readonly UserService _users;
    public ForgotPasswordWindow(UserService users, string? username = null)
    {
        InitializeComponent();
        _users = users;
        UsernameBox.Text = username ?? string.Empty;
        // Focus goes to the username box when no username was passed in, and otherwise straight to
        // the identity box.
        Loaded += (_, _) => (string.IsNullOrWhiteSpace(username) ? UsernameBox : IdentityBox).Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Thrown as a validation error so the mismatch reaches the user through the same catch
            // as the service's own rule failures.
            if (NewPassBox.Password != NewPassBox2.Password)
                throw new EkoValidationException("Yeni şifreler eşleşmiyor.");
            await _users.ResetPasswordWithIdentityAsync(UsernameBox.Text, IdentityBox.Text, PhoneBox.Text, NewPassBox.Password);
            ShowMessage("Şifreniz değiştirildi. Giriş ekranından yeni şifrenizle giriş yapabilirsiniz.", true);
            // The pause keeps the success message on screen before the window closes.
            await Task.Delay(1500);
            DialogResult = true;
            Close();
        }
        catch (EkoValidationException ex)
        {
            ShowMessage(ex.Message, false);
        }
        catch (Exception ex)
        {
            FileLogger.Write("User", "identity-reset-error", ex.ToString());
            ShowMessage("İşlem sırasında bir hata oluştu.", false);
        }
    }

    private void ShowMessage(string text, bool ok)
    {
        Message.Text = text;
        Message.Foreground = new System.Windows.Media.SolidColorBrush(ok
            ? System.Windows.Media.Color.FromRgb(46, 125, 50)
            : System.Windows.Media.Color.FromRgb(198, 40, 40));
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
