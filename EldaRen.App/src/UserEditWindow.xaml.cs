/*
 * Modal dialog that creates a new user or edits an existing one, depending on whether the
 * constructor receives a user. The constructor builds one checkbox per UserService.Modules entry
 * and fills the form. It also wires ApplyRoleRule so the permission boxes follow the selected
 * role. Save_Click maps the displayed role back to a stored code and sends the form through
 * UserService. On success it closes with DialogResult true so the caller can refresh.
 */
using EldaRen.Application;
using EldaRen.Core;

namespace EldaRen.App;

public partial class UserEditWindow : Window
{
    private readonly UserService _service;
    private readonly int _actorId;
    private readonly User? _editing;                          // null → yeni
    /// <summary>
    /// Keyed by module code; Save_Click reads the checked keys back as the permission list.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _permBoxes = new();

    public UserEditWindow(UserService service, int actorId, User? editing)
    {
        InitializeComponent();
        _service = service;
        _actorId = actorId;
        _editing = editing;

        // These are display labels. Save_Click maps ADMIN and YÖNETİCİ to ADMIN, GARSON to GARSON,
        // and every other label, including no selection, to CASHIER.
        RoleBox.ItemsSource = new[] { "CASHIER", "KASİYER", "GARSON", "ADMIN", "YÖNETİCİ" };

        foreach (var (code, label) in UserService.Modules)
        {
            var cb = new CheckBox
            {
                Content = label,
                FontSize = 14,
                Margin = new Thickness(0, 3, 0, 3),
                Tag = code,
            };
            cb.Click += (_, _) => ApplyRoleRule();
            _permBoxes[code] = cb;
            PermPanel.Children.Add(cb);
        }

        if (editing == null)
        {
            RoleBox.SelectedItem = "KASİYER";
            // Yeni kasiyer varsayılan olarak tüm menülerden erişir.
            foreach (var cb in _permBoxes.Values) cb.IsChecked = true;
        }
        else
        {
            Title = "Kullanıcı — " + editing.Username;
            UsernameBox.Text = editing.Username;
            UsernameBox.IsEnabled = false;                      // kullanıcı adı sabit
            DisplayBox.Text = editing.DisplayName;
            PhoneBox.Text = editing.Phone ?? string.Empty;
            IdentityBox.Text = editing.IdentityNumber ?? string.Empty;
            // Only three labels are ever preselected. A stored ADMIN shows YÖNETİCİ, GARSON stays
            // GARSON, and any other stored role, such as CASHIER, shows KASİYER.
            RoleBox.SelectedItem = editing.Role == "ADMIN" ? "YÖNETİCİ"
                : editing.Role == "GARSON" ? "GARSON" : "KASİYER";
            ActiveBox.IsChecked = editing.IsActive;
            PasswordPanel.Visibility = Visibility.Collapsed;    // şifre kendi menüsünden

            // Permissions are stored as a comma-separated list; for example "a, B ,," yields {a,
            // B}, matched case-insensitively against the module codes.
            var granted = (editing.Permissions ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (code, cb) in _permBoxes)
            {
                // Boş izin listesi = tüm modüller.
                cb.IsChecked = granted.Count == 0 || granted.Contains(code);
            }
        }

        // Runs after the role is selected so boxes start disabled for admins; the role box and the
        // checkbox Click handlers call it too.
        ApplyRoleRule();
        RoleBox.SelectionChanged += (_, _) => ApplyRoleRule();
    }

    /// <summary>Yönetici rolü seçilince izin kutucukları gösterilmez — yönetici her şeyi görür.</summary>
    private void ApplyRoleRule()
    {
        // A null selection counts as non-admin, so the boxes stay enabled.
        var isAdmin = RoleBox.SelectedItem as string is "ADMIN" or "YÖNETİCİ";
        foreach (var cb in _permBoxes.Values) cb.IsEnabled = !isAdmin;
        PermNote.Text = isAdmin
            ? "Yönetici tüm menüleri görür."
            : "Kasiyere işaretli menüler açılır (hiçbiri işaretli değilse tümü).";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var role = (RoleBox.SelectedItem as string) is "ADMIN" or "YÖNETİCİ" ? "ADMIN"
                : (RoleBox.SelectedItem as string) == "GARSON" ? "GARSON" : "CASHIER";
            // Disabled boxes still count, so an admin's saved list holds whatever was checked
            // before the role was switched.
            var perms = _permBoxes.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();

            if (_editing == null)
            {
                // Passwords are entered only for new users; edit mode hides this panel.
                if (PasswordBox.Password != PasswordBox2.Password)
                    throw new EkoValidationException("Şifreler eşleşmiyor.");
                var created = await _service.CreateAsync(UsernameBox.Text, DisplayBox.Text,
                    PasswordBox.Password, role, PhoneBox.Text, IdentityBox.Text);
                // CreateAsync takes no permissions or active flag, so a second call stores them.
                await _service.UpdateUserAsync(created.Id, DisplayBox.Text.Trim(), role,
                    ActiveBox.IsChecked == true, perms, _actorId);
            }
            else
            {
                await _service.UpdateUserAsync(_editing.Id, DisplayBox.Text, role,
                    ActiveBox.IsChecked == true, perms, _actorId, PhoneBox.Text, IdentityBox.Text, true);
            }
            // UserListWindow reloads its grid only when ShowDialog returns true, so this must be
            // set before closing.
            DialogResult = true;
            Close();
        }
        catch (EkoValidationException ex)
        {
            // Validation failures keep the dialog open so the user can correct the input and save
            // again.
            MessageBox.Show(ex.Message, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            // Any other error shows a generic warning, leaves the dialog open, and is not logged
            // here.
            MessageBox.Show("Kayıt sırasında bir hata oluştu.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
