/*
 * Runs the full-screen receipt status window. While the receipt goes to the device it uses
 * SetSending and SetStatus, and ShowResult then shows the outcome. A success starts a four-second
 * auto-close timer. A failure shows the buttons picked by the retryable and deviceCancel flags.
 * Retry and device cancel await caller-supplied delegates under IsBusy, while voiding asks for
 * confirmation, invokes OnVoidSale and closes. The public updaters can be called off the UI thread
 * and queue their work on the Dispatcher.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace EldaRen.App;

/// <summary>
/// Tam ekran durum penceresi: fiş yazdırılırken "Fiş gönderiliyor...", başarılıysa
/// "Satış tamamlanmıştır", başarısızsa hata + seçenekler (Tekrar Dene / Cihazdaki Fişi İptal Et /
/// Satışı İptal Et / Tamam).
/// </summary>
public partial class FiscalProgressWindow : Window
{
    private readonly DispatcherTimer _autoClose;
    public string? DocumentNo { get; private set; }
    public bool IsClosed { get; private set; }

    /// <summary>Yeniden dene.</summary>
    public Func<Task>? OnRetry { get; set; }
    /// <summary>Cihazdaki takılı/açık fişi iptal et. Dönüş: kullanıcıya gösterilecek mesaj.</summary>
    public Func<Task<string>>? OnCancelDevice { get; set; }
    /// <summary>Satışı iptal et (sepet temizle) — çağıran taraf halleder.</summary>
    public Action? OnVoidSale { get; set; }

    /// <summary>
    /// True while a retry or device-cancel delegate is being awaited. Both handlers return at once
    /// while it is set, so a second click cannot start an overlapping run.
    /// </summary>
    public bool IsBusy { get; private set; }

    public FiscalProgressWindow()
    {
        InitializeComponent();
        _autoClose = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _autoClose.Tick += (_, _) => Close();
    }

    /// <summary>Gönderim aşamasında canlı durum.</summary>
    public void SetStatus(string detail)
    {
        // The sending code may call this from a worker thread. In that case the text update is
        // queued with BeginInvoke, and the method returns without waiting for it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => DetailText.Text = detail);
            return;
        }
        DetailText.Text = detail;
    }

    public void ShowResult(bool ok, string detail, string? documentNo = null, bool retryable = false, bool deviceCancel = false)
    {
        // Set on the calling thread before the UI work is queued, so a caller can read DocumentNo
        // right after this call. A failure clears any earlier number.
        DocumentNo = ok ? documentNo : null;
        void Apply()
        {
            if (ok)
            {
                IconBorder.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
                IconText.Text = "✔";
                IconText.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                TitleText.Text = "Satış tamamlanmıştır";
                // Example: detail "OK" with documentNo "12" gives two lines, the detail and then
                // the document number line. A null or blank number shows only the detail.
                DetailText.Text = string.IsNullOrWhiteSpace(documentNo) ? detail : $"{detail}\nBelge No: {documentNo}";
                FailButtons.Visibility = Visibility.Collapsed;
                VoidButton.Visibility = Visibility.Collapsed;
                _autoClose.Start();
            }
            else
            {
                IconBorder.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE));
                IconText.Text = "✕";
                IconText.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
                TitleText.Text = "Fiş yazdırılamadı";
                DetailText.Text = detail + "\nSatış KAYDEDİLMEDİ, sepet korunuyor.";
                // Retry and void both follow the retryable flag, so a non-retryable failure leaves
                // only the OK button. The device-cancel button follows its own flag.
                FailButtons.Visibility = retryable ? Visibility.Visible : Visibility.Collapsed;
                DeviceCancelButton.Visibility = deviceCancel ? Visibility.Visible : Visibility.Collapsed;
                VoidButton.Visibility = retryable ? Visibility.Visible : Visibility.Collapsed;
            }
            OkButton.Visibility = Visibility.Visible;
        }

        if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke((Action)Apply);
        else Apply();
    }

    /// <summary>Ön gönderim aşaması: mavi "gönderiliyor" durumu.</summary>
    public void SetSending()
    {
        void Apply()
        {
            IconBorder.Background = new SolidColorBrush(Color.FromRgb(0xE3, 0xF2, 0xFD));
            IconText.Text = "🧾";
            IconText.Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0));
            TitleText.Text = "Fiş yazarkasaya gönderiliyor...";
            FailButtons.Visibility = Visibility.Collapsed;
            VoidButton.Visibility = Visibility.Collapsed;
            OkButton.Visibility = Visibility.Collapsed;
            // Stops a timer left running by an earlier success, so it cannot close the window
            // during the new send.
            _autoClose.Stop();
        }

        if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke((Action)Apply);
        else Apply();
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (OnRetry == null || IsBusy) return;
        IsBusy = true;
        try { await OnRetry(); }
        finally { IsBusy = false; }
    }

    private async void DeviceCancel_Click(object sender, RoutedEventArgs e)
    {
        if (OnCancelDevice == null || IsBusy) return;
        if (MessageBox.Show("Cihazdaki AÇIK fiş iptal edilsin mi?", "QuaveVel Eko",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            var msg = await OnCancelDevice();
            // The await resumes on the UI thread, so the device's message can be written straight
            // to DetailText, followed by a prompt to press Retry next.
            DetailText.Text = msg + "\nŞimdi Tekrar Dene'ye basabilirsiniz.";
        }
        finally { IsBusy = false; }
    }

    private void Void_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Satış iptal edilip sepet temizlensin mi? (Kayıt oluşmadı)", "QuaveVel Eko",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        OnVoidSale?.Invoke();
        Close();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // IsClosed tells a caller holding this window that it has closed by any route: OK, void,
        // the timer or the window frame. Stopping the timer here prevents any further Tick after
        // closing.
        IsClosed = true;
        _autoClose.Stop();
        base.OnClosed(e);
    }
}
