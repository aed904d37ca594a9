using System.Diagnostics;
using System.IO;
using EldaRen.Infrastructure;

namespace EldaRen.App;

/// <summary>
/// Garson (QR) API'yi Kasa PC'sinde açık tutar. Müşteri telefonlarından siparişi almak
/// için API'nin <b>Kasa PC'sinde</b> çalışıyor olması gerekir; bu yüzden Kasa uygulaması açılırken
/// kardeş klasördeki <c>GarsonApi</c> (EkoGarsonApi.exe) zaten çalışmıyorsa kendisi başlatır.
/// <c>--urls http://0.0.0.0:{port}</c> ile çağırdığımız için port her zaman sabittir.
/// API yoksa (farklı tertip) sessizce atlanır — Kasa'nın kendi işleyişi etkilenmez.
/// </summary>
public static class GarsonApiLauncher
{
    public static void EnsureRunning(int port = 5288)
    {
        try
        {
            // A match on the process name alone counts as running, whatever port that instance
            // listens on.
            if (Process.GetProcessesByName("EkoGarsonApi").Length > 0) return; // zaten açık
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarsonApi", "EkoGarsonApi.exe");
            // A missing exe means this machine has no API, so the method returns without logging
            // anything.
            if (!File.Exists(exe)) return; // bu makinede API yok (ör. ikinci kasa PC'si)
            Process.Start(new ProcessStartInfo(exe, $"--urls http://0.0.0.0:{port}")
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized,
            });
            FileLogger.Write("GarsonApi", "start", $"Garson API başlatıldı (port {port}).");
        }
        catch (Exception ex)
        {
            // Başlatma başarısızsa Kasa'yı engelleme; log'a yaz, yoluna devam et.
            FileLogger.Write("GarsonApi", "start-error", ex.Message);
        }
    }
}
