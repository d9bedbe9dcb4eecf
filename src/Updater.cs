/*
 * Checks one JSON release file on the app's site, picks the build entry for the running process
 * architecture, and offers it when its version is newer than the running assembly. CheckQuietly
 * runs at most once per local day and swallows every error, while CheckNow reports failures and
 * the up-to-date state in dialogs and then calls Offer. Both share their result through the
 * Available property and the Found event. Offer lets the user install, skip that version (kept in
 * Settings) or postpone. Install downloads while hashing, compares the SHA-256, starts the
 * installer silently, and calls quit only once it has started.
 */
using System.Diagnostics;

namespace Zalvavio;

/// <summary>
///     帮 Microsoft Store 以外安装的 Zalvavio 从官网取新版。
///     官网发布时就把答案写进 downloads/windows.json（版本号、下载链接、校验码），这里只读这一个小文件。
///     文件不在（404）就当作「还没有版本信息」，按「已是最新」处理。
/// </summary>
internal static class Updater
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>只认这里：唯一的发布渠道。</summary>
    static string Origin => "https://www.ledger-app.example/";

    static string Feed => Origin + "downloads/windows.json";

    /// <summary>官网说明文件里的一个版本：版本号、更新说明、安装包地址和它的 SHA-256。</summary>
    public sealed record Release(Version Version, string Notes, string Url, string Sha256);

    /// <summary>查到的新版消息（null = 已是最新 / 没查到）。</summary>
    public static Release? Available { get; private set; }

    /// <summary>Available 变了时通知。</summary>
    public static event Action? Found;

    /// <summary>正在运行的版本号。</summary>
    public static Version Current
    {
        get
        {
            var version = typeof(App).Assembly.GetName().Version;
            return version is null ? new(0, 0, 0) : new(version.Major, version.Minor, Math.Max(version.Build, 0));
        }
    }

    /// <summary>读官网的说明文件；读不到就说不清，让调用的人自己定方案 —— 静默检查当作「没有」，手动检查说明白。</summary>
    static async Task<Release?> Latest()
    {
        using var response = await http.GetAsync(Feed);
        // 404 当作还没有版本信息；其他错误照样抛出 ——
        // 静默检查会把它吞成「没有」，手动检查会把话说出来。
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        var feed = System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync());

        // Arm64 processes read the "arm64" entry; every other architecture, x86 included, falls
        // back to the "x64" entry.
        var architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
        var build = feed?[architecture];
        // A missing architecture entry or an unparseable top-level "version" returns null, which
        // callers treat the same as being up to date.
        if (build is null || !Version.TryParse(Ui.Str(feed?["version"]), out var version))
            return null;

        var url = Ui.Str(build["url"]);
        var sha256 = Ui.Str(build["sha256"]);
        // The download URL must begin with Origin exactly (ordinal comparison), and the hash must
        // have 64 characters, the length of a hex SHA-256; otherwise the release is ignored.
        if (!url.StartsWith(Origin, StringComparison.Ordinal) || sha256.Length != 64)
            return null;
        return new(version, Ui.Str(feed?["notes"]), url, sha256);
    }

    /// <summary>启动时安静查一次，当天查过就不再查。</summary>
    public static async Task CheckQuietly()
    {
        // The invariant-culture local date is compared with the stored one, so a second launch on
        // the same day makes no request.
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (Settings.UpdateChecked == today)
            return;
        try
        {
            var release = await Latest();
            // Only the nothing-new and skipped-version cases record today; when a newer version is
            // found the date is not stored, so the next launch checks and offers it again.
            if (release is null || release.Version <= Current || release.Version.ToString() == Settings.SkippedVersion)
            {
                Settings.UpdateChecked = today;
                return;
            }
            // Available is set before Found fires, so handlers read the new release.
            Available = release;
            Found?.Invoke();
        }
        catch { /* 没网、官网没跑、文件读不懂 —— 下次打开再说 */ }
    }

    /// <summary>菜单「检查更新」：说得清楚，多一步确认，不静默吞掉错误。</summary>
    public static async Task CheckNow(Microsoft.UI.Xaml.XamlRoot root, Action quit)
    {
        Release? release;
        // Any exception from Latest, including non-404 HTTP errors and unreadable JSON, ends in
        // the connection dialog.
        try { release = await Latest(); }
        catch
        {
            await new Dialog { XamlRoot = root, Title = "检查更新", Content = "没有连上官网，请检查网络后再试；也可以到 www.ledger-app.example 看最新版本。", CloseButtonText = "好" }.ShowAsync();
            return;
        }
        // SkippedVersion is not consulted here, so a manual check still offers a version the user
        // skipped earlier.
        if (release is null || release.Version <= Current)
        {
            Settings.UpdateChecked = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            await new Dialog { XamlRoot = root, Title = "检查更新", Content = $"已经是最新版本（{Current}）。", CloseButtonText = "好" }.ShowAsync();
            return;
        }
        Available = release;
        Found?.Invoke();
        await Offer(root, quit);
    }

    /// <summary>有新版时问一声：立即更新 / 跳过这个版本 / 稍后。</summary>
    public static async Task Offer(Microsoft.UI.Xaml.XamlRoot root, Action quit)
    {
        // Available is read once, so the dialog and the install use the same release even if the
        // property changes while the dialog is open.
        var release = Available;
        if (release is null)
            return;

        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10, Width = 380 };
        body.Children.Add(Ui.Text($"筹记 {release.Version} 已经发布，你现在用的是 {Current}。", 14));
        if (release.Notes.Length > 0)
        {
            var notes = Ui.Secondary(release.Notes, 13);
            notes.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
            notes.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
            body.Children.Add(notes);
        }
        var note = Ui.Secondary("更新时筹记会先保存并关闭，装好后自动打开。账本文件不受影响。", 12);
        note.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
        body.Children.Add(note);

        var answer = await new Dialog
        {
            XamlRoot = root,
            Title = "发现新版本",
            Content = body,
            PrimaryButtonText = "立即更新",
            SecondaryButtonText = "跳过这个版本",
            CloseButtonText = "稍后",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        }.ShowAsync();

        // Closing with "later" leaves Available set, so the offer can be shown again.
        if (answer == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            await Install(root, release, quit);
        else if (answer == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
        {
            // The stored string matches the Version.ToString() comparison in CheckQuietly;
            // clearing Available and firing Found lets listeners drop their notice.
            Settings.SkippedVersion = release.Version.ToString();
            Available = null;
            Found?.Invoke();
        }
    }

    /// <summary>下官网发布的安装包，核对校验码，再静默安装。装进 Program Files 就请求管理员权限（会弹 UAC）。</summary>
    static async Task Install(Microsoft.UI.Xaml.XamlRoot root, Release release, Action quit)
    {
        var bar = new Microsoft.UI.Xaml.Controls.ProgressBar { Minimum = 0, Maximum = 1, Width = 360 };
        var status = Ui.Secondary("正在下载…", 13);
        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10, Width = 360 };
        body.Children.Add(bar);
        body.Children.Add(status);
        using var cancel = new CancellationTokenSource();
        var progress = new Dialog { XamlRoot = root, Title = $"正在更新到 {release.Version}", Content = body, CloseButtonText = "取消" };

        string? failure = null;
        // The temp file is named after the version; File.Create overwrites a leftover from an
        // earlier attempt.
        var file = Path.Combine(Path.GetTempPath(), $"Zalvavio-Setup-{release.Version}.exe");
        var done = false;

        // done becomes true only after the hash matches; cancellation leaves both done and failure
        // unset, and the finally always hides the dialog so ShowAsync returns.
        async Task download()
        {
            try
            {
                using var response = await http.GetAsync(release.Url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the bar stays at 0 and only the MB read is shown; for
                // example 5,242,880 of 10,485,760 bytes gives a bar value of 0.5 and "5.0 / 10.0
                // MB".
                var total = response.Content.Headers.ContentLength ?? 0;
                using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                await using (var input = await response.Content.ReadAsStreamAsync(cancel.Token))
                await using (var output = File.Create(file))
                {
                    var buffer = new byte[64 * 1024];
                    long read = 0;
                    int n;
                    while ((n = await input.ReadAsync(buffer, cancel.Token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, n), cancel.Token);
                        sha.AppendData(buffer, 0, n); // 校验码在写入时一起算，不用下完再把整个文件读一遍
                        read += n;
                        if (total > 0)
                            bar.Value = (double)read / total;
                        status.Text = total > 0 ? $"正在下载… {read / 1048576.0:0.0} / {total / 1048576.0:0.0} MB" : $"正在下载… {read / 1048576.0:0.0} MB";
                    }
                }
                // Convert.ToHexString returns uppercase, so the feed's hash is compared
                // case-insensitively.
                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new EngineException("下载的安装包校验没有通过，请稍后再试，或到官网手动下载。");
                done = true;
            }
            catch (OperationCanceledException) { }
            catch (EngineException failed) { failure = failed.Message; }
            catch { failure = "下载没有完成，请检查网络后再试，或到官网手动下载。"; }
            finally { progress.Hide(); }
        }

        // The download starts before the dialog opens; ShowAsync returns either when the user
        // presses cancel or when download hides the dialog.
        var downloading = download();
        await progress.ShowAsync(); // 取消按钮（或下载失败后隐藏）走到这里
        // Cancelling makes an unfinished download throw OperationCanceledException, and awaiting
        // it ensures the file streams are closed before the file is deleted.
        if (!done)
            cancel.Cancel();
        await downloading;          // 等它走完并清理

        // A failed or mismatched download is deleted before the message is shown.
        if (failure is not null)
        {
            try { File.Delete(file); } catch { }
            await new Dialog { XamlRoot = root, Title = "更新没有完成", Content = failure, CloseButtonText = "好" }.ShowAsync();
            return;
        }
        if (!done)
        {
            try { File.Delete(file); } catch { }
            return;
        }

        // 装在 Program Files 下就按所有用户安装（要管理员权限），否则只装给当前用户
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // The length check matters because every path starts with an empty string, which would
        // otherwise always choose /ALLUSERS.
        var scope = programFiles.Length > 0 && AppContext.BaseDirectory.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase) ? "/ALLUSERS" : "/CURRENTUSER";
        var started = false;
        try
        {
            // 静默安装会升级到这个文件。UseShellExecute 托付 Windows 处理提权，不在自己这里做。
            Process.Start(new ProcessStartInfo(file, "/SILENT /CLOSEAPPLICATIONS " + scope) { UseShellExecute = true });
            // started stays false if Process.Start throws, for example when the elevation prompt
            // is declined, and the dialog explains it instead.
            started = true;
        }
        catch
        {
            await new Dialog { XamlRoot = root, Title = "更新没有完成", Content = "安装包没能运行，可能被安全软件拦下了。可以到 www.ledger-app.example 手动下载安装。", CloseButtonText = "好" }.ShowAsync();
        }
        // The app quits only after the installer has launched, so a failed launch leaves it
        // running.
        if (started)
            quit();
    }
}
