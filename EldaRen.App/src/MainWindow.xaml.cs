/*
 * Hosts the main shell window. The constructor fills the license and trial badges, hides menu
 * buttons the user may not use, restores the collapsed-menu state from settings and opens the
 * start module. A 30-minute timer and the Loaded event run the four license and trial warnings.
 * The F1–F9 keys, the nav buttons and startup all reach modules through ShowModule. ShowModule
 * checks permission, blocks leaving a non-empty sale basket and gates the restaurant module on its
 * license. It also tracks the active SaleView so the customer display can attach to it. Settings
 * go through the shared EkoDbContext, which is disposed when the window closes.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using EldaRen.Application;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Windows.Controls;

namespace EldaRen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Menu width when collapsed to a rail that shows only the toggle. NavToggle_Click treats any
    /// width above 100 as expanded, which separates this value from NavWidth.
    /// </summary>
    private const double NavRail = 52;
    private const double NavWidth = 220;

    private readonly EkoDbContext _db;
    private readonly User _user;
    private readonly LicenseInfo _license;
    private readonly TrialState? _trial;
    /// <summary>
    /// Runs the warning checks every 30 minutes while the window is alive. It is stopped in
    /// OnClosed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _okcTimer;
    /// <summary>
    /// Non-null only while the hosted module is a SaleView. ShowModule and OnClosing read its
    /// HasItems to block navigation and exit while the basket is full.
    /// </summary>
    private SaleView? _currentSale;
    private CustomerDisplayWindow? _customerDisplay;

    public MainWindow(EkoDbContext db, LicensePolicy.Decision license, User user, TrialState? trial = null)
    {
        InitializeComponent();
        _db = db;
        _user = user;
        _license = license.EffectiveLicense;
        _trial = trial;
        // Trial users see their remaining days. Licensed users see the customer name and the
        // reason given by the license decision.
        LicenseBadge.Text = trial is not null
            ? $"{user.DisplayName} • Deneme sürümü ({trial.RemainingDays} gün kaldı)"
            : $"{user.DisplayName} • Lisans: {license.EffectiveLicense.CustomerName} • {license.Reason}";
        if (trial is not null)
        {
            TrialBadge.Text = TrialPolicy.BadgeText(trial);
            TrialBadgeBorder.Visibility = Visibility.Visible;
        }
        RefreshOkcBadge();
        RefreshEkoresBadge();
        RefreshGarsonBadge();
        ApplyPermissions();
        // The stored value "1" means collapsed. A missing setting means expanded.
        ApplyNavCollapsed((_db.Settings.Find("nav.collapsed")?.Value ?? "0") == "1");
        // Opens the dashboard if permitted, otherwise the first permitted module.
        ShowModule(PermittedOrFirst("panel"));
        _okcTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _okcTimer.Tick += (_, _) =>
        {
            MaybeWarnOkc();
            MaybeWarnTrial();
            MaybeWarnEkores();
            MaybeWarnGarson();
        };
        _okcTimer.Start();
        // Runs the warnings once on load so the first check does not wait 30 minutes. Each method
        // stores the day it last warned, and its policy's ShouldWarn uses that to limit repeats.
        Loaded += (_, _) =>
        {
            MaybeWarnOkc();
            MaybeWarnTrial();
            MaybeWarnEkores();
            MaybeWarnGarson();
        };

        // Pencereyi ekran boyutuna sığdır (tablet/küçük ekranlarda taşmasın).
        Loaded += (_, _) =>
        {
            WindowState = WindowState.Maximized;
            ApplyZoom();
        };

        // The display is opened only after load, after the constructor's ShowModule call has
        // already run. So if the start module is the sale screen, it is attached here.
        Loaded += (_, _) =>
        {
            OpenCustomerDisplay();
            _currentSale?.AttachDisplay(_customerDisplay);
        };
    }

    /// <summary>Ayar açıksa ya da ikinci ekran varsa müşteri ekranını açar.</summary>
    private void OpenCustomerDisplay()
    {
        try
        {
            // Continues if the setting is "1" or at least two screens exist. With the setting off
            // and one screen, nothing opens.
            if (_db.Settings.Find("retail.customer_display")?.Value != "1"
                && System.Windows.Forms.Screen.AllScreens.Length < 2)
                return;
            // Closes any earlier display before opening a new one, so two never stay open at once.
            _customerDisplay?.Close();
            _customerDisplay = CustomerDisplayWindow.OpenOnSecondScreen();
            // The ?. handles OpenOnSecondScreen returning null, in which case nothing is shown.
            _customerDisplay?.ShowIdle(DisplayCompany());
        }
        catch (Exception ex) { FileLogger.Write("Sale", "display-error", ex.Message); }
    }

    private string DisplayCompany()
    {
        // The receipt header wins over the shop name. Null or whitespace-only values fall through
        // to the next choice, and finally to the fixed name.
        var header = _db.Settings.Find("receipt.header")?.Value?.Trim();
        if (!string.IsNullOrEmpty(header)) return header;
        var shop = _db.Settings.Find("shop.name")?.Value?.Trim();
        return string.IsNullOrEmpty(shop) ? "QuaveVel Eko" : shop;
    }

    private void ZoomHost_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => ApplyZoom();

    /// <summary>Referans 1600x900. Her şeyi daha küçük ekrana oturtmak için
    /// tüm arayüze tek bir büyütme/küçültme uygulanır; oranlar korunur.</summary>
    private void ApplyZoom()
    {
        // The size event can fire before the named elements exist.
        if (ZoomHost is null || ZoomRoot is null) return;
        var w = ZoomHost.ActualWidth;
        var h = ZoomHost.ActualHeight;
        // Skips the tiny or zero sizes that occur during layout.
        if (w < 50 || h < 50) return;
        // The smaller axis ratio wins, which keeps proportions. For example, 1280x720 gives
        // min(0.8, 0.8) = 0.8, and 1920x900 gives min(1.2, 1.0) = 1.0. The result is then held
        // between 0.5 and 2.5.
        var scale = Math.Min(w / 1600.0, h / 900.0);
        scale = Math.Clamp(scale, 0.5, 2.5);
        ZoomRoot.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
    }

    /// <summary>
    /// Only hides buttons and never shows them, so ApplyNavCollapsed makes them visible first. The
    /// restaurant button is hidden without an active restaurant license even when the user has the
    /// permission.
    /// </summary>
    private void ApplyPermissions()
    {
        foreach (var child in NavButtons.Children)
        {
            if (child is System.Windows.Controls.Button btn && btn.Tag is string tag)
            {
                var key = tag.Trim();
                if (!UserService.HasPermission(_user, key))
                    btn.Visibility = Visibility.Collapsed;
                else if (key == "restoran" && !_license.EkoresModule.IsActive)
                    btn.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void NavToggle_Click(object sender, RoutedEventArgs e)
    {
        // A width above 100 means the menu is expanded now, so this click collapses it. The new
        // state is then saved.
        var collapsed = NavPanel.Width > 100;
        ApplyNavCollapsed(collapsed);
        try
        {
            var s = _db.Settings.Find("nav.collapsed");
            if (s is null) _db.Settings.Add(new EldaRen.Core.AppSetting { Key = "nav.collapsed", Value = collapsed ? "1" : "0" });
            else s.Value = collapsed ? "1" : "0";
            // A save failure is only logged. The menu has already changed on screen but will open
            // in its old state next time.
            _db.SaveChanges();
        }
        catch (Exception ex) { FileLogger.Write("App", "nav-toggle-error", ex.Message); }
    }

    /// <summary>Menüyü daraltır/genişletir ve butonları gizler/gösterir.</summary>
    private void ApplyNavCollapsed(bool collapsed)
    {
        // Order matters here: show all buttons, let ApplyPermissions hide the forbidden ones,
        // then, if collapsed, hide all but the toggle. Expanding therefore restores only the
        // permitted buttons.
        NavPanel.Width = collapsed ? NavRail : NavWidth;
        NavToggle.Content = collapsed ? "▶" : "◀";
        NavToggle.ToolTip = collapsed ? "Menüyü göster" : "Menüyü gizle";
        foreach (var child in NavButtons.Children)
        {
            if (child is Button btn && btn != NavToggle)
                btn.Visibility = Visibility.Visible;
        }
        ApplyPermissions();

        if (!collapsed) return;
        // Daraltıldığında sadece toggle görünür kalsın
        foreach (var child in NavButtons.Children)
        {
            if (child is Button btn && btn != NavToggle)
                btn.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Kullanıcının yetkisi yoksa erişilebilir ilk menüyü döner.</summary>
    private string PermittedOrFirst(string preferred)
    {
        // If no module is permitted, returns the preferred key anyway, and ShowModule then shows
        // its no-permission message.
        if (UserService.HasPermission(_user, preferred)) return preferred;
        return UserService.Modules.Select(m => m.Item1)
            .FirstOrDefault(k => UserService.HasPermission(_user, k)) ?? preferred;
    }

    private void RefreshOkcBadge()
    {
        var okc = _license.OkcModule;
        OkcBadge.Text = OkcWarningPolicy.BadgeText(okc);
        // Red when inactive or expired, orange when 7 or fewer days remain, green otherwise. A
        // null RemainingDays counts as unlimited and gives green.
        OkcBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(
            !okc.IsActive || okc.IsExpired ? System.Windows.Media.Color.FromRgb(198, 40, 40)
            : (okc.RemainingDays ?? int.MaxValue) <= 7 ? System.Windows.Media.Color.FromRgb(239, 108, 0)
            : System.Windows.Media.Color.FromRgb(46, 125, 50));
    }

    private void RefreshEkoresBadge()
    {
        var ekores = _license.EkoresModule;
        EkoresBadge.Text = EkoresWarningPolicy.BadgeText(ekores);
        // Same thresholds as the ÖKC badge, but an inactive or expired module shows grey instead
        // of red.
        EkoresBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(
            !ekores.IsActive || ekores.IsExpired ? System.Windows.Media.Color.FromRgb(97, 97, 97)
            : (ekores.RemainingDays ?? int.MaxValue) <= 7 ? System.Windows.Media.Color.FromRgb(239, 108, 0)
            : System.Windows.Media.Color.FromRgb(46, 125, 50));
    }

    private void RefreshGarsonBadge()
    {
        var garson = _license.EkogarsonModule;
        GarsonBadge.Text = EkogarsonWarningPolicy.BadgeText(garson);
        // Same colour rules as the restaurant badge.
        GarsonBadgeBorder.Background = new System.Windows.Media.SolidColorBrush(
            !garson.IsActive || garson.IsExpired ? System.Windows.Media.Color.FromRgb(97, 97, 97)
            : (garson.RemainingDays ?? int.MaxValue) <= 7 ? System.Windows.Media.Color.FromRgb(239, 108, 0)
            : System.Windows.Media.Color.FromRgb(46, 125, 50));
    }

    private void MaybeWarnTrial()
    {
        if (_trial is null) return;
        try
        {
            var last = _db.Settings.Find("trial.warning_last_shown")?.Value;
            // The stored date is a yyyy-MM-dd string. The policy compares it with today to decide
            // whether to warn.
            if (!TrialPolicy.ShouldWarn(_trial, last, DateTime.Today)) return;
            new BalloonWindow($"Deneme sürenizin bitmesine {_trial.RemainingDays} gün kaldı. "
                + "Kesinti yaşamamak için lisansınızı alın.").Show();
            // Today is recorded only after the balloon is shown. If saving throws, the error is
            // only logged, so the warning can appear again on the next tick.
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            var s = _db.Settings.Find("trial.warning_last_shown");
            if (s is null) _db.Settings.Add(new EldaRen.Core.AppSetting { Key = "trial.warning_last_shown", Value = today });
            else s.Value = today;
            _db.SaveChanges();
            FileLogger.Write("License", "trial-warn", $"Deneme uyarısı gösterildi ({_trial.RemainingDays} gün).");
        }
        catch (Exception ex) { FileLogger.Write("License", "trial-warn-error", ex.Message); }
    }

    /// <summary>Zamanlayıcıyla ve pencere yüklenince çalışır; gerekiyorsa pencere içi uyarı gösterir.</summary>
    private void MaybeWarnOkc()
    {
        // Same show-then-record pattern as the trial warning, with its own settings key so each
        // module is limited separately.
        try
        {
            var last = _db.Settings.Find("okc.warning_last_shown")?.Value;
            if (!OkcWarningPolicy.ShouldWarn(_license.OkcModule, last, DateTime.Today)) return;
            new BalloonWindow(OkcWarningPolicy.Message(_license.OkcModule)).Show();
            var s = _db.Settings.Find("okc.warning_last_shown");
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (s is null) _db.Settings.Add(new EldaRen.Core.AppSetting { Key = "okc.warning_last_shown", Value = today });
            else s.Value = today;
            _db.SaveChanges();
            FileLogger.Write("License", "okc-warn", $"ÖKC uyarısı gösterildi: {OkcBadge.Text}");
        }
        catch (Exception ex) { FileLogger.Write("License", "okc-warn-error", ex.Message); }
    }

    /// <summary>
    /// Restaurant-module version of the same warning pattern.
    /// </summary>
    private void MaybeWarnEkores()
    {
        try
        {
            var last = _db.Settings.Find("ekores.warning_last_shown")?.Value;
            if (!EkoresWarningPolicy.ShouldWarn(_license.EkoresModule, last, DateTime.Today)) return;
            new BalloonWindow(EkoresWarningPolicy.Message(_license.EkoresModule)).Show();
            var s = _db.Settings.Find("ekores.warning_last_shown");
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (s is null) _db.Settings.Add(new EldaRen.Core.AppSetting { Key = "ekores.warning_last_shown", Value = today });
            else s.Value = today;
            _db.SaveChanges();
            FileLogger.Write("License", "ekores-warn", $"Restoran uyarısı gösterildi: {EkoresBadge.Text}");
        }
        catch (Exception ex) { FileLogger.Write("License", "ekores-warn-error", ex.Message); }
    }

    /// <summary>
    /// Waiter-module version of the same warning pattern.
    /// </summary>
    private void MaybeWarnGarson()
    {
        try
        {
            var last = _db.Settings.Find("ekogarson.warning_last_shown")?.Value;
            if (!EkogarsonWarningPolicy.ShouldWarn(_license.EkogarsonModule, last, DateTime.Today)) return;
            new BalloonWindow(EkogarsonWarningPolicy.Message(_license.EkogarsonModule)).Show();
            var s = _db.Settings.Find("ekogarson.warning_last_shown");
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (s is null) _db.Settings.Add(new EldaRen.Core.AppSetting { Key = "ekogarson.warning_last_shown", Value = today });
            else s.Value = today;
            _db.SaveChanges();
            FileLogger.Write("License", "garson-warn", $"Garson uyarısı gösterildi: {GarsonBadge.Text}");
        }
        catch (Exception ex) { FileLogger.Write("License", "garson-warn-error", ex.Message); }
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string module)
            ShowModule(module.Trim());
    }

    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var serverUrl = _db.Settings.Find("license.server_url")?.Value;
            var identity = _db.Settings.Find("license.identity_no")?.Value;
            // PaymentUrl is preferred over RegisterUrl. The last argument is null here, while
            // ShowModule passes "ekores" to ask for the restaurant product.
            var url = LicensePurchase.BuildUrl(
                LicensePurchase.ServerBase(serverUrl),
                identity,
                _license.PaymentUrl ?? _license.RegisterUrl,
                null);
            LicensePurchase.Open(url);
            FileLogger.Write("License", "buy-open", "Satın alma sayfası açıldı.");
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "buy-open-error", ex.ToString());
            System.Windows.MessageBox.Show("Satın alma sayfası açılamadı.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // F1–F9 go through ShowModule, so the permission, basket and license checks still apply.
        // All other keys fall through to base handling.
        var moduleByKey = new Dictionary<Key, string>
        {
            [Key.F1] = "satis",
            [Key.F2] = "stok",
            [Key.F3] = "cari",
            [Key.F4] = "fatura",
            [Key.F5] = "etiket",
            [Key.F6] = "terazi",
            [Key.F7] = "raporlar",
            [Key.F8] = "ayarlar",
            [Key.F9] = "panel"
        };
        if (moduleByKey.TryGetValue(e.Key, out var module))
        {
            ShowModule(module);
            // Marks the key as handled so it is not processed further.
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void ShowModule(string module)
    {
        if (!UserService.HasPermission(_user, module))
        {
            System.Windows.MessageBox.Show("Bu menü için yetkiniz yok.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Going to "satis" with a full basket is allowed and ends at the early return below,
        // keeping the same basket.
        if (_currentSale is not null && _currentSale.HasItems && module != "satis")
        {
            System.Windows.MessageBox.Show(
                "Sepette ürün var. Önce satışı tamamlayın ya da sepeti iptal edin.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            FileLogger.Write("Sale", "navigate-blocked", $"Dolu sepetle {module} engellendi.");
            return;
        }
        // Even with permission, the view never opens without an active license. The user is only
        // offered the purchase page.
        if (module == "restoran" && !_license.EkoresModule.IsActive)
        {
            var answer = System.Windows.MessageBox.Show(
                "Restoran modülü için lisans gerekli.\nŞimdi ekores lisansı almak için satın alma sayfası açılsın mı?",
                "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes)
            {
                try
                {
                    var serverUrl = _db.Settings.Find("license.server_url")?.Value;
                    var identity = _db.Settings.Find("license.identity_no")?.Value;
                    LicensePurchase.Open(LicensePurchase.BuildUrl(
                        LicensePurchase.ServerBase(serverUrl), identity, null, "ekores"));
                    FileLogger.Write("License", "buy-ekores-open", "Ekores satın alma sayfası açıldı (menü engeli).");
                }
                catch (Exception ex)
                {
                    FileLogger.Write("License", "buy-ekores-open-error", ex.ToString());
                    System.Windows.MessageBox.Show("Satın alma sayfası açılamadı.", "QuaveVel Eko",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            return;
        }
        // Reusing the open SaleView keeps its basket, where building a new one would replace it.
        if (module == "satis" && _currentSale is not null)
            return; // aktif satış ekranı zaten açık

        // Each navigation builds a new view sharing the same _db. Unknown keys get a
        // PlaceholderPage.
        var content = module switch
        {
            "panel" => new DashboardView(_db) as object,
            "satis" => new SaleView(_db, _user),
            "stok" => new StockListView(_db, _user.Username),
            "cari" => new CustomerListView(_db, _user.Username),
            "fatura" => new InvoiceListView(_db, _user.Username),
            "etiket" => new LabelPrintView(_db),
            "terazi" => new ScaleView(_db),
            "raporlar" => new ReportsView(_db),
            "ayarlar" => new SettingsView(_db, _user),
            "restoran" => new RestaurantView(_db, _user),
            _ => new PlaceholderPage(module) as object
        };
        // Leaving the sale screen sets this to null, so the basket checks stop applying.
        _currentSale = content as SaleView;
        _currentSale?.AttachDisplay(_customerDisplay);
        ModuleHost.Content = content;
        FileLogger.Write("App", "navigate", $"Modül açıldı: {module}");
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Setting Cancel keeps the window open while the basket has items.
        if (_currentSale is not null && _currentSale.HasItems)
        {
            System.Windows.MessageBox.Show(
                "Sepette ürün var. Program kapatılamaz.\nÖnce satışı tamamlayın ya da sepeti iptal edin.",
                "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
            FileLogger.Write("Sale", "exit-blocked", "Dolu sepetle çıkış engellendi.");
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Stops the timer and closes the customer display, ignoring any error from closing it. It then
    /// disposes the shared context, so nothing may use _db afterwards.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _okcTimer.Stop();
        try { _customerDisplay?.Close(); }
        catch { }
        _customerDisplay = null;
        _db.Dispose();
    }
}
