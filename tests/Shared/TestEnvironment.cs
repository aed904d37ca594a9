using System.Runtime.CompilerServices;

namespace EldaRen.TestSupport;

internal static class TestEnvironment
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "eldaren-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Her test derlemesi kendi boş veri klasöründe çalışır (test derlemeleri paralel koşar).</summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("ELDAREN_DATA_DIR", Root);
}
