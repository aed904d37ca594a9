/*
 * First-run setup: after validating the form, it creates the first user with the "ADMIN" role,
 * writes the shop, license, terminal and trial-date settings, and saves the fiscal device choice.
 * On success CreatedUser is set and the window closes with DialogResult true. Validation errors
 * appear in the Error text, and any other exception is logged in full while the user sees a
 * generic message.
 */
using System;
using System.Windows;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>İlk çalıştırma: işletme bilgisi + ilk yönetici kullanıcı.</summary>
public partial class SetupWindow : Window
{
    private readonly EkoDbContext _db;
    private readonly UserService _users;

    public SetupWindow(EkoDbContext db)
    {
        InitializeComponent();
        Loaded += (_, _) => WindowFitter.Fit(this, 60, 40);
        _db = db;
        _users = new UserService(db);
        OkcBrand.ItemsSource = new[] { "YOK", "HUGIN", "INPOS", "DIGER" };
        OkcBrand.SelectedIndex = 0;
        // Ticking the device box selects the first real brand and unticking it returns to "YOK",
        // which keeps the combo in step with the checkbox; the brand can still be changed
        // afterwards.
        OkcEnabled.Checked += (_, _) => OkcBrand.SelectedIndex = 1;
        OkcEnabled.Unchecked += (_, _) => OkcBrand.SelectedIndex = 0;
    }

    /// <summary>Oluşturulan yönetici kullanıcı.</summary>
    public User? CreatedUser { get; private set; }

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Password.Password != Password2.Password)
                throw new EkoValidationException("Şifreler eşleşmiyor.");
            // Lisans kimliği ile yöneticinin kimlik ve telefon alanları zorunlu.
            if (string.IsNullOrWhiteSpace(IdentityNo.Text))
                throw new EkoValidationException("Lisans kimliği (T.C. / Vergi No) zorunludur.");
            if (string.IsNullOrWhiteSpace(UserIdentityNo.Text))
                throw new EkoValidationException("Yöneticinin T.C. / Vergi No'su zorunludur.");
            if (string.IsNullOrWhiteSpace(Phone.Text))
                throw new EkoValidationException("Yöneticinin telefonu zorunludur.");

            CreatedUser = await _users.CreateAsync(Username.Text, DisplayName.Text, Password.Password,
                "ADMIN", Phone.Text, UserIdentityNo.Text);

            Set("shop.name", ShopName.Text.Trim());
            Set("license.identity_no", IdentityNo.Text.Trim());
            Set("pos.terminal_no", TerminalNo.Text.Trim());
            // Both trial dates start as today's date in year-month-day form.
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            Set("trial.started_at", today);
            Set("trial.last_seen", today);
            // Set only stages rows in the context, so this one save commits all the staged
            // settings together.
            await _db.SaveChangesAsync();

            // ÖKC ayarı: marka YOK seçiliyse cihaz kapalı sayılır.
            EldaRen.Devices.OkcSettingsStore.Save(new EldaRen.Devices.OkcSettings {
                Enabled = OkcEnabled.IsChecked == true && OkcBrand.SelectedItem as string != "YOK",
                Brand = OkcBrand.SelectedItem as string ?? "YOK" });

            FileLogger.Write("App", "setup", $"İlk kurulum tamamlandı (kasa {_db.Settings.Find("pos.terminal_no")?.Value}).");
            DialogResult = true;
            Close();
        }
        catch (EkoValidationException ex) { Error.Text = ex.Message; }
        catch (Exception ex) { FileLogger.Write("App", "setup-error", ex.ToString()); Error.Text = "Kurulum tamamlanamadı. Tekrar deneyin."; }
    }

    /// <summary>
    /// Find also returns rows that were added to this context but not yet saved, so writing a key
    /// twice updates it instead of adding a second row.
    /// </summary>
    private void Set(string key, string value)
    {
        var row = _db.Settings.Find(key);
        if (row is null) _db.Settings.Add(new AppSetting { Key = key, Value = value });
        else row.Value = value;
    }
}
