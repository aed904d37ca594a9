/*
 * Starts the Windows touch keyboard (TabTip.exe) from the first of two fixed install paths that
 * exists. If neither exists it shows an information box, and a launch exception is logged rather
 * than thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace EldaRen.App;

public static class TouchKeyboard
{
    private static readonly string[] Candidates =
    {
        @"C:\Program Files\Common Files\Microsoft Shared\ink\TabTip.exe",
        @"C:\Program Files (x86)\Common Files\Microsoft Shared\ink\TabTip.exe"
    };

    public static void Open(System.Windows.Window? owner = null)
    {
        try
        {
            // The Program Files path is tried before the x86 one.
            var path = Candidates.FirstOrDefault(File.Exists);
            if (path is null)
            {
                MessageBox.Show("Windows dokunmatik klavyesi bulunamadı.", "QuaveVel Eko",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            EldaRen.Infrastructure.FileLogger.Write("App", "touch-keyboard-error", ex.ToString());
        }
    }
}
