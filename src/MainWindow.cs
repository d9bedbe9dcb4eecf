/*
 * Builds the main window of a ledger app: it sizes and places the window from saved settings,
 * draws its own title bar above a frame with a stack of notice bars, and wires up window,
 * screen-capture, license and update events. All ledger work goes through a single Engine returned
 * by Live(). mainShown is true only while an account is loaded, and most handlers check it and the
 * engine before they act. Window activation and a 5-second timer both hand any pending open
 * request to OpenAsked first; after that, the timer locks the ledger on idle time or after sleep,
 * and autoLocking keeps two of these runs from overlapping. A failure either shows on the warning
 * bar or, if the engine has died, goes through EngineLost back to the unlock screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace Zalvavio;

public sealed partial class MainWindow : Window
{
    public const string Caption = "筹记 ZalvaVio";

    private Engine? engine;
    private readonly Grid root = new();
    private PasswordBox? unlockPassword;

    private readonly ContentControl page = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private static readonly TransitionCollection pageEntrance = [new EntranceThemeTransition()];
    /// <summary>
    /// Field initializers are plain objects that are only placed into the visual tree later, by the
    /// constructor and by the page-building code.
    /// </summary>
    private int showCount;
    private readonly InfoBar trouble = new()
    {
        Severity = InfoBarSeverity.Warning,
        IsOpen = false,
        IsClosable = true,
    };

    // What the data pane was last built from; a different one rebuilds it.
    private string? leftSignature;
    private readonly ContentControl leftPane = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly StackPanel statusBar = new() { Orientation = Orientation.Horizontal, Spacing = 22, VerticalAlignment = VerticalAlignment.Center };
    private readonly DropDownButton moduleButton = new();
    private readonly DropDownButton ledgerButton = new();
    private readonly Button updateButton = new() { Visibility = Visibility.Collapsed };

    private readonly Button back = new() { Content = new SymbolIcon(Symbol.Back) };
    private readonly Button forward = new() { Content = new SymbolIcon(Symbol.Forward) };
    /// <summary>
    /// Each entry pairs a module key with its title and one-line hint. The Location entries in
    /// StartPages use these keys as their first part.
    /// </summary>
    private static readonly (string Key, string Title, string Hint)[] Modules =
    [
        ("data", "数据", "查账、筛选、增删和分页都在这里。"),
        ("reports", "统计", "按类别、币种和日期看钱去了哪里。"),
        ("analysis", "预算", "给类别定上限，超了就在这里看见。"),
    ];

    /// <summary>
    /// Each start page is a settings key and a label mapped to the Location to open. Every Location
    /// here has no third part.
    /// </summary>
    private static readonly (string Key, string Label, Location Start)[] StartPages =
    [
        ("overview", "概况", new Location("data", "overview", null)),
        ("records", "打开单据", new Location("data", "records", null)),
        ("income", "本月支出", new Location("reports", "income", null)),
        ("cashFlow", "现金流", new Location("reports", "cashFlow", null)),
        ("budgets", "预算执行", new Location("analysis", "budgets", null)),
        ("categories", "类别一", new Location("data", "categories", null)),
        ("import", "导入账单", new Location("data", "import", null)),
    ];

    private Grid? shell;
    private readonly Border leftHost = new();
    private bool leftCompact = true;
    private const double CompactBelow = 760;
    private readonly Border surface = new();
    private readonly List<Border> dividers = [];
    private readonly List<Control> bareButtons = [];
    private readonly Grid frame = new();
    private readonly InfoBar done = new() { Severity = InfoBarSeverity.Success, IsOpen = false, IsClosable = true };
    private readonly InfoBar unsaved = new() { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false, Title = "账本没有保存成功" };
    private readonly InfoBar stuck = new() { Severity = InfoBarSeverity.Informational, IsOpen = false, IsClosable = false, Title = "这一步比平时久", Message = "账本引擎还在处理，可以再等一等。一直没有反应的话，可以重新打开账本，已保存的内容不受影响。" };
    private int noticeCount;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInput info);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    public MainWindow()
    {
        Title = Caption;
        // The theme is read once here; ActualThemeChanged below keeps Ui.Dark up to date after
        // that.
        Ui.Dark = Application.Current.RequestedTheme == ApplicationTheme.Dark;
        Ui.WindowHandle = WindowNative.GetWindowHandle(this);
        if (!Ui.Warm)
        {
            SystemBackdrop = new MicaBackdrop();
        }

        // The saved size is in device-independent units; the work area is in pixels.
        var scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        double width = 640;
        double height = 410;
        // A saved size is used only if it parses as two invariant-culture numbers of at least
        // 480x360. Otherwise the 640x410 default stays.
        if (Settings.WindowSize?.Split('x') is [var savedWidth, var savedHeight]
            && double.TryParse(savedWidth, CultureInfo.InvariantCulture, out var parsedWidth)
            && double.TryParse(savedHeight, CultureInfo.InvariantCulture, out var parsedHeight)
            && parsedWidth >= 480 && parsedHeight >= 360)
        {
            width = parsedWidth;
            height = parsedHeight;
        }
        var pixelWidth = (int)Math.Min(width * scale, work.Width);
        var pixelHeight = (int)Math.Min(height * scale, work.Height);
        var x = work.X + (work.Width - pixelWidth) / 2;
        var y = work.Y + (work.Height - pixelHeight) / 2;

        // A saved position is only used while its title bar is still on a screen that exists.
        if (Settings.WindowPosition?.Split(',') is [var savedX, var savedY]
            && int.TryParse(savedX, out var left) && int.TryParse(savedY, out var top)
            && DisplayArea.GetFromPoint(new PointInt32(left + pixelWidth / 2, top + 20), DisplayAreaFallback.None)?.WorkArea is { } there
            && top >= there.Y && left + pixelWidth > there.X + 80 && left < there.X + there.Width - 80)
        {
            pixelWidth = Math.Min(pixelWidth, there.Width);
            pixelHeight = Math.Min(pixelHeight, there.Height);
            x = left;
            // Moves the window up when needed so its bottom edge stays on that display.
            y = Math.Min(top, there.Y + there.Height - pixelHeight);
        }
        AppWindow.MoveAndResize(new RectInt32(x, y, pixelWidth, pixelHeight));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // The minimum size is the same 480x360 floor as the saved-size check, converted to
            // pixels.
            presenter.PreferredMinimumWidth = (int)(480 * scale);
            presenter.PreferredMinimumHeight = (int)(360 * scale);
            if (Settings.WindowMaximized)
            {
                presenter.Maximize();
            }
        }

        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "Zalvavio.ico");
        if (File.Exists(icon))
        {
            AppWindow.SetIcon(icon);
        }
        // Content drawn into the title bar area plus SetTitleBar below make the custom stack panel
        // the caption and drag region.
        ExtendsContentIntoTitleBar = true;
        var mark = new Image
        {
            Width = 16,
            Height = 16,
            Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Zalvavio-mark.png"))) { DecodePixelWidth = 32 },
        };
        var caption = Ui.Text(Caption, 12, false, null);
        caption.VerticalAlignment = VerticalAlignment.Center;
        // Removes the locally set foreground so the caption inherits its text colour from the
        // tree.
        caption.ClearValue(TextBlock.ForegroundProperty);
        var titleBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Height = 32,
            Padding = new Thickness(14, 0, 0, 0),
            Background = Ui.Solid(Colors.Transparent),
        };
        titleBar.Children.Add(mark);
        titleBar.Children.Add(caption);
        SetTitleBar(titleBar);

        // The title bar goes in the auto-height row 0. Root and the notice stack both sit in row
        // 1, so the notices float over the page at its bottom centre.
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition { Height = Ui.Star(1) });
        Grid.SetRow(root, 1);
        frame.Children.Add(titleBar);
        frame.Children.Add(root);

        var notices = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 620,
            Margin = new Thickness(12, 0, 12, 34),
        };
        notices.Children.Add(done);
        notices.Children.Add(stuck);
        notices.Children.Add(trouble);
        notices.Children.Add(unsaved);

        // A closed bar takes no room in the stack.
        foreach (var bar in new[] { done, stuck, trouble, unsaved })
        {
            bar.Visibility = bar.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            bar.RegisterPropertyChangedCallback(InfoBar.IsOpenProperty, (sender, _) =>
            {
                var changed = (InfoBar)sender;
                changed.Visibility = changed.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            });
        }
        // The reopen button on the 'slow' bar passes the current engine to Abandon. It does
        // nothing when no engine exists.
        var reopen = new Button { Content = "重新打开账本" };
        reopen.Click += (_, _) => engine?.Abandon();
        stuck.ActionButton = reopen;
        Ui.Notice = Notice;
        StartIdleWatch();
        Grid.SetRow(notices, 1);
        frame.Children.Add(notices);

        var retry = new Button { Content = "再试一次" };
        // Retrying the save only happens on a live engine. The unsaved bar itself is opened and
        // closed by the SaveErrorChanged handler set up in Live().
        retry.Click += async (_, _) =>
        {
            if (engine is { Dead: false } live)
            {
                await live.Request("save", null);
            }
        };
        unsaved.ActionButton = retry;
        PaintFrame();

        var content = new ContentControl
        {
            Content = frame,
            FontFamily = Ui.Font,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            IsTabStop = false,
        };
        // On a theme change the frame is always repainted. Before an account is loaded, only an
        // existing unlock screen is rebuilt. Once one is loaded, the shell is repainted, the data
        // pane's content is dropped, and the page reloads.
        content.ActualThemeChanged += async (sender, _) =>
        {
            Ui.Dark = sender.ActualTheme == ElementTheme.Dark;
            PaintFrame();
            if (!mainShown)
            {
                if (unlockPassword != null)
                {
                    ShowUnlock(null);
                }
                return;
            }
            PaintShell();
            leftPane.Content = null;
            await Reload();
        };
        Content = content;
        L10n.Watch(content);

        // Reports readiness only when a ledger is loaded and its license allows the scan.
        // Otherwise it brings the window forward, shows the license gate if a ledger is open, and
        // returns false.
        ScreenCapture.Ready = async () =>
        {
            if (engine != null && mainShown && License.Allows("screenBillScan"))
            {
                return true;
            }
            ComeForward();
            if (engine != null && mainShown)
            {
                await License.Gate(root.XamlRoot, "screenBillScan");
            }
            return false;
        };
        ScreenCapture.Deliver = async picture =>
        {
            ComeForward();
            await ScanBill(picture);
        };
        ScreenCapture.Apply(Ui.WindowHandle, Settings.ScreenHotKey);
        // The MCP side sees the engine only while an account is shown; at other times it gets
        // null. Its callback refreshes the data pane and then reloads the page.
        Mcp.Attach(DispatcherQueue, () => mainShown ? engine : null, async () =>
        {
            await RefreshLeft(true);
            await Reload();
        });

        Closed += (_, _) =>
        {
            ScreenCapture.Release(Ui.WindowHandle);
            Mcp.Stop();
            // The size is saved only from the restored state, so a maximized or minimized window
            // never overwrites the normal size. It is divided by the DPI scale so the constructor
            // can read it back in device-independent units.
            if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored })
            {
                var closingScale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
                Settings.WindowSize = FormattableString.Invariant($"{Math.Round(AppWindow.Size.Width / closingScale)}x{Math.Round(AppWindow.Size.Height / closingScale)}");
                Settings.WindowPosition = FormattableString.Invariant($"{AppWindow.Position.X},{AppWindow.Position.Y}");
            }
            // When the window closes minimized, the earlier maximized flag is kept as it was.
            if (AppWindow.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Minimized } last)
            {
                Settings.WindowMaximized = last.State == OverlappedPresenterState.Maximized;
            }
            try
            {
                AppWindow.Hide();
            }
            catch
            {
                // The window may already be gone; the engine is still shut down below.
            }
            engine?.Dispose();
        };

        Activated += async (_, e) =>
        {
            // A pending open request takes over the activation. Otherwise focus returns to the
            // password box when the unlock screen is up, the ledger syncs from disk, and the
            // license recheck runs without being awaited.
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                return;
            }
            if (await OpenAsked())
            {
                return;
            }
            unlockPassword?.Focus(FocusState.Programmatic);
            await SyncFromDisk();
            _ = License.Recheck(false);
        };

        License.Changed += async () =>
        {
            if (mainShown)
            {
                await RefreshLeft(true);
                await Reload();
            }
        };

        ShowUnlock(null);
        root.Loaded += async (_, _) =>
        {
            // Registration is offered only to unregistered users. Live() makes sure an engine
            // exists for it.
            if (Settings.Registered)
            {
                return;
            }
            try
            {
                await License.FirstLaunch(root.XamlRoot, Live());
            }
            catch (Exception)
            {
                // First-launch registration is optional; the ledger works without it.
            }
        };

        Updater.Found += () =>
        {
            // The button shows only while Updater.Available is non-null.
            updateButton.Visibility = Updater.Available == null ? Visibility.Collapsed : Visibility.Visible;
        };
        Updater.CheckQuietly();
    }

    private async void Notice(string text)
    {
        // One toast, always in the same place; a second one replaces and restarts the clock.
        done.Message = text;
        done.IsOpen = true;
        // Each call takes a new number, and only the latest call closes the bar. For example, a
        // notice at 0 s gets 1 and another at 2 s gets 2; when the first delay ends at 4 s, 1 no
        // longer matches 2, so the bar stays open until 6 s.
        var mine = ++noticeCount;
        await Task.Delay(4000);
        if (mine == noticeCount)
        {
            done.IsOpen = false;
        }
    }

    private async Task Undo(bool redo)
    {
        if (engine == null || !mainShown)
        {
            return;
        }
        try
        {
            // The name is read from the engine rather than from the menu, so it is the step that will actually move.
            string step;
            if (redo)
            {
                // After a redo, the step just redone is the next one to undo, so its name comes
                // back as undo_name. After an undo, the name comes back as redo_name for the same
                // reason.
                step = Ui.Str((await engine.Request("redo", null))?["undo_name"]);
                Notice("已重做" + (step.Length > 0 ? "：" + step : ""));
            }
            else
            {
                step = Ui.Str((await engine.Request("undo", null))?["redo_name"]);
                Notice("已撤销" + (step.Length > 0 ? "：" + step : "") + "（Ctrl+Y 重做）");
            }
            await RefreshLeft(true);
            await Reload();
        }
        catch (EngineException exception) when (engine is { Dead: false })
        {
            Notice(exception.Message);
        }
    }

    // A prompt left open would block Close, and auto-locking behind it too.
    private async Task CloseDialogs()
    {
        // Content dialogs are closed through Hide; any other popup is closed by setting IsOpen to
        // false. The 300 ms wait gives callers a pause after these close requests before they go
        // on.
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot))
        {
            if (popup.Child is ContentDialog { } dialog)
            {
                dialog.Hide();
            }
            else
            {
                popup.IsOpen = false;
            }
        }
        await Task.Delay(300);
    }

    // The file chosen in Explorer, or left by a second copy after this one borrowed the window.
    private async Task<bool> OpenAsked()
    {
        // Returns true when a request was taken up, so callers skip the rest of their work. While
        // a lock is already running, requests wait for a later call.
        if (autoLocking || Program.TakeOpenRequest() is not { } asked)
        {
            return false;
        }

        // The file already in use needs nothing: it replaces itself from disk and keeps its place.
        if (mainShown && !sampleOpen && Settings.LastLedger is { } current
            && Path.GetFullPath(current).Equals(asked, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Program.OpenPath carries the chosen file forward. An open account is locked first,
        // behind closed dialogs, and the unlock screen is rebuilt if one exists.
        Program.OpenPath = asked;
        // The unlock screen exists from the first frame, so it covers the window before the account even loads.
        if (mainShown)
        {
            autoLocking = true;
            try
            {
                await CloseDialogs();
                // Rechecked because the account may have unloaded during the wait for the dialogs.
                if (mainShown)
                {
                    await Lock();
                }
            }
            finally
            {
                autoLocking = false;
            }
        }
        else if (unlockPassword != null)
        {
            ShowUnlock(null);
        }
        else
        {
            // With neither an account nor an unlock screen, the request is dropped and OpenPath is
            // cleared.
            Program.OpenPath = null;
            return false;
        }
        return true;
    }

    private DispatcherQueueTimer? idleTimer;
    private bool mainShown;  // The account is loaded and ready.
    private bool sampleOpen;
    private Location current = new("data", "overview", null);
    private readonly List<Location> history = [];
    /// <summary>
    /// -1 means the navigation history is empty.
    /// </summary>
    private int historyIndex = -1;

    /// <summary>
    /// Time of the previous idle-timer tick. A gap much longer than the 5-second interval is taken
    /// as the machine having slept.
    /// </summary>
    private DateTime lastTick = DateTime.UtcNow;

    // Closing a prompt and locking behind it take milliseconds; a second lap would try to lock it again.
    private bool autoLocking;
    private void StartIdleWatch()
    {
        idleTimer = DispatcherQueue.CreateTimer();
        idleTimer.Interval = TimeSpan.FromSeconds(5);
        idleTimer.IsRepeating = true;
        idleTimer.Tick += async (_, _) =>
        {
            // Example: with ticks every 5 s, a gap of 60 s since the last tick passes the
            // 45-second limit and sets slept.
            var slept = (DateTime.UtcNow - lastTick).TotalSeconds > 45;
            lastTick = DateTime.UtcNow;

            if (await OpenAsked())
            {
                return;
            }

            // Sample ledgers are never locked.
            if (engine == null || !mainShown || sampleOpen || autoLocking)
            {
                return;
            }

            bool idle = false;
            // Zero or less turns off idle locking by time. Locking after sleep is then governed
            // only by AutoLockOnSleep.
            var minutes = Settings.AutoLockMinutes;
            if (minutes > 0)
            {
                // The Win32 call needs the struct's size, 8 bytes, filled in before it is made.
                LastInput info = new() { Size = 8 };
                if (GetLastInputInfo(ref info))
                {
                    // The difference is taken modulo 2^32, so it stays correct when the tick count
                    // wraps. For example, 5 minutes gives a limit of 300000 ms.
                    idle = (uint)(Environment.TickCount - info.Time) >= (uint)minutes * 60000;
                }
            }
            if (!idle && !(slept && Settings.AutoLockOnSleep))
            {
                return;
            }
            autoLocking = true;
            try
            {
                await CloseDialogs();
                if (mainShown)
                {
                    await Lock();
                }
            }
            finally
            {
                autoLocking = false;
            }
        };
        idleTimer.Start();
    }

    // The one account engine of this process; a dead one is replaced by a fresh one.
    private Engine Live()
    {
        // A dead engine is disposed and replaced. A live one is returned as it is, so callers
        // share one engine.
        if (engine is { Dead: true })
        {
            engine.Dispose();
            engine = null;
        }
        if (engine != null)
        {
            return engine;
        }
        var fresh = new Engine();
        fresh.SlowChanged += () =>
        {
            // Events are acted on only while this engine is still the current one, so a replaced
            // engine cannot change the bars.
            if (ReferenceEquals(fresh, engine))
            {
                stuck.IsOpen = fresh.Slow;
            }
        };
        fresh.SaveErrorChanged += () =>
        {
            if (!ReferenceEquals(fresh, engine))
            {
                return;
            }
            // Trailing ASCII or CJK full stops are trimmed from the engine's error before it is
            // placed inside the parentheses. An empty message goes with a closed bar.
            unsaved.Message = fresh.SaveError is { } e
                ? "刚才记的内容还没有写进文件。请看看账本文件是不是被别的程序占用、设成了只读，或磁盘已满，然后再试一次。（" + e.TrimEnd('.', '。') + "）"
                : "";
            unsaved.IsOpen = fresh.SaveError != null;
        };
        return engine = fresh;
    }

    // A dead engine sends the window back to the unlock screen; any other failure lands on the bar.
    public void Failed(Exception e)
    {
        if (engine is { Dead: true })
        {
            EngineLost();
            return;
        }
        trouble.Title = "这一步没有完成";
        // An EngineException's message is shown as it is. Any other error gets a generic lead-in
        // followed by its message.
        trouble.Message = e is EngineException ? e.Message : "出了点问题" + (e == null ? "。" : "：" + e.Message);
        trouble.IsOpen = true;
    }

    private void EngineLost()
    {
        // Clears the two bars tied to the old engine and sets mainShown to false, so the timer,
        // capture and MCP handlers stand down until an account is loaded again.
        engine?.Dispose();
        engine = null;
        unsaved.IsOpen = false;
        stuck.IsOpen = false;
        mainShown = false;
        ShowUnlock("账本引擎意外退出了。已保存的内容不受影响，请重新打开账本。");
    }
}
