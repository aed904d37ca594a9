/*
 * Runs the whole application start on the UI thread: it installs crash handlers, then either
 * performs one of two command-line maintenance jobs and exits, or opens the database, runs
 * first-user setup or login, checks for updates, evaluates the license with a trial fallback, and
 * finally shows the main window. Async services are awaited by blocking with GetResult, so each
 * step finishes before the next begins. One database context is opened here and handed to every
 * window; every exit path disposes it and calls Shutdown explicitly, because closing a window
 * alone never ends the process.
 */
using System;
using System.Linq;
using System.Windows;
using EldaRen.Persistence;
using EldaRen.Infrastructure;
using EldaRen.Core;
using EldaRen.Application;

namespace EldaRen.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Together with the next field, this remembers the last error message that was shown and when,
    /// so the UI crash handler can hold back a repeat of the same error within 10 seconds.
    /// </summary>
    private static string _lastCrashMsg = string.Empty;
    private static DateTime _lastCrashUtc = DateTime.MinValue;

    // Çökme/donma sırasında "nereye baksam?" diyen kullanıcı için yol — Downloads/
    // Desktop'a yazmayı denemeden doğrudan var olan günlük klasörünü göster.
    private static string CrashLogPath()
    {
        // Builds one log file name per local day from a yyyyMMdd stamp; if the logs directory
        // cannot be resolved, the caller gets a plain label to put in the message instead of a
        // path.
        try { return System.IO.Path.Combine(AppPaths.LogsDir, $"Eko-{DateTime.Now:yyyyMMdd}.log"); }
        catch { return "günlük klasörü"; }
    }

    /// <summary>
    /// Every branch below either returns after calling Shutdown or leaves a main window open whose
    /// Closed handler calls Shutdown; calling Shutdown does not stop this method, so each such
    /// branch also has an explicit return.
    /// </summary>
    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Hiçbir pencerenin kapanması uygulamayı kendiliğinden bitirmez; çıkış yalnızca Shutdown() ile.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Marking the exception handled keeps the dispatcher alive after a UI-thread exception.
        // Logging failures are swallowed so the handler itself cannot throw.
        DispatcherUnhandledException += (_, u) =>
        {
            try { FileLogger.Write("App", "fatal-ui", u.Exception.ToString()); } catch { }
            u.Handled = true;
            // The innermost exception's message is used so that the same root cause wrapped in
            // different outer exceptions still counts as a repeat.
            string msg = u.Exception.GetBaseException().Message;
            // döngü koruması: aynı hata kısa zamanda tekrar gelirse bekle
            if (msg == _lastCrashMsg && (DateTime.UtcNow - _lastCrashUtc).TotalSeconds < 10) return;
            // The timestamp moves only when a dialog is actually shown. Example: an error shown at
            // t=0 is suppressed at t=5, and shown again at t=12 because 12 seconds have passed
            // since t=0.
            _lastCrashMsg = msg; _lastCrashUtc = DateTime.UtcNow;

            // A null MainWindow means no setup, login or main window has been assigned yet, so the
            // crash happened during startup; the user may restart the program, and this instance
            // ends with code 1 whatever they choose.
            if (MainWindow is null)
            {
                if (MessageBox.Show(
                    "Program açılamadı." + "\n\n" + "Hata: " + msg + "\n\n"
                    + "Ayrıntı günlük dosyasına yazıldı." + "\n\n"
                    + "Evet = baştan dene, Hayır = kapat.",
                    "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Starts a fresh copy of the same executable; if there is no process path
                        // or the start fails, nothing is launched.
                        string? exe = System.Environment.ProcessPath;
                        if (!string.IsNullOrEmpty(exe))
                            System.Diagnostics.Process.Start(
                                new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
                    }
                    catch { }
                }
                Shutdown(1);
            }
            else
            {
                // Once any window has been assigned as MainWindow, the program keeps running after
                // an error and the message points to the log location.
                MessageBox.Show(
                    "Beklenmeyen bir hata oluştu, program açık kalıyor. İşleminize devam edebilirsiniz."
                    + "\n\n" + "Hata: " + msg + "\n\n" + "Ayrıntı: " + CrashLogPath(),
                    "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };

        // Exceptions on non-UI threads are only logged here; unlike the dispatcher handler, this
        // one sets nothing that keeps the process alive.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try
            {
                FileLogger.Write("App", "fatal", (args.ExceptionObject as Exception)?.ToString() ?? "?");
            }
            catch { }
        };
        // --init-db: kurulum sırasında veritabanını bir kez hazırlar
        if (e.Args.Any(a => string.Equals(a, "--init-db", StringComparison.OrdinalIgnoreCase)))
        {
            // The --init-db switch is matched case-insensitively at any position. It prepares the
            // directories, opens the database once, logs the integrity-check result, and exits
            // with 0 on success or 1 on any failure.
            try
            {
                AppPaths.EnsureDirectories();
                using (EkoDatabase.Open())
                {
                    FileLogger.Write("App", "init-db",
                        $"Kurulum veritabanı hazır: {AppPaths.DatabaseFile} (bütünlük={EkoDatabase.IntegrityCheck()})");
                    Shutdown(0);
                }
            }
            catch (Exception ex)
            {
                try { FileLogger.Write("App", "init-db-error", ex.ToString()); } catch { }
                Shutdown(1);
            }
            // Without this return, startup would fall through into the normal login sequence even
            // though shutdown was requested.
            return;
        }

        // --clear-table=<masa no,...>: masaları temizleyip çıkar
        string? clearArg = e.Args.FirstOrDefault(a => a.StartsWith("--clear-table", StringComparison.OrdinalIgnoreCase));
        // The first argument starting with --clear-table selects the table-clearing mode, whether
        // or not it is followed by an equals sign.
        if (clearArg != null)
        {
            try
            {
                // The table list comes from the switch itself or from the argument after it:
                // "--clear-table=3,5" gives "3,5", and "--clear-table 4" gives "4". If either form
                // is empty, all arguments not starting with "--" are joined with commas instead.
                string list = clearArg.Contains('=')
                    ? clearArg.Substring(clearArg.IndexOf('=') + 1) : e.Args.SkipWhile(a => a != clearArg).Skip(1).FirstOrDefault() ?? "";
                if (string.IsNullOrWhiteSpace(list)) list = string.Join(",", e.Args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)));
                AppPaths.EnsureDirectories();
                using var tableDb = EkoDatabase.Open();
                var svc = new RestaurantService(tableDb);
                var results = new System.Collections.Generic.List<string>();
                // Entries are trimmed and empty ones are dropped, so " 3 , ,5" clears tables "3"
                // and "5" one after another. Each call's result text is collected in order for the
                // log and the message box.
                foreach (string rawNo in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    results.Add(svc.ClearTableAsync(rawNo).GetAwaiter().GetResult());
                FileLogger.Write("App", "clear-table", string.Join(" | ", results));
                MessageBox.Show(string.Join("\n", results), "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // Hiçbir durumda sessiz başarısızlık olmasın: hata + çık (donma değil).
                try { FileLogger.Write("App", "clear-table-error", ex.ToString()); } catch { }
                // An exception from any table stops the remaining tables, shows a warning and
                // exits with 1, so this mode always ends instead of leaving the process waiting.
                MessageBox.Show("Temizleme yapılamadı.", "QuaveVel Eko", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
            }
            return;
        }

        // Logging failures here are ignored so startup can continue without a log.
        try { AppPaths.EnsureDirectories(); FileLogger.Write("App", "start", "QuaveVel Eko başlatıldı (vroota-eko-1.0, derleme 1.0.127)."); }
        catch { /* günlük olmadan da çalışmalı */ }

        // Retries until the database opens and its follow-up steps succeed, or until the user
        // chooses to close.
        EkoDbContext? db = null;
        while (db is null)
        {
            try
            {
                // A failure in any step of this block, including the theme, the backup or the API
                // launcher, lands in the catch block, which resets db to null so the loop opens
                // the database again.
                db = EkoDatabase.Open();
                FileLogger.Write("Database", "open", $"Veritabanı hazır: bütünlük={EkoDatabase.IntegrityCheck()}");
                ThemeService.Apply(db.Settings.Find("theme.mode")?.Value);
                EkoDatabase.AutoBackupIfDue();
                // Lokal HTTP API (telefon garson uygulaması için)
                if ((db.Settings.Find("garson.api_enabled")?.Value ?? "1") != "0")
                {
                    // The API runs unless the setting is exactly "0", and a missing setting counts
                    // as enabled. A missing, invalid, zero or negative port leaves gport at 0 or
                    // below, so 5288 is used.
                    int.TryParse(db.Settings.Find("garson.api_port")?.Value, out int gport);
                    GarsonApiLauncher.EnsureRunning(gport > 0 ? gport : 5288);
                }
            }
            catch (Exception ex)
            {
                db = null;
                FileLogger.Write("Database", "fatal", ex.ToString());
                // An InvalidOperationException's own message is shown to the user; for any other
                // exception type, the message points to the log file.
                string extra = ex is InvalidOperationException ? "\n\n" + ex.Message : "\n\n" + "Ayrıntı: " + CrashLogPath();
                if (MessageBox.Show(
                    "Veritabanı açılamadı. Verileriniz korunuyor; program açık kalıyor." + extra + "\n\n"
                    + "Evet = tekrar dene, Hayır = programı kapat.",
                    "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                { Shutdown(1); return; }
            }
        }

        // The only path that repeats this loop is a failed user check; every other path returns,
        // at the latest at the end of the loop body.
        var userService = new UserService(db);
        while (true)
        {
            User? user;
            try
            {
                // With no users yet, the setup window creates the first one; otherwise the login
                // window is shown. Cancelling either one disposes the database and exits with 0.
                if (!userService.HasAnyUserAsync().GetAwaiter().GetResult())
                {
                    var setup = new SetupWindow(db);
                    // Assigning MainWindow before ShowDialog also sends later UI errors to the
                    // crash handler's "keep running" branch instead of its startup-failure branch.
                    MainWindow = setup;
                    if (setup.ShowDialog() != true || setup.CreatedUser is null) { db.Dispose(); Shutdown(0); return; }
                    user = setup.CreatedUser;
                }
                else
                {
                    var login = new LoginWindow(db, userService);
                    MainWindow = login;
                    if (login.ShowDialog() != true || login.CurrentUser is null) { db.Dispose(); Shutdown(0); return; }
                    user = login.CurrentUser;
                }
            }
            catch (Exception ex)
            {
                FileLogger.Write("User", "fatal", ex.ToString());
                if (MessageBox.Show(
                    $"Kullanıcı denetimi yapılamadı, program açık kalıyor." + "\n\n"
                    + $"Hata: {ex.GetBaseException().Message}" + "\n\n" + "Ayrıntı: " + CrashLogPath() + "\n\n"
                    + "Evet = tekrar dene, Hayır = programı kapat.",
                    "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                { db.Dispose(); Shutdown(1); return; }
                continue;
            }

            // Güncelleme denetimi
            try
            {
                // A non-mandatory update is hidden if its version matches the stored skip version,
                // compared case-insensitively; a mandatory update is always offered.
                var manifest = new UpdateService().CheckAsync(db.Settings.Find("update.version_url")?.Value).GetAwaiter().GetResult();
                string? skip = db.Settings.Find("update.skip_version")?.Value;
                if (manifest != null && !manifest.Mandatory && string.Equals(skip, manifest.Version, StringComparison.OrdinalIgnoreCase))
                    manifest = null; // kullanıcı bu sürüm için "Bu sürümü atla" demiş
                if (manifest != null)
                {
                    var dialog = new UpdateDialog(manifest, UpdateService.CurrentVersion());
                    MainWindow = dialog;
                    bool? shown = dialog.ShowDialog();
                    // After a successful update, this instance disposes the database and exits
                    // with 0 instead of continuing to the license check.
                    if (dialog.Updated)
                    {
                        db.Dispose();
                        Shutdown(0);
                        return;
                    }
                    // Only an explicit false result on a non-mandatory update records that version
                    // as skipped; a null dialog result records nothing.
                    if (shown == false && !manifest.Mandatory)
                    {
                        var s = db.Settings.Find("update.skip_version");
                        if (s == null) db.Settings.Add(new AppSetting { Key = "update.skip_version", Value = manifest.Version });
                        else s.Value = manifest.Version;
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors during the update check are only logged; startup continues to the license
                // check.
                FileLogger.Write("Update", "startup-error", ex.ToString());
            }

            // Lisans denetimi
            LicenseInfo license;
            // If the license check throws, an Unknown result carrying this device's identity is
            // used, so policy evaluation still runs.
            try { license = LicenseStartup.CheckAsync(db).GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                FileLogger.Write("License", "fatal", ex.ToString());
                license = new LicenseInfo { Kind = LicenseCheckKind.Unknown, Message = "Lisans denetimi sırasında beklenmeyen bir hata oluştu.",
                                            DeviceId = HardwareId.Get(), DeviceName = HardwareId.DeviceName };
            }
            // The cache is read before the evaluation and overwritten only by a Valid result, so
            // an invalid or unknown result keeps the last good cache in place.
            var cache = LicensePolicy.LoadCache();
            LicensePolicy.Decision decision = LicensePolicy.Evaluate(license, cache);
            if (license.Kind == LicenseCheckKind.Valid) LicensePolicy.SaveCache(LicensePolicy.ToCache(license));
            FileLogger.Write("License", "decision", $"Sonuç={license.Kind}, İzin={(decision.Allowed ? "EVET" : "HAYIR")}: {decision.Reason}");

            // Deneme modu: lisans izin vermiyorsa ve deneme süresi bitmediyse program açılır.
            TrialState? trial = null;
            bool allowed = decision.Allowed;
            if (!allowed)
            {
                // The trial policy gets the stored start and last-seen stamps, whether a license
                // cache exists, and today's date.
                var ev = TrialPolicy.Evaluate(db.Settings.Find("trial.started_at")?.Value,
                                              db.Settings.Find("trial.last_seen")?.Value,
                                              hasLicenseCache: cache != null,
                                              DateTime.Today);
                if (ev.State.IsActive)
                {
                    // The last-seen stamp is refreshed on every trial launch, but the start stamp
                    // is written only when the policy asks for it; both are saved with one
                    // SaveChanges call.
                    SetSetting(db, "trial.last_seen", ev.TodayStamp);
                    if (ev.ShouldStampStart)
                        SetSetting(db, "trial.started_at", ev.TodayStamp);
                    db.SaveChanges();
                    trial = ev.State;
                    allowed = true;
                    FileLogger.Write("License", "trial", $"Deneme modunda açılıyor: {trial.RemainingDays} gün kaldı.");
                    ShowTrialNotices(db, trial, ev.TodayStamp);
                }
            }

            if (allowed)
            {
                // Once the main window is open, its Closed handler is the exit path: it disposes
                // the database, tolerating errors, and shuts down with 0.
                var main = new MainWindow(db, decision, user, trial);
                MainWindow = main;
                main.Closed += (_, _) => { try { db.Dispose(); } catch { } FileLogger.Write("App", "exit", "Ana pencere kapatıldı, çıkış."); Shutdown(0); };
                main.Show();
                FileLogger.Write("App", "main-opened", $"Ana pencere açıldı (deneme={(trial is null ? "yok" : trial.RemainingDays + " gün")}).");
            }
            else
            {
                var licWin = new LicenseWindow(db, license, decision.Reason, ownDb: true);
                MainWindow = licWin;
                var licResult = licWin.ShowDialog();
                // A license granted in the license window replaces the earlier decision, and the
                // main window opens without trial state.
                if (licResult == true && licWin.Granted is not null)
                {
                    var main = new MainWindow(db, licWin.Granted, user, null);
                    MainWindow = main;
                    main.Closed += (_, _) => { try { db.Dispose(); } catch { } Shutdown(0); };
                    main.Show();
                    FileLogger.Write("App", "main-opened", "Ana pencere açıldı (lisanslı).");
                }
                else { db.Dispose(); Shutdown(0); }
            }
            return;
        }
    }

    /// <summary>
    /// Inserts or updates a setting in the context without saving; callers must call SaveChanges
    /// afterwards.
    /// </summary>
    private static void SetSetting(EkoDbContext db, string key, string value)
    {
        var s = db.Settings.Find(key);
        if (s == null) db.Settings.Add(new AppSetting { Key = key, Value = value });
        else s.Value = value;
    }

    // Deneme modu bildirimleri: tanıtım bilgisi bir kez, süre bitimine 2 gün kala uyarı günde bir kez.
    private static void ShowTrialNotices(EkoDbContext db, TrialState trial, string todayStamp)
    {
        // Only the presence of this setting is checked; the stored value is just the day it was
        // first shown.
        if (db.Settings.Find("trial.info_shown") == null)
        {
            TrialNoticeWindow.ShowDemoInfo();
            SetSetting(db, "trial.info_shown", todayStamp);
            db.SaveChanges();
        }
        // With 2, 1 or 0 days left, the warning is shown once per day: a second launch on the same
        // day finds the stored stamp equal to today's and shows nothing.
        if (trial.RemainingDays <= 2)
        {
            var lastWarn = db.Settings.Find("trial.expiry_warn_shown")?.Value;
            if (lastWarn != todayStamp)
            {
                TrialNoticeWindow.ShowExpiryWarning(trial.RemainingDays);
                SetSetting(db, "trial.expiry_warn_shown", todayStamp);
                db.SaveChanges();
            }
        }
    }
}
