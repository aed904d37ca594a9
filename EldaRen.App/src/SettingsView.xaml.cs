/*
 * A settings screen that loads stored values into its controls and writes edited values back when
 * a section's save button is pressed. Most values are rows in the settings table of the shared
 * database context, read through Find and staged through Set; nothing reaches storage until a
 * handler calls SaveChanges. Device (ÖKC) settings are kept in OkcSettingsStore instead, and
 * ReadOkc rebuilds them from the form each time a device button is pressed, so tests and device
 * operations use unsaved edits. The license and update handlers can close the host or main window
 * after their dialogs finish.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using EldaRen.Core;
using EldaRen.Devices;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Shared by every handler. Set only stages changes here, so any SaveChanges call also
        /// persists whatever an earlier handler staged but did not save.
        /// </summary>
        private readonly EkoDbContext _db;
        /// <summary>
        /// Never null after construction. Role decides whether the admin-only buttons are shown,
        /// and Id is passed to the user list window.
        /// </summary>
        private readonly User _user;

        public SettingsView(EkoDbContext db, User? user = null)
        {
            InitializeComponent();
            _db = db;
            // With no user passed in, a placeholder with the "ADMIN" role is used, so both
            // admin-only buttons become visible.
            _user = user ?? new User { Username = "?", DisplayName = "?", Role = "ADMIN" };
            // The role check is an exact, case-sensitive string comparison, so "admin" would hide
            // the button.
            UsersButton.Visibility = _user.Role == "ADMIN" ? Visibility.Visible : Visibility.Collapsed;
            LicenseButton.Visibility = _user.Role == "ADMIN" ? Visibility.Visible : Visibility.Collapsed;

            // ÖKC ayarları
            OkcBrand.ItemsSource = new[] { "YOK", "HUGIN", "INPOS", "DIGER" };
            OkcConn.ItemsSource = new[] { "SERIAL", "TCP" };
            // The handler is attached before SelectedItem is assigned below, so loading the stored
            // brand already updates the panel. The explicit call further down covers the case
            // where the selection does not change, for example when the stored brand is not in the
            // list and SelectedItem stays null.
            OkcBrand.SelectionChanged += (_, _) => ApplyBrandVisibility();
            // Loaded once here. The same object fills the controls and supplies the receipt limit
            // further down.
            var okc = OkcSettingsStore.Load();
            OkcEnabled.IsChecked = okc.Enabled;
            OkcBrand.SelectedItem = okc.Brand;
            OkcConn.SelectedItem = okc.ConnectionType;
            OkcPort.Text = okc.PortOrIp;
            // Numbers are shown as plain text. ReadOkc parses them back and substitutes a fallback
            // when parsing fails.
            OkcBaud.Text = okc.BaudOrPort.ToString();
            OkcServiceUrl.Text = okc.ServiceUrl;
            OkcSerial.Text = okc.SerialNo;
            OkcMac.Text = okc.HuginTokenId;
            OkcSoftwareId.Text = okc.HuginOkcId;
            InposLibDir.Text = okc.LibraryDirectory;
            InposAppNo.Text = okc.ApplicationNo.ToString();
            InposTimeout.Text = okc.TimeoutMs.ToString();
            InposBlockKeys.IsChecked = okc.BlockKeysOnConnect;
            Vat0.Text   = okc.InposVat0Section.ToString();
            Vat1.Text   = okc.InposVat1Section.ToString();
            Vat10.Text  = okc.InposVat10Section.ToString();
            Vat20.Text  = okc.InposVat20Section.ToString();
            ApplyBrandVisibility();
            // The terminal number lives in the database rather than in the device store, with "1"
            // as the default. ReadOkc copies it into KasaNo.
            TerminalNo.Text = _db.Settings.Find("pos.terminal_no")?.Value ?? "1";
            // Shown with "N2" in the current culture, for example 1500 becomes "1,500.00" under
            // en-US, while zero or a negative limit shows "0". ParseLimit accepts group
            // separators, so the text reads back correctly under the same culture.
            OkcReceiptLimit.Text = okc.ReceiptLimit > 0 ? okc.ReceiptLimit.ToString("N2") : "0";

            // A missing key counts as enabled, and any stored value other than "0" also counts as
            // enabled.
            GarsonApiEnabled.IsChecked = (_db.Settings.Find("garson.api_enabled")?.Value ?? "1") != "0";
            GarsonApiPort.Text = _db.Settings.Find("garson.api_port")?.Value ?? "5288";

            AutoBackupDays.Text = _db.Settings.Find("backup.auto_days")?.Value ?? "7";

            ShopName.Text = _db.Settings.Find("shop.name")?.Value ?? string.Empty;
            ShopAddress.Text = _db.Settings.Find("shop.address")?.Value ?? string.Empty;
            ShopPhone.Text = _db.Settings.Find("shop.phone")?.Value ?? string.Empty;
            // Görünüm
            ThemeBox.ItemsSource = new[] { "Sistem", "Açık", "Koyu" };
            // Maps the stored mode constant to its display text, with a missing or unknown value
            // shown as "Sistem". Theme_Changed maps it back, but it ignores this assignment
            // because the control is not yet loaded.
            ThemeBox.SelectedItem = (Find("theme.mode") ?? ThemeService.SystemMode) switch
            {
                ThemeService.Light => "Açık",
                ThemeService.Dark => "Koyu",
                _ => "Sistem"
            };

            // Perakende
            CustomerDisplayEnabled.IsChecked = Find("retail.customer_display") == "1";
            // Only an exact "1" checks this box, so a missing key means off. That is the opposite
            // default from the API flag above.
            StockWarnZero.IsChecked = Find("stock.warn_on_zero") == "1";
            ReceiptHeader.Text = Find("receipt.header") ?? string.Empty;
            ReceiptFooter.Text = Find("receipt.footer") ?? string.Empty;
            ReceiptTypeBox.ItemsSource = new[] { "Yazarkasa Fişi (ÖKC)", "Satış Fişi (80mm)" };
            // Index 1 is chosen only for a stored "INFO". Any other value, including a missing
            // key, selects the fiscal option, which RetailSave_Click stores as "FISCAL".
            ReceiptTypeBox.SelectedIndex = Find("receipt.type") == "INFO" ? 1 : 0;

            RefreshDbStatus();
            RefreshUpdateStatus();
        }

        /// <summary>
        /// Returns null both when the row is missing and when its Value is null, so callers cannot
        /// tell the two cases apart.
        /// </summary>
        private string? Find(string key) => _db.Settings.Find(key)?.Value;

        /// <summary>
        /// Inserts or updates without saving. DbSet.Find also returns entities that are tracked as
        /// Added, so two Set calls on the same new key before a save update one entity instead of
        /// adding it twice.
        /// </summary>
        private void Set(string key, string value)
        {
            var setting = _db.Settings.Find(key);
            if (setting is null)
            {
                _db.Settings.Add(new AppSetting { Key = key, Value = value });
                return;
            }
            setting.Value = value;
        }

        private void Users_Click(object sender, RoutedEventArgs e)
        {
            // Passes the current user's Id. For the placeholder user this is the default Id value.
            new UserListWindow(_db, _user.Id) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>
        /// The button stays disabled while the check and the dialog run, so the handler cannot be
        /// re-entered. The finally block re-enables it even when an exception is caught.
        /// </summary>
        private async void LicenseInfo_Click(object sender, RoutedEventArgs e)
        {
            LicenseButton.IsEnabled = false;
            try
            {
                var resolved = await LicenseStartup.CheckAsync(_db);
                // The freshly resolved license is evaluated together with the cached result, and
                // the decision's Reason is shown in the license window.
                var decision = LicensePolicy.Evaluate(resolved, LicensePolicy.LoadCache());
                var window = new LicenseWindow(_db, resolved, decision.Reason, false)
                {
                    Owner = Window.GetWindow(this),
                };
                window.ShowDialog();
                // The program restarts only when the dialog granted an allowed license and the
                // user answers Yes.
                if (window.Granted is { Allowed: true } &&
                    MessageBox.Show(
                        "Lisans doğrulandı. Değişikliğin uygulanması için program yeniden başlatılsın mı?",
                        "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // A new instance is started, then closing the host window ends this one.
                    var exe = Environment.ProcessPath;
                    // If the process path is unavailable, no new instance starts, but the host
                    // window is still closed.
                    if (!string.IsNullOrEmpty(exe))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
                    Window.GetWindow(this)?.Close();
                }
            }
            catch (Exception ex)
            {
                FileLogger.Write("License", "settings-open-error", ex.ToString());
                MessageBox.Show("Lisans ekranı açılamadı.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                LicenseButton.IsEnabled = true;
            }
        }


        private void Theme_Changed(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded is false while the constructor runs, so the initial SelectedItem assignment
            // neither writes the setting nor re-applies the theme.
            if (!IsLoaded) return;
            var mode = (ThemeBox.SelectedItem as string) switch
            {
                "Açık" => ThemeService.Light,
                "Koyu" => ThemeService.Dark,
                _ => ThemeService.SystemMode
            };
            // Saved immediately, unlike the other sections. This also flushes any changes that
            // were staged earlier.
            Set("theme.mode", mode);
            _db.SaveChanges();
            ThemeService.Apply(mode);
        }

        private void RetailSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Set("retail.customer_display", CustomerDisplayEnabled.IsChecked == true ? "1" : "0");
                Set("stock.warn_on_zero", StockWarnZero.IsChecked == true ? "1" : "0");
                Set("receipt.header", ReceiptHeader.Text.Trim());
                Set("receipt.footer", ReceiptFooter.Text.Trim());
                // Index 1 is stored as "INFO" and any other index as "FISCAL", which matches the
                // mapping the constructor reads.
                Set("receipt.type", ReceiptTypeBox.SelectedIndex == 1 ? "INFO" : "FISCAL");
                _db.SaveChanges();
                MessageBox.Show("Perakende ayarları kaydedildi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { FileLogger.Write("App", "retail-save-error", ex.ToString()); MessageBox.Show("Kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // ---------- ÖKC ----------
        private void ApplyBrandVisibility()
        {
            // The panel is shown only for the one brand string compared here. Any other brand, or
            // no selection, collapses it.
            InposPanel.Visibility = OkcBrand.SelectedItem as string == "INPOS"
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the device settings from the controls and never throws on bad input. Baud "abc"
        /// becomes 9600, ApplicationNo "0" becomes 1, and a timeout of "500" is clamped to 1000,
        /// "30000" to 10000, while "x" becomes 5000.
        /// </summary>
        private OkcSettings ReadOkc() => new()
        {
            Enabled = OkcEnabled.IsChecked == true,
            Brand = OkcBrand.SelectedItem as string ?? "YOK",
            ConnectionType = OkcConn.SelectedItem as string ?? "SERIAL",
            PortOrIp = OkcPort.Text.Trim(),
            BaudOrPort = int.TryParse(OkcBaud.Text.Trim(), out var b) ? b : 9600,
            KasaNo = TerminalNo.Text.Trim(),
            ServiceUrl = OkcServiceUrl.Text.Trim(),
            SerialNo = OkcSerial.Text.Trim().ToUpperInvariant(),
            HuginTokenId = OkcMac.Text.Trim(),
            HuginOkcId = OkcSoftwareId.Text.Trim(),
            // Bu ekranda gösterilmeyen alan: kayıtlı değer korunur
            IntegrationType = OkcSettingsStore.Load().IntegrationType,
            LibraryDirectory = InposLibDir.Text.Trim(),
            ApplicationNo = int.TryParse(InposAppNo.Text.Trim(), out var a) && a > 0 ? a : 1,
            TimeoutMs = int.TryParse(InposTimeout.Text.Trim(), out var to) ? Math.Clamp(to, 1000, 10000) : 5000,
            BlockKeysOnConnect = InposBlockKeys.IsChecked == true,
            InposVat0Section   = ParseSection(Vat0.Text,  4),
            InposVat1Section   = ParseSection(Vat1.Text,  3),
            InposVat10Section  = ParseSection(Vat10.Text, 2),
            InposVat20Section  = ParseSection(Vat20.Text, 1),
            ReceiptLimit = ParseLimit(OkcReceiptLimit.Text),
        };

        /// <summary>
        /// Accepts 1 to 99 only. An empty string, "0", "100" or "-1" gives the caller's fallback,
        /// and byte.TryParse already rejects anything above 255.
        /// </summary>
        private static byte ParseSection(string? text, byte fallback)
            => byte.TryParse((text ?? string.Empty).Trim(), out var v) && v is >= 1 and <= 99 ? v : fallback;

        /// <summary>
        /// Unparseable or negative input gives 0. decimal.Round uses banker's rounding by default,
        /// so "12.345" becomes 12.34 and "12.355" becomes 12.36.
        /// </summary>
        private static decimal ParseLimit(string? text)
        {
            var t = (text ?? string.Empty).Trim();
            return decimal.TryParse(t, System.Globalization.NumberStyles.Number,
                       System.Globalization.CultureInfo.CurrentCulture, out var v) && v >= 0
                ? decimal.Round(v, 2) : 0m;
        }

        /// <summary>
        /// Creates a new driver on each call. Any brand not matched here, including "YOK", gets
        /// NullOkcService.
        /// </summary>
        private static IOkcService DriverFor(string brand) => brand switch
        {
            "HUGIN" => new HuginOkcService(),
            "INPOS" => new InposOkcService(),
            _ => new NullOkcService()
        };

        /// <summary>
        /// Reads every device record, keeps those for this machine, and lets the user pick one when
        /// there are several. It then copies the chosen record into the form and saves through
        /// OkcSave_Click.
        /// </summary>
        private void OkcImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var all = QuaveVelOkcReader.ReadAll(null);
                var devices = QuaveVelOkcReader.ForThisMachine(all, null);
                // When nothing matches, the source path is shown and the form is left unchanged.
                if (devices.Count == 0)
                {
                    OkcStatus.Text = "QuaveVel ÖKC kaydı bulunamadı:\n"
                        + QuaveVelOkcReader.DefaultSourcePath;
                    return;
                }

                QuaveVelOkcDevice chosen = devices[0];
                if (devices.Count > 1)
                {
                    var pick = new OkcDevicePickWindow(devices) { Owner = Window.GetWindow(this) };
                    // Cancelling the picker, or closing it without a selection, leaves the form
                    // untouched.
                    if (pick.ShowDialog() != true || pick.Selected is null) return;
                    chosen = pick.Selected;
                }

                var okc = QuaveVelOkcReader.ToEkoSettings(chosen);
                OkcEnabled.IsChecked = true;
                OkcBrand.SelectedItem = okc.Brand;
                // The connection type is set to TCP whatever the record contains.
                OkcConn.SelectedItem = "TCP";
                OkcPort.Text = okc.PortOrIp;
                OkcBaud.Text = okc.BaudOrPort.ToString();
                OkcServiceUrl.Text = okc.ServiceUrl;
                OkcSerial.Text = okc.SerialNo;
                TerminalNo.Text = okc.KasaNo;
                // Fields not filled above, such as the token ids and the panel fields, are saved
                // with whatever the form currently shows.
                OkcSave_Click(sender, e);
                // OkcSave_Click catches its own errors and writes a failure into OkcStatus, which
                // then stays shown.
                if (OkcStatus.Text == "Kaydedilemedi.") return;
                OkcStatus.Text = $"Aktarıldı: {chosen.DeviceName} ({chosen.Brand}, SN:{chosen.SerialNo}) — kaydedildi.";
                FileLogger.Write("Okc", "import", "QuaveVel'tan aktarıldı: " + chosen.Brand + " " + chosen.SerialNo);
            }
            catch (Exception ex)
            {
                FileLogger.Write("Okc", "import-error", ex.ToString());
                OkcStatus.Text = "Aktarım başarısız.";
            }
        }

        private async void OkcTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var okc = ReadOkc();
                // This brand uses its own test call. All other brands go through DriverFor and
                // TestConnectionAsync.
                if (okc.Brand == "INPOS")
                {
                    var inpos = new InposOkcService();
                    OkcResult inposResult = await inpos.InposTestAsync(okc);
                    OkcStatus.Text = "INPOS: " + inposResult.Message;
                    return;
                }
                var driver = DriverFor(okc.Brand);
                var result = await driver.TestConnectionAsync(okc);
                OkcStatus.Text = (driver.DriverName + ": " + result.Message);
            }
            catch (Exception ex) { FileLogger.Write("Okc", "test-error", ex.ToString()); OkcStatus.Text = "Bağlantı testi başarısız."; }
        }

        /// <summary>
        /// Writes the device store first and the database second. If the store write throws, the
        /// database is untouched; if SaveChanges throws, the store has already been written. The
        /// failure text is compared literally by OkcImport_Click, so the two must stay identical.
        /// </summary>
        private void OkcSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OkcSettingsStore.Save(ReadOkc());
                // The terminal number is kept in both places, as KasaNo in the store and as this
                // database row.
                Set("pos.terminal_no", TerminalNo.Text.Trim());
                _db.SaveChanges();
                OkcStatus.Text = "ÖKC ayarları kaydedildi.";
                FileLogger.Write("Okc", "settings-save", $"ÖKC ayarları güncellendi (etkin={OkcEnabled.IsChecked}).");
            }
            catch (Exception ex) { FileLogger.Write("Okc", "settings-save-error", ex.ToString()); OkcStatus.Text = "Kaydedilemedi."; }
        }

        // ---------- INPOS operasyonları ----------
        private InposOkcService Inpos() => new();

        /// <summary>
        /// Reports progress in the status line before the device call starts.
        /// </summary>
        private async void InposReadVat_Click(object sender, RoutedEventArgs e)
        {
            OkcStatus.Text = "Kısım bilgileri okunuyor...";
            // The form is read on the UI thread; only the device call runs on a worker thread, so
            // the UI stays responsive while the device answers.
            var settings = EldaRen.Devices.Inpos.InposDeviceSettings.FromOkc(ReadOkc());
            // The call returns a success flag, a message and the list of sections, which are
            // deconstructed here.
            var (ok, message, sections) = await System.Threading.Tasks.Task.Run(() =>
                new EldaRen.Devices.Inpos.InposFiscalService().ReadVatSections(settings));
            // On failure only the device message is shown, and nothing is logged.
            if (!ok) { OkcStatus.Text = message; return; }
            // Each section is logged on its own line before the summary is built.
            foreach (var (no, description, vatRate) in sections)
                FileLogger.Write("Okc", "vat-section", $"Kısım={no} Ad={description} KDV={vatRate}");
            OkcStatus.Text = "Kısım listesi günlüğe yazıldı:\n"
                + string.Join("\n", sections.Select(s => $"Kısım {s.Item1}: {s.Item2} (KDV {s.Item3})"));
            MessageBox.Show(OkcStatus.Text, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void InposStatus_Click(object sender, RoutedEventArgs e)
        {
            // Like the other device buttons, it creates a new service and reads the current,
            // possibly unsaved, form.
            var r = await Inpos().InposStatusAsync(ReadOkc());
            OkcStatus.Text = "INPOS durum: " + r.Message;
        }

        private async void InposLast_Click(object sender, RoutedEventArgs e)
        {
            var r = await Inpos().InposLastReceiptAsync(ReadOkc());
            OkcStatus.Text = "INPOS son fiş: " + r.Message;
        }

        private async void InposCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling an open receipt on the device runs only after the user confirms.
            if (MessageBox.Show("Cihazdaki AÇIK fiş iptal edilsin mi?", "QuaveVel Eko",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var r = await Inpos().InposCancelAsync(ReadOkc());
            OkcStatus.Text = "INPOS iptal: " + r.Message;
        }

        private async void InposX_Click(object sender, RoutedEventArgs e)
        {
            var r = await Inpos().InposXAsync(ReadOkc());
            OkcStatus.Text = "INPOS X: " + r.Message;
        }

        private async void InposZ_Click(object sender, RoutedEventArgs e)
        {
            // The Z report runs only after confirmation, since the prompt warns that daily totals
            // are reset.
            if (MessageBox.Show("Z RAPORU alınsın mı? (Günlük toplamlar sıfırlanır!)", "QuaveVel Eko",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var r = await Inpos().InposZAsync(ReadOkc());
            OkcStatus.Text = "INPOS Z: " + r.Message;
        }

        private void ShopSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Set("shop.name", ShopName.Text.Trim());
                Set("shop.address", ShopAddress.Text.Trim());
                Set("shop.phone", ShopPhone.Text.Trim());
                _db.SaveChanges();
                MessageBox.Show("İşletme bilgileri kaydedildi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { FileLogger.Write("App", "shop-save-error", ex.ToString()); MessageBox.Show("Kaydedilemedi.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            // Backup returns the path it wrote, which is shown to the user before the status text
            // is refreshed.
            try { var path = EkoDatabase.Backup(); MessageBox.Show("Yedek alındı:\n" + path, "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); RefreshDbStatus(); }
            catch (Exception ex) { FileLogger.Write("Database", "backup-ui-error", ex.ToString()); MessageBox.Show("Yedek alınamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            new RestoreWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void AutoBackupSave_Click(object sender, RoutedEventArgs e)
        {
            // Accepts whole numbers from 0 to 365. Anything else shows a message and saves
            // nothing.
            if (!int.TryParse(AutoBackupDays.Text.Trim(), out var days) || days < 0 || days > 365)
            {
                MessageBox.Show("0–365 arasında bir değer girin.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // No confirmation message is shown after a successful save.
            Set("backup.auto_days", days.ToString());
            _db.SaveChanges();
        }

        private void Integrity_Click(object sender, RoutedEventArgs e)
        {
            // Errors are only logged, and no message is shown to the user.
            try { MessageBox.Show("Bütünlük denetimi: " + EkoDatabase.IntegrityCheck(), "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { FileLogger.Write("Database", "integrity-ui-error", ex.ToString()); }
        }

        private void RefreshDbStatus()
        {
            // Shows only the configured paths and does not check that they exist.
            DbStatus.Text = $"Dosya: {AppPaths.DatabaseFile}\nKlasör: {AppPaths.BackupDir} (yedekler)";
        }

        // ---------- Garson mobil API ----------
        private void GarsonApiSave_Click(object sender, RoutedEventArgs e)
        {
            // Ports outside 1 to 65535, or text that does not parse, are rejected before anything
            // is staged.
            if (!int.TryParse(GarsonApiPort.Text.Trim(), out var port) || port < 1 || port > 65535)
            {
                MessageBox.Show("Port 1–65535 arasında olmalı.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Set("garson.api_enabled", GarsonApiEnabled.IsChecked == true ? "1" : "0");
            Set("garson.api_port", port.ToString());
            _db.SaveChanges();
            // The message tells the user that the change takes effect after a restart.
            MessageBox.Show("Garson API ayarı kaydedildi. Değişiklik yeniden başlatınca uygulanır.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------- Güncelleme ----------
        private void RefreshUpdateStatus()
        {
            UpdateStatus.Text = "Kurulu sürüm: " + UpdateService.CurrentVersion();
        }

        private async void UpdateCheck_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the check and the dialog, then re-enabled in the finally block on
            // every path.
            UpdateCheckButton.IsEnabled = false;
            try
            {
                UpdateStatus.Text = "Güncellemeler denetleniyor...";
                var service = new UpdateService();
                // The version URL setting may be null when the key is missing. A null manifest is
                // treated as "up to date".
                var manifest = await service.CheckAsync(Find("update.version_url"));
                if (manifest is null)
                {
                    UpdateStatus.Text = "Program güncel (sürüm " + UpdateService.CurrentVersion() + ").";
                    return;
                }
                UpdateStatus.Text = $"Yeni sürüm bulundu: {manifest.Version} (kurulu: {UpdateService.CurrentVersion()}).";
                var dialog = new UpdateDialog(manifest, UpdateService.CurrentVersion()) { Owner = Window.GetWindow(this) };
                dialog.ShowDialog();
                // When the dialog reports that an update was started, the application's main
                // window is closed. Otherwise the installed version text is shown again.
                if (dialog.Updated)
                {
                    MessageBox.Show("Kurulum başlatıldı. Program kapatılıyor.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                    System.Windows.Application.Current.MainWindow?.Close();
                }
                else
                {
                    RefreshUpdateStatus();
                }
            }
            catch (Exception ex)
            {
                FileLogger.Write("Update", "manual-check-error", ex.ToString());
                UpdateStatus.Text = "Denetim başarısız (bağlantı yoksa daha sonra tekrar deneyin).";
            }
            finally
            {
                UpdateCheckButton.IsEnabled = true;
            }
        }
    }
}
