/*
 * Loads and saves OkcSettings as JSON in the data folder through OkcJsonContext. Load returns
 * OkcSettings.Default when the file is missing, unreadable, malformed or holds JSON null. Save
 * does not catch write errors, so they reach the caller.
 */
using System.Text.Json;
using EldaRen.Infrastructure;

namespace EldaRen.Devices;

public static class OkcSettingsStore
{
    public static string FilePath
    {
        get
        {
            var dir = AppPaths.DataDir;
            // Each read of FilePath creates the data folder if needed, so Save also works on the
            // first run.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "okc-settings.json");
        }
    }

    public static OkcSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize(File.ReadAllText(FilePath), OkcJsonContext.Default.OkcSettings);
                if (loaded is not null) return loaded;
            }
        }
        catch
        {
            // Bozuk dosya uygulamayı açmayı engellemez.
        }
        return OkcSettings.Default;
    }

    public static void Save(OkcSettings settings) =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, OkcJsonContext.Default.OkcSettings));
}
