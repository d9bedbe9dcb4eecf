/*
 * Starts the WinUI app as one instance per session, using a named mutex. A second launch hands its
 * .mldg path to the running instance through a text file in local app data, brings that window
 * forward, and exits. The running app collects that path with TakeOpenRequest; a path given at
 * first launch goes into OpenPath instead. The mutex is held until Main returns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zalvavio;

public static class Program
{
    // 被启动的方式（档案相关联）带过来的档案路径，启动后从这里取
    public static string? OpenPath;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowW(string? className, string? title);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int how);
    // 通知系统「最近使用的文件」清单：档案归属的应用（即便被本程式自己打开）就会出现在「最近的专案」
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHAddToRecentDocs(uint kind, string? path);

    /// <summary>
    /// The second instance writes here and the running one reads here, so both must agree on this
    /// path.
    /// </summary>
    private static string RequestFile => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvavio", "open-request.txt");

    // 取出并清除「启动时指定要打开」的档案
    public static string? TakeOpenRequest()
    {
        try
        {
            if (!File.Exists(RequestFile)) return null;
            string path = File.ReadAllText(RequestFile).Trim();
            // Deleted once read, so one request is handled at most once; an empty or
            // no-longer-existing path gives null.
            File.Delete(RequestFile);
            return path.Length > 0 && File.Exists(path) ? path : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // 把档案记入系统「最近使用」
    public static void NoteRecent(string path)
    {
        // The full path is passed so that a relative argument resolves against the current
        // directory; any failure is ignored.
        try { SHAddToRecentDocs(3 /* SHARD_PATHW */, System.IO.Path.GetFullPath(path)); }
        catch { }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // 单实例：同一时间只允许一个窗口（开启档案会交给已在执行中的那一个）
        var single = new Mutex(true, "Local\\Zalvavio.SingleInstance", out bool first);

        try
        {
            // 更新重启时，上一个窗口可能还没退干净：等它退出
            if (!first && args.Contains("--restart"))
            {
                // Ownership is gained only if the old process releases or abandons the mutex
                // within 30 seconds; an abandoned mutex still counts as acquired.
                try { first = single.WaitOne(TimeSpan.FromSeconds(30)); }
                catch (AbandonedMutexException) { first = true; }
            }

            if (!first)
            {
                // 已有在执行中的窗口：把要打开的档案交给它，并把它带到前景
                if (args.Length >= 1 && args[0].EndsWith(".mldg", StringComparison.OrdinalIgnoreCase) && File.Exists(args[0]))
                {
                    // 交给在执行中的那个窗口打开
                    try
                    {
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RequestFile)!);
                        File.WriteAllText(RequestFile, System.IO.Path.GetFullPath(args[0]));
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // The window is matched by exact title, so a changed title leaves it in the
                // background while the request file waits.
                var other = FindWindowW(null, "筹记 ZalvaVio");
                if (other != IntPtr.Zero)
                {
                    // Minimized windows are restored first so the foreground call shows them.
                    if (IsIconic(other)) ShowWindow(other, 9 /* SW_RESTORE */);
                    SetForegroundWindow(other);
                }
                return;
            }

            // 以這個方式啟動（檔案相關聯）
            if (args.Length >= 1 && args[0].EndsWith(".mldg", StringComparison.OrdinalIgnoreCase) && File.Exists(args[0]))
                OpenPath = System.IO.Path.GetFullPath(args[0]);

#pragma warning disable CsWinRT1028
            try
            {
                // COM wrappers are set up before Start; Start blocks on the UI thread until exit,
                // and the callback installs a dispatcher-backed context so awaits resume there.
                WinRT.ComWrappersSupport.InitializeComWrappers();
                Microsoft.UI.Xaml.Application.Start(p =>
                {
                    SynchronizationContext.SetSynchronizationContext(
                        new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
                    new App();
                });
            }
            catch (Exception ex)
            {
                App.LogFailure("start", ex);
                // Rethrown after logging so the process still ends with the failure.
                throw;
            }
#pragma warning restore CsWinRT1028
        }
        finally
        {
            // Runs at shutdown, freeing the name for a later launch such as a --restart waiter.
            single.Dispose();
        }
    }
}
