using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.UI;

namespace Zalvavio;

public sealed partial class MainWindow : Window
{
    /// <summary>The first page for a block, as the top switcher counts them.</summary>
    private static string DefaultPage(string module) => module switch
    {
        "reports" => "income",
        "analysis" => "budgets",
        _ => "overview",
    };

    /// <summary>The account whose register is open, if any.</summary>
    private string AccountInView()
    {
        // Null unless the register page is open.
        return current.Page == "register" ? current.Account : null;
    }

    /// <summary>Glyph for each block, for the left rail.</summary>
    private static string ModuleGlyph(string module) => module switch
    {
        "reports" => "\uE9F9",
        "analysis" => "\uE9D9",
        _ => "\uE80F",
    };

    /// <summary>The window's main menu, as a flyout off a button in the title bar.</summary>
    private MenuFlyout MainMenu()
    {
        var menu = new MenuFlyout();
        var undo = MenuItem("撤销", "Ctrl+Z", () => Undo(false)); undo.Icon = Ui.Icon("\uE7A7");
        var redo = MenuItem("重做", "Ctrl+Y", () => Undo(true)); redo.Icon = Ui.Icon("\uE7A6");
        var actions = new MenuActions { owner = this, undo = undo, redo = redo };
        // Both stay disabled until a menu opening gets the undo state. With no engine, or when the
        // call fails, they keep what they last showed.
        undo.IsEnabled = redo.IsEnabled = false;
        // Fetched when the menu opens rather than once at start-up, so restoring,
        // logging in or importing while the app is open shows up without a restart.
        menu.Opening += actions.RefreshUndoState;
        menu.Items.Add(undo); menu.Items.Add(redo); menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(MenuItem("账本", null, actions.OpenLedger));
        menu.Items.Add(MenuItem("收支项目", null, actions.OpenCategories));
        menu.Items.Add(MenuItem("示例账本", null, Start));
        menu.Items.Add(new MenuFlyoutSeparator());
        var import = new MenuFlyoutSubItem { Text = "导入", Icon = Ui.Icon("\uE896") };
        import.Items.Add(MenuItem("导入银行 / 微信 / 支付宝流水…", null, actions.OpenImport));
        import.Items.Add(MenuItem("导入股票交割单…", null, actions.OpenBrokerImport));
        import.Items.Add(MenuItem("导入财智8账簿…", null, async () => await ImportMh8()));
        menu.Items.Add(import);
        menu.Items.Add(MenuItem("备份与恢复…", "Ctrl+B", async () => await OpenBackups()));
        menu.Items.Add(new MenuFlyoutSeparator());
        var look = new MenuFlyoutSubItem { Text = "外观风格", Icon = Ui.Icon("\uE790") };
        (string Key, string Title)[] looks = new[] { ("", "Windows 11"), ("warm", "筹记暖色") };
        foreach (var (key, title) in looks)
        {
            // The warm look is checked when Ui.Warm is true, and the default look (empty key) when
            // it is false.
            var item = new RadioMenuFlyoutItem { Text = title, GroupName = "look", IsChecked = (key == "warm") == Ui.Warm };
            // The look is saved before the restart is offered, so the restart reads the new one.
            item.Click += new StyleChoice { key = key, title = title, menu = actions }.Choose;
            look.Items.Add(item);
        }
        look.Items.Add(new MenuFlyoutSeparator());
        (string Key, string Title)[] modes = new[] { ("", "跟随系统"), ("light", "浅色"), ("dark", "深色") };
        foreach (var (key, title) in modes)
        {
            // A missing theme counts as "", the follow-system choice.
            var item = new RadioMenuFlyoutItem { Text = title, GroupName = "theme", IsChecked = (Settings.Theme ?? "") == key };
            item.Click += new ThemeChoice { key = key, title = title, menu = actions }.Choose;
            look.Items.Add(item);
        }
        menu.Items.Add(look);
        // Which page opens first, so a keyboard-based book starts straight on its
        // register rather than the overview.
        var start = new MenuFlyoutSubItem { Text = "打开时显示", Icon = Ui.Icon("\uE80F") };
        foreach (var (key, label, _) in StartPages)
        {
            var item = new RadioMenuFlyoutItem { Text = label, GroupName = "startPage",
                IsChecked = key == (Settings.StartPage ?? "overview") };
            item.Click += (_, _) => Settings.StartPage = key;
            start.Items.Add(item);
        }
        menu.Items.Add(start);
        var lang = new MenuFlyoutSubItem { Text = "语言 Language", Icon = Ui.Icon("\uF2B7") };
        foreach (var (code, name) in L10n.Languages)
        {
            var item = new RadioMenuFlyoutItem { Text = name, GroupName = "language",
                IsChecked = code == L10n.Language };
            item.Click += new LanguageChoice { key = code, name = name, menu = actions }.Choose;
            lang.Items.Add(item);
        }
        menu.Items.Add(lang);
        var motion = new ToggleMenuFlyoutItem { Text = "动画效果", IsChecked = Ui.MotionSetting, Icon = Ui.Icon("\uE945") };
        actions.motion = motion;
        motion.Click += actions.MotionToggled;
        menu.Items.Add(motion);
        menu.Items.Add(MenuItem("锁定账本", null, async () => await Lock()));
        var autoLock = new MenuFlyoutSubItem { Text = "自动锁定", Icon = Ui.Icon("\uE916") };
        // Zero means no automatic lock.
        foreach (var minutes in new[] { 0, 1, 5, 15, 30, 60 })
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = minutes == 0 ? "不自动锁定" : $"闲置 {minutes} 分钟后",
                GroupName = "autolock",
                IsChecked = Settings.AutoLockMinutes == minutes,
            };
            // Each item captures its own minutes value, since foreach makes a fresh variable on
            // each pass.
            item.Click += (_, _) => Settings.AutoLockMinutes = minutes;
            autoLock.Items.Add(item);
        }
        autoLock.Items.Add(new MenuFlyoutSeparator());
        var onSleep = new ToggleMenuFlyoutItem { Text = "电脑睡眠后锁定", IsChecked = Settings.AutoLockOnSleep };
        onSleep.Click += (_, _) => Settings.AutoLockOnSleep = onSleep.IsChecked;
        autoLock.Items.Add(onSleep);
        menu.Items.Add(autoLock);
        menu.Items.Add(new MenuFlyoutSeparator());
        var reminders = new MenuFlyoutSubItem { Text = "计划提醒", Icon = Ui.Icon("\uE787") };
        reminders.Items.Add(MenuItem("财务日历", "Ctrl+Alt+C", actions.OpenCalendar));
        reminders.Items.Add(MenuItem("计划与提醒", "Ctrl+P", actions.OpenPlans));
        reminders.Items.Add(MenuItem("限额提醒", "Ctrl+L", actions.OpenLimits));
        menu.Items.Add(reminders);
        var tools = new MenuFlyoutSubItem { Text = "财务工具", Icon = Ui.Icon("\uE8EF") };
        tools.Items.Add(MenuItem("金融计算器", null, actions.OpenCalculators));
        tools.Items.Add(MenuItem("更新行情", "Ctrl+U", async () => await RefreshQuotes()));
        tools.Items.Add(MenuItem("长桥证券同步…", null, actions.OpenLongbridge));
        // Off by default, and asked for before it captures. On Windows a global hotkey
        // is the method it uses.
        var hotKey = new ToggleMenuFlyoutItem { Text = "截屏识别账单快捷键", KeyboardAcceleratorTextOverride = "Ctrl+Alt+B", IsChecked = Settings.ScreenHotKey };
        hotKey.Click += async (_, _) =>
        {
            if (hotKey.IsChecked)
            {
                bool ok = await Ui.Ask(root.XamlRoot, L10n.T("截屏会读取整张屏幕"),
                    L10n.T("截屏会捕捉当前屏幕里可见的内容（包括未解锁的桌面），再交给筹记识别成交易。图像在这台电脑上处理，不会上传。确认继续吗？"),
                    L10n.T("打开截屏"), L10n.T("取消"));
                // The click has already ticked the item, so a refusal unticks it and returns
                // before the setting is saved. Turning it off asks nothing.
                if (!ok) { hotKey.IsChecked = false; return; }
            }
            // Saves the setting and registers or releases the hotkey.
            actions.HotKeyToggled(hotKey, new RoutedEventArgs());
        };
        actions.hotKey = hotKey;
        tools.Items.Add(hotKey);
        tools.Items.Add(MenuItem("记录投资交易…", null, actions.BuyInvestment));
        menu.Items.Add(tools);
        var ai = MenuItem("AI 接口…", null, actions.ShowMcp); ai.Icon = Ui.Icon("\uE99A");
        menu.Items.Add(ai);
        menu.Items.Add(MenuItem("新手引导…", null, async () => await Guide()));
        menu.Items.Add(MenuItem("账户等级与激活…", null, actions.ShowLicense));
        menu.Items.Add(MenuItem("关于筹记…", null, ShowAbout));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(MenuItem("退出", null, async () => Close()));
        return menu;
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the shell open the URL with its default handler. Without it, .NET
        // tries to start the URL as a program and fails.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Everything an account can record, shown from the title bar as well.</summary>
    private MenuFlyout RecordMenu(string account)
    {
        var m = new MenuFlyout();

        void RecordItem(string key, string title, string hint)
        {
            var item = new MenuFlyoutItem { Text = title };
            if (hint != null) item.KeyboardAcceleratorTextOverride = hint;
            // The menu's fixed account wins. Otherwise the account in view at click time is used.
            item.Click += async (_, _) => await Record(key, account ?? AccountInView());
            m.Items.Add(item);
        }

        foreach (var (key, title, hint) in EntryDialog.Menu)
        {
            // A separator goes before the deposit and repay entries, splitting the list into
            // groups.
            if (key is "deposit" or "repay") m.Items.Add(new MenuFlyoutSeparator());
            RecordItem(key, title, hint);
        }

        m.Items.Add(new MenuFlyoutSeparator());
        RecordItem("borrow", "借入", null);
        RecordItem("lend", "借出", null);
        m.Items.Add(new MenuFlyoutSeparator());
        var inst = new MenuFlyoutSubItem { Text = "信用卡分期", Icon = Ui.Icon("\uE8C7") };
        foreach (var (kind, label) in Installments.Kinds)
        {
            var item = new MenuFlyoutItem { Text = label + "…" };
            item.Click += async (_, _) =>
            {
                // The view reloads only after the installment editor reports a change.
                if (engine is null || !mainShown) return;
                if (await Installments.Edit(engine, root.XamlRoot, account ?? AccountInView(), kind, null, null)) await Reload();
            };
            inst.Items.Add(item);
        }

        m.Items.Add(inst);
        var batch = new MenuFlyoutItem { Text = "批量记账…", Icon = Ui.Icon("\uE8FD") };
        batch.Click += async (_, _) => await Record("batch", account ?? AccountInView());
        m.Items.Add(batch);
        // On Windows ctrl+shift+V is paste without formatting, so the bill-to-entry
        // shortcut uses B, and that is the one the screenshot reader borrows.
        var bill = new MenuFlyoutItem { Text = "识别账单…", Icon = Ui.Icon("\uEE6F"), KeyboardAcceleratorTextOverride = "Ctrl+Shift+B" };
        bill.Click += async (_, _) => await ScanBill();
        m.Items.Add(bill);
        // The shortcut is shown only when the option is on.
        var shot = new MenuFlyoutItem { Text = "截屏识别账单…", Icon = Ui.Icon("\uE7C5"), KeyboardAcceleratorTextOverride = Settings.ScreenHotKey ? "Ctrl+Alt+B" : "" };
        shot.Click += async (_, _) => await ScreenCapture.Capture();
        m.Items.Add(shot);
        return m;
    }

    /// <summary>Open a recording dialog and record what it asks for.</summary>
    private async Task Record(string mode, string account)
    {
        // Does nothing without an engine or before the main view is shown, the same gate the other
        // dialogs use.
        if (engine is null || !mainShown) return;
        bool done;
        switch (mode)
        {
            case "borrow": done = await RecordDialogs.Loan(engine, root.XamlRoot, true, account); break;
            case "lend": done = await RecordDialogs.Loan(engine, root.XamlRoot, false, account); break;
            case "reconcile": done = await RecordDialogs.Reconcile(engine, root.XamlRoot, account); break;
            case "batch": done = await BatchEntry.Show(engine, root.XamlRoot, account); break;
            default:
                // Any outcome other than None counts as recorded and reloads the page.
                done = (await EntryDialog.Show(engine, root.XamlRoot, null, mode, account))
                    != EntryResult.None;
                break;
        }

        if (done) await Reload();
    }

    /// <summary>The guide, then whatever it asked for. Opened from the menu once the
    /// first-run one has been used.</summary>
    private async Task Guide()
    {
        if (engine is null || !mainShown) return;
        try
        {
            string step = null;
            try
            {
                step = await Onboarding.Show(engine, root.XamlRoot);
            }
            finally
            {
                // Whatever the guide changed, the left pane and the page are redrawn.
                await RefreshLeft(true);
                await Reload();
            }
            // Runs only after the redraw above, so whatever opens next sits on the refreshed book.
            // If the guide returns null or another step, neither branch runs.
            if (step == "entry") await Record("daily", null);
            else if (step == "import") await Go(new Location("data", "import"));
        }
        catch (COMException) { }
    }

    /// <summary>Bring the book forward from the menu bar app.</summary>
    private void ComeForward()
    {
        // Only a minimized window is restored; a maximized or normal one keeps its size.
        if (AppWindow.Presenter is OverlappedPresenter o && o.State == OverlappedPresenterState.Minimized)
            o.Restore();
        Activate();
        MainWindow.SetForegroundWindow(Ui.WindowHandle);
    }

    /// <summary>Read a bill (picture, PDF or CSV) and go through what it found. Shared
    /// with the menu-bar helper, which has no menu or shortcut of its own.</summary>
    private async Task ScanBill(byte[] picture = null)
    {
        if (engine is null || !mainShown) return;
        try
        {
            if (await BillScan.Show(engine, root.XamlRoot, picture)) await Reload();
        }
        catch (COMException) { }
    }

    /// <summary>Fetch current quotes, then show what they changed in the whole book.</summary>
    private async Task RefreshQuotes()
    {
        if (engine is null || !mainShown) return;
        // 更新行情 is gated like 计划提醒: free users get the counter and the locked dialog.
        if (!License.QuotesLeft && !await License.Gate(root.XamlRoot, "quoteRefresh")) return;
        SetStatus(("行情", "正在更新…", null));
        try
        {
            Investments.Notice = Ui.Str((await engine.Call("refresh_quotes"))?["summary"]);
        }
        catch (Exception ex)
        {
            // Offline or a provider that does not answer: say so rather than fail silently.
            Investments.Notice = "行情没有更新：" + ex.Message;
        }
        // Runs after both the success and the failure path, so the licence state is re-read even
        // when no quotes came back.
        await License.Refresh();
        // Stay on the investments page if it is open; otherwise go there.
        if (current is { Module: "data", Page: "investments" }) await Reload();
        else await Go(new Location("data", "investments"));
    }

    /// <summary>Bring a 财智8 book into this one.</summary>
    private async Task ImportMh8()
    {
        // && short-circuits, so the dialog is never opened without an engine or before the main
        // view is shown.
        bool any = engine is not null && mainShown
            && await Mh8Import.Show(engine, this, root.XamlRoot);
        if (any) await Reload();
    }

    /// <summary>Back up the book or restore an earlier copy.</summary>
    private async Task OpenBackups()
    {
        bool any = engine is not null && mainShown
            && await Backups.Show(engine, this, root.XamlRoot);
        if (any) await Reload();
    }

    /// <summary>Back or forward to an earlier page.</summary>
    private async Task GoHistory(int step)
    {
        var target = historyIndex + step;
        // A step past either end is ignored, and the index and page stay as they are.
        if (target < 0 || target >= history.Count) return;
        // Moves the index without adding an entry, so the forward history is kept.
        historyIndex = target;
        await Show(history[target], quiet: false);
    }

    /// <summary>Open a page as a new entry on the back/forward history.</summary>
    private async Task Go(Location to)
    {
        // The page already at the current history entry is redrawn, not added again, so repeated
        // clicks do not pile up back steps. The check is skipped while the history is empty.
        if (historyIndex >= 0 && history[historyIndex] == to)
        {
            await Show(to, quiet: false);
            return;
        }
        // Opening a page after going back drops whatever was ahead, the way
        // a browser behaves; the page still eases in below like any other move.
        history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
        history.Add(to);
        // The index ends on the page just added, the last entry.
        historyIndex = history.Count - 1;
        await Show(to, quiet: false);
    }

    /// <summary>Replace the current page in place, without touching the history.</summary>
    private Task Reload() => Show(current, quiet: true);

    /// <summary>Draw a page, bringing the left pane along when the block changes.</summary>
    private async Task Show(Location to, bool quiet = false)
    {
        if (engine is null) return;
        // Compared before current is overwritten below. An empty left pane also counts as a
        // change, so the first draw builds it.
        bool moduleChanged = to.Module != current.Module || leftPane.Content is null;
        current = to;
        // Back needs an entry before the current one, and forward needs one after it.
        back.IsEnabled = historyIndex > 0;
        forward.IsEnabled = historyIndex < history.Count - 1;
        // to.Module has to be one of the keys in Modules; First throws if none matches.
        moduleButton.Content = Ui.IconText(ModuleGlyph(to.Module), Modules.First(m => m.Key == to.Module).Title, 14);
        // Every render bumps this; a slow query from an earlier click checks it before it
        // announces itself, so it never writes over what the next click loaded.
        int count = ++showCount;
        Ui.Quiet = quiet;
        try
        {
            await new PageLoad { owner = this, to = to, moduleChanged = moduleChanged, quiet = quiet, count = count }.Run();
        }
        finally
        {
            // Only the newest render clears Quiet. If click A takes count 4 and click B takes 5
            // before A finishes, A's finally sees showCount 5 and leaves Quiet to B.
            if (count == showCount) Ui.Quiet = false;
        }
    }

    /// <summary>A page under a title with tabs for its sibling pages.</summary>
    private UIElement Tabbed(string title, string page, UIElement content)
    {
        var heading = Ui.Text(title, Ui.TitleSize, true);
        heading.VerticalAlignment = VerticalAlignment.Center;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        tabs.VerticalAlignment = VerticalAlignment.Center;
        (string Key, string Label)[] pages = new[] { ("loans", "借贷"), ("insurance", "保险") };
        foreach (var (key, label) in pages)
        {
            var tab = new ToggleButton { Content = label, IsChecked = key == page, MinWidth = 72 };
            tab.Click += async (_, _) =>
            {
                // The toggle flips itself on click; this puts it back so only the tab of the shown
                // page stays checked. A click on that tab does nothing else.
                tab.IsChecked = key == page;
                if (key != page) await Go(new Location("data", key));
            };
            tabs.Children.Add(tab);
        }
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        header.Margin = new Thickness(28, 18, 28, 12);
        header.Children.Add(heading);
        header.Children.Add(tabs);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = Ui.Star(1) });
        // content must be a FrameworkElement or this cast throws. The header stays in row 0 by
        // default.
        Grid.SetRow((FrameworkElement)content, 1);
        grid.Children.Add(header);
        grid.Children.Add(content);
        return grid;
    }
}
