/*
 * Lists the .db backup files in the backup folder, newest first, and restores the selected one
 * after a confirmation. After a restore it starts the program's executable again and shuts down
 * the running instance. Listing and restore errors are written to the file log. A failed restore
 * leaves the program running and shows an error message.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using EldaRen.Infrastructure;
using EldaRen.Persistence;

namespace EldaRen.App;

/// <summary>
/// SizeKb is preformatted text. The byte count is divided by 1024 in whole numbers, so 1536 bytes
/// shows as "1 KB" and files under 1024 bytes show as "0 KB".
/// </summary>
public sealed record BackupFile(string Path, string Name, DateTime Date, string SizeKb);

/// <summary>Yedekten geri yükleme — güvenlik yedeği alır, geri yükler, programı yeniden başlatır.</summary>
public partial class RestoreWindow : Window
{
    public RestoreWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        try
        {
            // Creates the folders first so listing the backup folder does not fail on a fresh
            // install.
            AppPaths.EnsureDirectories();
            // Only files directly inside the backup folder are listed, ordered by last write time.
            Grid.ItemsSource = Directory.GetFiles(AppPaths.BackupDir, "*.db")
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => new BackupFile(f.FullName, f.Name, f.LastWriteTime, $"{f.Length / 1024:N0} KB"))
                .ToList();
        }
        catch (Exception ex)
        {
            // On failure the grid keeps its previous items.
            FileLogger.Write("Database", "restore-list-error", ex.ToString());
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not BackupFile file)
        {
            MessageBox.Show("Yedek dosyası seçin.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"{file.Name} geri yüklensin mi?\nMevcut verileriniz önce otomatik yedeklenir.",
                "QuaveVel Eko", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            EkoDatabase.Restore(file.Path);
            MessageBox.Show("Geri yükleme tamamlandı. Program yeniden başlatılıyor.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Information);
            var exe = Environment.ProcessPath;
            // If the executable path is unknown, the program still shuts down but is not started
            // again.
            if (!string.IsNullOrEmpty(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            // Shutdown runs after the new process has been started.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            FileLogger.Write("Database", "restore-ui-error", ex.ToString());
            MessageBox.Show("Geri yükleme başarısız. Verileriniz korunuyor.", "QuaveVel Eko",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
