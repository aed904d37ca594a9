namespace EldaRen.Infrastructure;

/// <summary>
/// Programın klasörleri. Masaüstü programı ile garson API'si aynı makinede ayrı süreçlerdir ve
/// veritabanını, lisans önbelleğini paylaşır; bu yüzden klasörler kullanıcıya değil makineye aittir.
/// ELDAREN_DATA_DIR ortam değişkeni veri klasörünü başka bir yere yönlendirir.
/// </summary>
public static class AppPaths
{
    public static string DataDir =>
        Environment.GetEnvironmentVariable("ELDAREN_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldaRen");

    public static string DatabaseFile => Path.Combine(DataDir, "eldaren.db");
    public static string BackupDir => Path.Combine(DataDir, "Backups");
    public static string LogsDir => Path.Combine(DataDir, "Logs");
    public static string ImagesDir => Path.Combine(DataDir, "Images");
    public static string ScaleDir => Path.Combine(DataDir, "Scale");
    public static string InposLogDir => Path.Combine(LogsDir, "Inpos");
    public static string LicenseCacheFile => Path.Combine(DataDir, "license.json");

    public static void EnsureDirectories()
    {
        foreach (var dir in new[] { DataDir, BackupDir, LogsDir, ImagesDir, ScaleDir })
            Directory.CreateDirectory(dir);
    }
}
