using System.Runtime.CompilerServices;

namespace EldaRen.Devices.Tests;

internal static class TestEnvironment
{
    /// <summary>Her test derlemesi kendi boş veri klasöründe çalışır.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("ELDAREN_DATA_DIR", Path.Combine(Path.GetTempPath(), "eldaren-tests-" + Guid.NewGuid().ToString("N")));
}
