using System.Diagnostics;
using System.Windows;
using EldaRen.Infrastructure;

namespace EldaRen.App;

public partial class UpdateDialog : System.Windows.Window
{
    private readonly UpdateManifest _manifest;
    private bool _working;

    public bool Updated { get; private set; }

    /// <summary>
    /// Shows the version change and release notes; a mandatory update hides No, so Yes or closing
    /// the window are the only ways out.
    /// </summary>
    public UpdateDialog(UpdateManifest manifest, string current)
    {
        InitializeComponent();
        _manifest = manifest;
        VersionText.Text = $"Sürüm {current} → {manifest.Version}" + (manifest.Mandatory ? "  (zorunlu)" : "");
        NotesText.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes) ? "Değişiklik notu yok." : manifest.ReleaseNotes;
        if (manifest.Mandatory) NoButton.Visibility = Visibility.Collapsed;
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Downloads the installer with progress, checks its SHA-256, backs up the database, then
    /// launches the installer and closes with Updated and DialogResult true. Each failure stops
    /// before anything is launched.
    /// </summary>
    private async void Yes_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so this flag keeps repeated clicks from starting a second run
        // while awaits are pending.
        if (_working) return;
        _working = true;
        YesButton.IsEnabled = false;
        NoButton.IsEnabled = false;
        var svc = new UpdateService();
        try
        {
            StatusText.Text = "Kurulum dosyası indiriliyor...";
            Progress.Visibility = Visibility.Visible;
            var path = await svc.DownloadAsync(_manifest, (done, total) =>
            {
                // Progress is posted through the Dispatcher because the callback may run off the
                // UI thread. It is only set when the total is known, e.g. 5 of 20 bytes gives 25.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (total is > 0) Progress.Value = done * 100.0 / total.Value;
                }));
            });

            StatusText.Text = "Dosya doğrulanıyor...";
            if (!UpdateService.VerifySha256(path, _manifest.Sha256))
            {
                StatusText.Text = "İndirilen dosya bozuk (imza tutmadı). Güncelleme iptal edildi.";
                // Only Yes is re-enabled here; No stays disabled.
                YesButton.IsEnabled = true;
                _working = false;
                return;
            }

            StatusText.Text = "Güncelleme öncesi yedek alınıyor...";
            string backup;
            try
            {
                // The backup runs on the thread pool; if it throws, the installer is never
                // started.
                backup = await Task.Run(EldaRen.Persistence.EkoDatabase.Backup);
            }
            catch (Exception bex)
            {
                FileLogger.Write("Update", "backup-error", bex.ToString());
                StatusText.Text = "Yedek alınamadı, güncelleme DURDURULDU. Hiçbir şey değişmedi.";
                YesButton.IsEnabled = true;
                _working = false;
                return;
            }
            FileLogger.Write("Update", "install", $"Kuruluma geçiliyor: {path} (yedek: {backup})");
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Updated = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Update", "install-error", ex.ToString());
            StatusText.Text = "Güncelleme başarısız. Hiçbir şey değişmedi.";
            YesButton.IsEnabled = true;
            NoButton.IsEnabled = true;
            _working = false;
        }
    }
}
