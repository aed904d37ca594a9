/*
 * Login dialog that lists active users and preselects one from stored settings. It signs in
 * through UserService and stores or removes the last username depending on the remember box. On
 * success it sets CurrentUser and DialogResult to true and closes. A masked box and a plain text
 * box hold the password and are kept in sync. Each edit starts a silent login attempt, so a
 * correct password logs in without pressing Enter. A right-click menu on a user toggles a
 * default-user setting, which wins over the last-used name at load.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EldaRen.App;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set only by a successful LoginAsync and reset to null on failure; once set, TryLoginAsync
    /// refuses further attempts.
    /// </summary>
    public User? CurrentUser { get; private set; }

    private const string LastUserKey = "login.last_username";
    private const string DefaultUserKey = "login.default_username";
    private readonly EkoDbContext _db;
    private readonly UserService _users;
    /// <summary>
    /// Raised while one password box is copied into the other, so the change handlers skip the copy
    /// instead of echoing it back and starting an extra attempt.
    /// </summary>
    private bool _syncPass;
    private bool _showPass;
    /// <summary>
    /// Guards against overlapping attempts, since every keystroke can start one while an earlier
    /// one is still awaiting.
    /// </summary>
    private bool _loggingIn;

    public LoginWindow(EkoDbContext db, UserService users)
    {
        InitializeComponent();
        _db = db;
        _users = users;
        // Escape closes without setting DialogResult, so CurrentUser stays null.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Pencere boyutuna göre içeriği ölçekle
        Loaded += (_, _) => ApplyZoom();

        UserBox.PreviewMouseRightButtonDown += UserBox_RightClick;

        // User names are matched case-insensitively, with the default setting checked before the
        // last-used one. The remember box is ticked only when a stored name matched; otherwise the
        // first user is selected.
        Loaded += async (_, _) =>
        {
            var list = await _users.ListActiveAsync();
            UserBox.ItemsSource = list;

            var def = _db.Settings.Find(DefaultUserKey)?.Value;
            var user = list.FirstOrDefault(u => string.Equals(u.Username, def, StringComparison.OrdinalIgnoreCase));
            if (user is null)
            {
                var last = _db.Settings.Find(LastUserKey)?.Value;
                user = list.FirstOrDefault(u => string.Equals(u.Username, last, StringComparison.OrdinalIgnoreCase));
            }
            if (user is not null)
            {
                UserBox.SelectedItem = user;
                RememberBox.IsChecked = true;
            }
            else if (list.Count > 0)
            {
                UserBox.SelectedIndex = 0;
            }

            PassBox.Focus();
        };
    }

    private void ZoomHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        if (ZoomHost is null || ZoomTransform is null) return;
        var w = ZoomHost.ActualWidth;
        var h = ZoomHost.ActualHeight;
        // Skips the near-zero sizes reported during layout, which would otherwise clamp the
        // content to the 0.5 minimum.
        if (w < 50 || h < 50) return;
        // Tasarım boyutu 760x500
        var zoom = Math.Min(w / 760.0, h / 500.0);
        zoom = Math.Clamp(zoom, 0.5, 1.0);
        ZoomTransform.ScaleX = zoom;
        ZoomTransform.ScaleY = zoom;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to the enclosing ComboBoxItem. Clicks
    /// outside an item, or on an item without a User, return early and stay unhandled.
    /// </summary>
    void UserBox_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Sağ tık yapılan ComboBox item'ı bul
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not ComboBoxItem) d = VisualTreeHelper.GetParent(d);
        if (d is not ComboBoxItem item) return;
        if (item.DataContext is not User u) return;

        var menu = new ContextMenu();
        var mi = new MenuItem { Header = "Varsayılan kullanıcı yap", Tag = u };
        mi.Click += DefaultUser_Click;
        menu.Items.Add(mi);
        menu.PlacementTarget = item;
        menu.IsOpen = true;
        e.Handled = true;
    }

    void DefaultUser_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuItem m || m.Tag is not User u) return;
            var existing = _db.Settings.Find(DefaultUserKey);
            // Toggle: choosing the current default removes the setting; any other user adds it or
            // overwrites it. Failures are only logged, with no message to the user.
            if (existing is not null && string.Equals(existing.Value, u.Username, StringComparison.OrdinalIgnoreCase))
            {
                _db.Settings.Remove(existing);
                MessageBox.Show($"{u.DisplayName} varsayılan olmaktan çıkarıldı.",
                    "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                if (existing is null) _db.Settings.Add(new AppSetting { Key = DefaultUserKey, Value = u.Username });
                else existing.Value = u.Username;
                MessageBox.Show($"{u.DisplayName} varsayılan kullanıcı yapıldı. Açılışta otomatik seçilecek.",
                    "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            _db.SaveChanges();
            UserBox.SelectedItem = u;
        }
        catch (Exception ex)
        {
            FileLogger.Write("User", "default-user-error", ex.ToString());
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await TryLoginAsync(PassBox.Password, silent: false);
    }

    private async Task<bool> TryLoginAsync(string password, bool silent)
    {
        // Returns false quietly while an attempt is running or after a user has already logged in.
        if (_loggingIn || CurrentUser is not null) return false;

        if (UserBox.SelectedItem is not User user)
        {
            if (!silent) Error.Text = "Kullanıcı seçin.";
            return false;
        }

        // Passwords under four characters are never sent, which also keeps the silent
        // per-keystroke attempts idle. For example, typing 1234 stops here for the first three
        // keystrokes and calls LoginAsync only on the fourth.
        if ((password ?? string.Empty).Length < 4)
        {
            if (!silent) Error.Text = "Şifrenizi girin.";
            return false;
        }

        _loggingIn = true;
        try
        {
            CurrentUser = await _users.LoginAsync(user.Username, password);

            // The remembered name changes only after a successful login; an unchecked box deletes
            // any stored name.
            var last = _db.Settings.Find(LastUserKey);
            if (RememberBox.IsChecked == true)
            {
                if (last is null) _db.Settings.Add(new AppSetting { Key = LastUserKey, Value = user.Username });
                else last.Value = user.Username;
            }
            else if (last is not null)
            {
                _db.Settings.Remove(last);
            }

            await _db.SaveChangesAsync();
            DialogResult = true;
            Close();
            return true;
        }
        catch (EkoValidationException ex)
        {
            CurrentUser = null;
            if (!silent)
            {
                Error.Text = ex.Message;
                PassBox.Clear();
                PassText.Clear();
                PassBox.Focus();
            }
            return false;
        }
        catch (Exception)
        {
            CurrentUser = null;
            if (!silent) Error.Text = "Giriş sırasında bir hata oluştu.";
            return false;
        }
        finally
        {
            _loggingIn = false;
        }
    }

    private void Pass_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through Login_Click, so errors are shown, unlike the attempts made while
        // typing.
        if (e.Key == Key.Enter) Login_Click(sender, e);
    }

    /// <summary>
    /// Copies the current text into whichever control becomes visible, so switching views keeps
    /// what was typed.
    /// </summary>
    private void Show_Click(object sender, RoutedEventArgs e)
    {
        _showPass = !_showPass;
        ShowButton.Content = _showPass ? "GİZLE" : "GÖSTER";
        PassBox.Visibility = _showPass ? Visibility.Collapsed : Visibility.Visible;
        PassText.Visibility = _showPass ? Visibility.Visible : Visibility.Collapsed;
        if (_showPass)
        {
            PassText.Text = PassBox.Password;
            PassText.Focus();
            PassText.CaretIndex = PassText.Text.Length;
        }
        else
        {
            PassBox.Password = PassText.Text;
            PassBox.Focus();
        }
    }

    private async void Pass_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncPass) return;
        _syncPass = true;
        PassText.Text = PassBox.Password;
        _syncPass = false;
        // Silent attempt after each edit; the length check and _loggingIn keep this from firing
        // too early or overlapping.
        await TryLoginAsync(PassBox.Password, silent: true);
    }

    private async void PassText_Changed(object sender, TextChangedEventArgs e)
    {
        if (_syncPass) return;
        _syncPass = true;
        PassBox.Password = PassText.Text;
        _syncPass = false;
        await TryLoginAsync(PassText.Text, silent: true);
    }

    private void PassBox_GotFocus(object sender, RoutedEventArgs e)
    {
    }

    private async void PassBox_Tap(object sender, MouseButtonEventArgs e)
    {
        // Sanal sayı tuşu aç; Tamam'da kutuya yaz ve giriş dene.
        var s = TouchNumberDialog.AskPassword(this, "Şifre");
        // Null means the number dialog was cancelled; the box then gets focus and the on-screen
        // keyboard opens instead.
        if (s is null)
        {
            // İptal → kutu odağa, sanal klavye açılır
            PassBox.Focus();
            TouchKeyboard.Open(this);
            return;
        }
        // Writing with _syncPass set keeps the change handlers from firing a silent attempt. The
        // single attempt below then runs non-silently and shows any error.
        _syncPass = true;
        if (_showPass)
            PassText.Text = s;
        else
            PassBox.Password = s;
        _syncPass = false;
        await TryLoginAsync(s, silent: false);
    }

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        var selected = UserBox.SelectedItem as User;
        // Passes the selected username, or null when none is selected, to the modal
        // forgot-password window owned by this dialog.
        new ForgotPasswordWindow(_users, selected?.Username) { Owner = this }.ShowDialog();
    }
}
