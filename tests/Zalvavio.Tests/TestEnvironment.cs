using System.Runtime.CompilerServices;

// Tests share static state (Settings, Periods, L10n), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvavio.Tests;

// Before any test: LocalApplicationData points at a fresh folder (XDG_DATA_HOME on Linux), and
// ZALVAVIO_ENGINE at the engine stand-in that the solution builds (stubs/engine), unless set.
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "zalvavio-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALVAVIO_ENGINE"))) return;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var bin = Path.Combine(dir.FullName, "stubs", "engine", "bin");
            if (!Directory.Exists(bin)) continue;
            var name = OperatingSystem.IsWindows() ? "zalvavio-engine.exe" : "zalvavio-engine";
            var built = Directory.GetFiles(bin, name, SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (built is not null) Environment.SetEnvironmentVariable("ZALVAVIO_ENGINE", built);
            return;
        }
    }
}
