using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// Tests share static state (Settings, Periods, L10n), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvavio.Tests;

// Before any test: LocalApplicationData points at a fresh folder (XDG_DATA_HOME, which only Linux
// reads; elsewhere the run stops before a test could touch the user's own app folder), removed when
// the run ends, and ZALVAVIO_ENGINE at the engine stand-in that the solution builds (stubs/engine),
// unless set.
internal static class TestEnvironment
{
    /// <summary>A loopback port nothing listens on now.</summary>
    public static int FreePort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "zalvavio-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        if (!OperatingSystem.IsLinux())
        {
            Console.Error.WriteLine("The tests run on Linux only: elsewhere the app's data folder cannot be moved to a temporary one, and the tests would change the real settings.");
            Environment.Exit(1);
        }
        Directory.CreateDirectory(DataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(DataHome, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALVAVIO_ENGINE"))) return;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var bin = Path.Combine(dir.FullName, "stubs", "engine", "bin");
            if (!Directory.Exists(bin)) continue;
            var built = Directory.GetFiles(bin, "zalvavio-engine", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (built is not null) Environment.SetEnvironmentVariable("ZALVAVIO_ENGINE", built);
            return;
        }
    }
}
