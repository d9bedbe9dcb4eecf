/*
 * Handles the main window's lifecycle and two ledger forms: opening an existing ledger, and
 * creating a new one or copying an existing one. On close, it stops capture and Mcp, saves window
 * size, position and maximized state to Settings, hides the window and disposes the engine. On
 * activation it handles pending open requests, then syncs from disk and rechecks the license. The
 * controls used by OpenForm and NewLedgerForm are built elsewhere and stored in the forms' fields.
 * Every ledger request goes through the engine returned by owner.Live().
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Zalvavio
{
    public sealed partial class MainWindow : Window
    {
        private void OnWindowClosed(object? sender, WindowEventArgs e)
        {
            ScreenCapture.Release(Ui.WindowHandle);
            Mcp.Stop(); // 先停接入:路由到已经死了的引擎什么也不会剩下
            // 关闭前把窗口大小写入 Settings（仅在还原状态下——最大化时不存尺寸）
            if (AppWindow.Presenter is OverlappedPresenter presenter
                && presenter.State == OverlappedPresenterState.Restored)
            {
                // At 144 DPI the scale is 1.5, so a 1800x1200 window is stored as "1200x800". The
                // position is saved without scaling.
                var scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
                // Invariant formatting keeps the stored numbers independent of the user's culture.
                Settings.WindowSize = FormattableString.Invariant($"{Math.Round(AppWindow.Size.Width / scale)}x{Math.Round(AppWindow.Size.Height / scale)}");
                Settings.WindowPosition = FormattableString.Invariant($"{AppWindow.Position.X},{AppWindow.Position.Y}");
            }
            // The maximized flag is written whenever the window is not minimized, even if the size
            // above was skipped. A minimized window keeps the previously saved flag.
            if (AppWindow.Presenter is OverlappedPresenter last
                && last.State != OverlappedPresenterState.Minimized)
                Settings.WindowMaximized = last.State == OverlappedPresenterState.Maximized;
            try { AppWindow.Hide(); } catch { } // 已隐藏、命令丢失或 DWM 拒绝;关闭清理仍必须继续
            // engine can be null here when no ledger was ever opened.
            engine?.Dispose(); // 未落盘的改动靠随写即存
        }

        /// <summary>回到主窗口时重读磁盘上的账本,再查一次激活状态</summary>
        private async void OnWindowActivated(object? _, WindowActivatedEventArgs e)
        {
            // Any activation state other than Deactivated goes on to the steps below.
            if (e.WindowActivationState == WindowActivationState.Deactivated)
                return;
            // When OpenAsked reports it handled a request, focus, disk sync and the license
            // recheck are skipped for this activation.
            if (await OpenAsked()) // 外部开账本请求:窗口在任何状态下都接。
                return;
            unlockPassword?.Focus(FocusState.Programmatic); // 锁了时输入框能打字
            await SyncFromDisk();
            // The recheck task is discarded rather than awaited, so activation does not wait on
            // it.
            _ = License.Recheck(false);
        }

        private async Task RefreshIfShown()
        {
            // When the main view is not shown, nothing is refreshed. The left pane is refreshed
            // before Reload runs.
            if (mainShown)
            {
                await RefreshLeft(true);
                await Reload();
            }
        }

        private async void OnRootLoaded(object _, RoutedEventArgs e)
        {
            if (Settings.Registered)
                return;
            // Any exception from the first-launch flow is swallowed, so it cannot escape this
            // async void handler.
            try { await License.FirstLaunch(root.XamlRoot, Live()); }
            catch (Exception) { }
        }

        private void SyncUpdateButton()
        {
            // The update button is visible only while Updater.Available holds a value.
            updateButton.Visibility = Updater.Available is null ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void ShowGuideLater()
        {
            await Task.Delay(600); // 先让首个窗口画出来,再浮现
            await Guide();
        }

        // Menu text → glyph, for the main menu's items that get no icon of their own.
        private static readonly Dictionary<string, string> MenuGlyphs = new()
        {
            ["账本"] = "\uE82D",
            ["收支项目"] = "\uE8EC",
            ["示例账本"] = "\uE736",
            ["导入银行 / 微信 / 支付宝流水…"] = "\uE825",
            ["导入股票交割单…"] = "\uE8B5",
            ["导入财智8账簿…"] = "\uE8B5",
            ["备份与恢复…"] = "\uE777",
            ["锁定账本"] = "\uE72E",
            ["财务日历"] = "\uE787",
            ["计划与提醒"] = "\uE823",
            ["限额提醒"] = "\uE7BA",
            ["金融计算器"] = "\uE8EF",
            ["更新行情"] = "\uE72C",
            ["长桥证券同步…"] = "\uE895",
            ["记录投资交易…"] = "\uE9D2",
            ["新手引导…"] = "\uE7BE",
            ["账户等级与激活…"] = "\uE8D7",
            ["关于筹记…"] = "\uE946",
            ["退出"] = "\uE7E8",
        };

        /// <summary>
        /// The icon is looked up by the item's exact text, so changing a text in one place but not
        /// in MenuGlyphs leaves the item without an icon. The shortcut only sets the displayed
        /// accelerator text; it registers no keyboard accelerator.
        /// </summary>
        internal static MenuFlyoutItem MenuItem(string text, string? shortcut, Func<Task> action)
        {
            var item = new MenuFlyoutItem { Text = text };
            if (MenuGlyphs.TryGetValue(text, out var glyph))
                item.Icon = Ui.Icon(glyph); // 单色图标,跟着主题走
            if (shortcut is not null)
                item.KeyboardAcceleratorTextOverride = shortcut;
            item.Click += async (_, _) => await action();
            return item;
        }

        /// <summary>
        /// Every field is declared null! and must be assigned before any handler below runs.
        /// </summary>
        private sealed class OpenForm
        {
            public MainWindow owner = null!;
            public TextBox path = null!;
            public PasswordBox password = null!;
            public TextBlock error = null!;
            public Button open = null!;
            public ProgressRing busy = null!;
            public StackPanel status = null!;

            internal async void Browse(object? sender, RoutedEventArgs e)
            {
                var picker = new FileOpenPicker();
                // In a desktop app the picker has to be bound to the owner window's handle before
                // it can be shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
                picker.FileTypeFilter.Add(".mldg");
                // A cancelled pick returns null and leaves the path text unchanged.
                if (await picker.PickSingleFileAsync() is { } file)
                    path.Text = file.Path;
            }

            internal async Task OpenAsync()
            {
                // A path of only whitespace fails this check. The password is only checked for
                // being empty and is never trimmed.
                if (string.IsNullOrWhiteSpace(path.Text) || string.IsNullOrEmpty(password.Password))
                {
                    error.Text = "请选择账本文件并输入密码。";
                    return;
                }
                // The finally block re-enables the button and stops the ring on success, on
                // failure and on the early return after a refused admission.
                open.IsEnabled = false;
                busy.IsActive = true;
                error.Text = "";
                try
                {
                    // A new engine from Live() is stored in owner.engine before the license is
                    // loaded into it.
                    owner.engine = owner.Live();
                    await License.Load(owner.engine);
                    await owner.engine.Request("open", new JsonObject
                    {
                        ["path"] = path.Text.Trim(),
                        ["password"] = password.Password,
                        ["backups"] = Backups.Folder,
                        ["keep"] = Backups.Keep,
                    });
                    // If admission is refused, the ledger that was just opened is closed again and
                    // the form stays on screen.
                    if (!await License.AdmitLedger(owner.root.XamlRoot, path.Text.Trim()))
                    {
                        await owner.engine.Request("close", null);
                        return;
                    }
                    Settings.LastLedger = Ui.LedgerPath = path.Text.Trim();
                    Program.NoteRecent(path.Text.Trim());
                    owner.sampleOpen = false;
                    owner.ShowMain();
                    License.Recheck(false); // 新账本的激活码体检
                }
                catch (Exception e)
                {
                    // Setting the error text also makes the status panel visible through the
                    // error-changed callback.
                    error.Text = e.Message;
                }
                finally
                {
                    open.IsEnabled = true;
                    busy.IsActive = false;
                }
            }

            internal async void OnOpenClick(object? sender, RoutedEventArgs e) => await OpenAsync();

            internal async void OnKeyDown(object sender, KeyRoutedEventArgs e)
            {
                if (e.Key == Windows.System.VirtualKey.Enter)
                    await OpenAsync();
            }

            internal void UpdateStatus()
            {
                // For example, when an open starts the error is cleared, but busy is active, so
                // the panel stays visible until the finally block stops the ring.
                var active = busy.IsActive || error.Text != "";
                status.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            }

            internal void OnBusyChanged(DependencyObject sender, DependencyProperty dp) => UpdateStatus();

            internal void OnErrorChanged(DependencyObject sender, DependencyProperty dp) => UpdateStatus();

            internal async void OnSampleClick(object? sender, RoutedEventArgs e) => await owner.Start();

            internal async void OnCreateClick(object? sender, RoutedEventArgs e) => await owner.NewLedger();

            internal void FocusPassword(object sender, RoutedEventArgs e) => password.Focus(FocusState.Programmatic);
        }

        private sealed partial class NewLedgerForm
        {
            public MainWindow owner = null!;
            public ComboBox categories = null!;
            public StackPanel copying = null!;
            public TextBox source = null!;
            public TextBox name = null!;
            public PasswordBox password = null!;
            public PasswordBox again = null!;
            public TextBlock error = null!;
            public TextBlock sceneHint = null!;
            /// <summary>
            /// Entries before copyIndex correspond one-to-one with the category list's items.
            /// </summary>
            public (string Scene, string Title, string Hint, bool Pro)[] scenes = null!;
            /// <summary>
            /// The category index that means "copy an existing ledger" instead of creating from a
            /// scene.
            /// </summary>
            public int copyIndex;
            public string from = null!;
            public string path = null!;
            public string scene = null!;
            public string fromPassword = null!;
            public PasswordBox sourcePassword = null!;

            /// <summary>
            /// With copyIndex 3, selecting item 1 hides the copy panel and shows scenes[1].Hint,
            /// plus the professional-edition suffix when Pro is set. Selecting item 3 shows the
            /// copy panel and hides the hint. Index -1 shows the hint but leaves its text
            /// unchanged.
            /// </summary>
            internal void OnCategoryChanged(object? _, SelectionChangedEventArgs e)
            {
                copying.Visibility = categories.SelectedIndex == copyIndex ? Visibility.Visible : Visibility.Collapsed;
                sceneHint.Visibility = categories.SelectedIndex == copyIndex ? Visibility.Collapsed : Visibility.Visible;
                var i = categories.SelectedIndex;
                if (i >= 0 && i < copyIndex)
                    sceneHint.Text = scenes[i].Hint + (scenes[i].Pro ? "。专业版的场景。" : "");
            }

            internal async void BrowseSource(object? sender, RoutedEventArgs e)
            {
                var picker = new FileOpenPicker();
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
                picker.FileTypeFilter.Add(".mldg");
                if (await picker.PickSingleFileAsync() is { } file)
                    source.Text = file.Path;
            }

            internal async void OnPrimaryClick(ContentDialog _, ContentDialogButtonClickEventArgs e)
            {
                // The deferral keeps the dialog waiting during the async requests. It is completed
                // in finally so the dialog cannot hang.
                var deferral = e.GetDeferral();
                try
                {
                    var path = this.path;
                    // The mode follows the copy panel's visibility, which OnCategoryChanged sets
                    // from the selected category.
                    if (copying.Visibility == Visibility.Visible)
                    {
                        // Throwing here reaches the catch below, which shows the message and keeps
                        // the dialog open.
                        if (string.IsNullOrWhiteSpace(source.Text) || string.IsNullOrEmpty(sourcePassword.Password))
                            throw new InvalidOperationException("从/选择要复制哪个账本,并输入那个账本的密码。");
                        // The source ledger is opened with its own password and copied to the new
                        // path under the new password.
                        await owner.Live().Request("copy", new JsonObject
                        {
                            ["from"] = source.Text.Trim(),
                            ["password"] = sourcePassword.Password,
                            ["to"] = path,
                            ["new_password"] = password.Password,
                        });
                    }
                    else
                    {
                        // A new ledger is created at the path, seeded from the scene held in the
                        // scene field.
                        await owner.Live().Request("create", new JsonObject
                        {
                            ["path"] = path,
                            ["password"] = password.Password,
                            ["scene"] = scene,
                        });
                    }
                    // Only reached when the request succeeded; the new path becomes the last
                    // ledger and is added to the recent list.
                    Settings.LastLedger = Ui.LedgerPath = path;
                    Program.NoteRecent(path);
                    owner.ShowMain();
                    License.Recheck(false);
                }
                catch (Exception ex)
                {
                    error.Text = ex.Message;
                    e.Cancel = true; // 表单还是这张(路径没丢)
                }
                finally { deferral.Complete(); }
            }
        }
    }
}
