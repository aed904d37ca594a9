/*
 * Under one process-wide lock, Write creates the logs folder if needed, names the file after the
 * local date and appends one timestamped line; any exception, such as a locked or read-only file,
 * is swallowed.
 */
namespace EldaRen.Infrastructure;

/// <summary>Günlük dosyasına (Logs/Eko-yyyyMMdd.log) satır ekler; günlük yazılamazsa sessiz kalır.</summary>
public static class FileLogger
{
    private static readonly object Gate = new();

    public static void Write(string category, string action, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                var path = Path.Combine(AppPaths.LogsDir, $"Eko-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {action}: {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Günlük yazılamaması programı durdurmaz.
        }
    }
}
