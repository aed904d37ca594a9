/*
 * Dialog that shows a license result in detail and lets the user verify by identity number or open
 * purchase pages. Verify_Click queries the license server and lets LicensePolicy decide from the
 * fresh result and the cached one. A Valid result stores both the cache and the identity. The
 * window closes with DialogResult true only when the decision allows use. Render redraws every
 * field from _info and runs again after each verification.
 */
using System.Windows;
using EldaRen.Core;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

public partial class LicenseWindow : Window
{
    private readonly EkoDbContext _db;
    /// <summary>
    /// True when the window owns _db and must dispose it. See OnClosed.
    /// </summary>
    private readonly bool _ownDb;
    private LicenseInfo _info;

    /// <summary>
    /// Set only when a verification's decision allows use. Otherwise it keeps its default.
    /// </summary>
    public LicensePolicy.Decision Granted { get; private set; }

    public LicenseWindow(EkoDbContext db, LicenseInfo info, string reason, bool ownDb = true)
    {
        InitializeComponent();
        _db = db;
        _ownDb = ownDb;
        _info = info;
        Message.Text = reason;
        Render();
        // Fitting and focusing wait for Loaded, when the window has been laid out.
        Loaded += (_, _) =>
        {
            WindowFitter.Fit(this);
            IdentityBox.Focus();
            IdentityBox.SelectAll();
        };
    }

    private void Render()
    {
        // Any kind other than Valid or Invalid, NotLicensed included, shows the server-unreachable
        // text.
        StatusText.Text = _info.Kind switch
        {
            LicenseCheckKind.Valid => "✓ Lisans geçerli",
            LicenseCheckKind.Invalid => "✕ Lisans geçersiz",
            _ => "⚠ Sunucuya ulaşılamadı"
        };
        Durum.Text = string.IsNullOrWhiteSpace(_info.Status) ? "-" : _info.Status!;
        Musteri.Text = string.IsNullOrWhiteSpace(_info.CustomerName) ? "-" : _info.CustomerName!;
        // For a lifetime license, the type, end date and remaining days all show the same lifetime
        // label.
        Tip.Text = _info.IsLifetime ? "Süresiz" : (string.IsNullOrWhiteSpace(_info.LicenseType) ? "Süreli" : _info.LicenseType!);
        Baslangic.Text = _info.StartsAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "-";
        Bitis.Text = _info.IsLifetime ? "Süresiz" : (_info.ExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "-");
        Kalan.Text = _info.IsLifetime ? "Süresiz" : (_info.RemainingDays?.ToString() ?? "-");
        Cihaz.Text = _info.DeviceName + " (" + ShortId(_info.DeviceId) + ")";
        Kodlar.Text = _info.ProgramCode + " / " + _info.ModuleCode;
        Sunucu.Text = _info.ServerReachable ? "Bağlı" : "Bağlantı yok";

        // Modül durumları
        var okc = _info.OkcModule;
        // An inactive module shows the passive label. An active module with an end date shows days
        // left and the date, or the expired note once IsExpired is set. An active module with no
        // end date shows the unlimited label. The same pattern repeats for the next two modules.
        Okc.Text = okc.IsActive
            ? (okc.ExpiresAt is { } ooe ? (!okc.IsExpired ? $"Aktif • {okc.RemainingDays} gün kaldı (bitiş: {ooe.ToLocalTime():dd.MM.yyyy})" : "Aktif • Süresi dolmuş!") : "Aktif (süresiz)")
            : "Pasif";

        var ekores = _info.EkoresModule;
        Ekores.Text = ekores.IsActive
            ? (ekores.ExpiresAt is { } ee ? (!ekores.IsExpired ? $"Aktif • {ekores.RemainingDays} gün kaldı (bitiş: {ee.ToLocalTime():dd.MM.yyyy})" : "Aktif • Süresi dolmuş!") : "Aktif (süresiz)")
            : "Pasif";

        var ekogarson = _info.EkogarsonModule;
        Garson.Text = ekogarson.IsActive
            ? (ekogarson.ExpiresAt is { } ege ? (!ekogarson.IsExpired ? $"Aktif • {ekogarson.RemainingDays} gün kaldı (bitiş: {ekogarson.ExpiresAt?.ToLocalTime():dd.MM.yyyy})" : "Aktif • Süresi dolmuş!") : "Aktif (süresiz)")
            : "Pasif";
    }

    /// <summary>
    /// IDs longer than 12 characters show their first 12 plus an ellipsis.
    /// </summary>
    private static string ShortId(string? id) => string.IsNullOrWhiteSpace(id) ? "-" : (id.Length <= 12 ? id : id.Substring(0, 12) + "…");

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        string identity = IdentityBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(identity)) { Message.Text = "Lütfen T.C. veya Vergi No girin."; return; }
        // Disabling the window blocks repeat clicks while the request runs. The finally block
        // re-enables it, even after errors.
        IsEnabled = false;
        try
        {
            var server = _db.Settings.Find("license.server_url")?.Value;
            var client = new LicenseClient(LicenseStartup.ResolveSigningSecret(_db), serverBaseUrl: server);
            _info = await client.VerifyByIdentityAsync(identity);
            var cache = LicensePolicy.LoadCache();
            // The policy decision, not Kind alone, decides whether the window closes. Its Reason
            // is shown either way.
            var decision = LicensePolicy.Evaluate(_info, cache);
            // Only a Valid answer updates the cache and stores the identity. The setting is
            // inserted on first use and overwritten after that.
            if (_info.Kind == LicenseCheckKind.Valid)
            {
                LicensePolicy.SaveCache(LicensePolicy.ToCache(_info));
                // Kimliği de kaydet (ödeme/satın alma butonları için)
                var existing = _db.Settings.Find("license.identity_no");
                if (existing == null) _db.Settings.Add(new AppSetting { Key = "license.identity_no", Value = identity });
                else existing.Value = identity;
                _db.SaveChanges();
            }
            Message.Text = decision.Reason;
            Render();
            if (decision.Allowed)
            {
                Granted = decision;
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "verify-click-error", ex.ToString());
            Message.Text = "Doğrulama yapılamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.";
        }
        finally { IsEnabled = true; }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? server = _db.Settings.Find("license.server_url")?.Value;
            // A typed identity wins. With the box empty the stored identity is used instead, and
            // that may be null.
            string? identity = string.IsNullOrWhiteSpace(IdentityBox.Text) ? _db.Settings.Find("license.identity_no")?.Value : IdentityBox.Text.Trim();
            // The payment address from the last result is preferred, then its register address.
            string url = LicensePurchase.BuildUrl(LicensePurchase.ServerBase(server), identity, _info.PaymentUrl ?? _info.RegisterUrl);
            LicensePurchase.Open(url);
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "buy-open-error", ex.ToString());
            System.Windows.MessageBox.Show("Satın alma sayfası açılamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BuyEkores_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? server = _db.Settings.Find("license.server_url")?.Value;
            string? identity = string.IsNullOrWhiteSpace(IdentityBox.Text) ? _db.Settings.Find("license.identity_no")?.Value : IdentityBox.Text.Trim();
            // No address from the result is passed here. The module code picks the purchase page.
            string url = LicensePurchase.BuildUrl(LicensePurchase.ServerBase(server), identity, null, "ekores");
            LicensePurchase.Open(url);
            FileLogger.Write("License", "buy-ekores-open", "Ekores satın alma sayfası açıldı.");
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "buy-ekores-open-error", ex.ToString());
            System.Windows.MessageBox.Show("Satın alma sayfası açılamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BuyGarson_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? server = _db.Settings.Find("license.server_url")?.Value;
            string? identity = string.IsNullOrWhiteSpace(IdentityBox.Text) ? _db.Settings.Find("license.identity_no")?.Value : IdentityBox.Text.Trim();
            string url = LicensePurchase.BuildUrl(LicensePurchase.ServerBase(server), identity, null, "ekogarson");
            LicensePurchase.Open(url);
            FileLogger.Write("License", "buy-garson-open", "Ekogarson satın alma sayfası açıldı.");
        }
        catch (Exception ex)
        {
            FileLogger.Write("License", "buy-garson-open-error", ex.ToString());
            System.Windows.MessageBox.Show("Satın alma sayfası açılamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // An accepted dialog leaves the context undisposed. Otherwise an owned context is disposed
        // here.
        if (_ownDb && !(DialogResult ?? false)) _db.Dispose();
    }
}
