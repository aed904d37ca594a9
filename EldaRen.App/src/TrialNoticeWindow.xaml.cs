/*
 * A modal notice window with a private constructor, so only its two static helpers create it. Each
 * helper fills in fixed Turkish trial-period text and blocks in ShowDialog until the window
 * closes. The expiry warning inserts the remaining day count exactly as given.
 */
using System.Windows;

namespace EldaRen.App;

public partial class TrialNoticeWindow : System.Windows.Window
{
    private TrialNoticeWindow(string title, string message)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
    }

    public static void ShowDemoInfo()
    {
        var dlg = new TrialNoticeWindow(
            "Deneme Sürümü",
            "QuaveVel Eko'yu 15 gün boyunca demo olarak kullanabilirsiniz.\n\n" +
            "15 günün sonunda lisans alınmazsa program hizmet vermez; satış ekranı kapanır ve lisans bilgileri istenir.\n\n" +
            "Kesinti yaşamamak için üst bardaki Lisans Al düğmesinden lisansınızı alabilirsiniz.");
        dlg.ShowDialog();
    }

    public static void ShowExpiryWarning(int remainingDays)
    {
        var dlg = new TrialNoticeWindow(
            "Lisans Uyarısı",
            $"Deneme sürenizin bitmesine {remainingDays} gün kaldı.\n\n" +
            "Süre bitiminde program hizmet vermeyecektir. Lütfen lisans alın.");
        dlg.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
