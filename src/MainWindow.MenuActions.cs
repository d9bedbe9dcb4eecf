/*
 * Handles the main window's menu commands and its style, theme and language choices. MenuActions
 * keeps the owning window and the menu items it updates, and sends commands to the owner's
 * navigation (Go with a Location), undo, dialogs and settings. RefreshUndoState asks the engine
 * for the undo state and sets the items' enabled state and labels. StyleChoice and ThemeChoice
 * save a setting and then use the shared ConfirmRestart dialog. LanguageChoice shows its own
 * dialog. If the user agrees, a restart starts the current executable with --restart and then
 * closes the window.
 */
using System;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.System;
using Windows.Storage;
using WinRT;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Zalvavio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The owner and item fields must be set before any handler runs, because every handler reads
    /// them without a null check.
    /// </summary>
    private sealed class MenuActions
    {
        public MainWindow owner;
        public Microsoft.UI.Xaml.Controls.MenuFlyoutItem undo;
        public Microsoft.UI.Xaml.Controls.MenuFlyoutItem redo;
        public Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem motion;
        public Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem onSleep;
        public Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem hotKey;
        /// <summary>
        /// Undo's boolean chooses the direction: false undoes and true redoes.
        /// </summary>
        internal System.Threading.Tasks.Task UndoLast() => this.owner.Undo(false);
        internal System.Threading.Tasks.Task RedoLast() => this.owner.Undo(true);
        internal async void RefreshUndoState(object _, object __)
        {
            // With no engine or the main view not shown, the items keep whatever state they had
            // last.
            if (this.owner.engine == null || !this.owner.mainShown) return;
            try
            {
                // Only EngineException is caught; on it, any items already updated keep their new
                // values.
                var state = await this.owner.engine.Request("undo_state", null);
                // A null reply or a missing key disables the item; for example {"can_undo":true}
                // enables undo and disables redo.
                this.undo.IsEnabled = state?["can_undo"]?.GetValue<bool>() ?? false;
                this.redo.IsEnabled = state?["can_redo"]?.GetValue<bool>() ?? false;
                // The name is read only for an enabled item, so a disabled item shows the plain
                // label; an empty name also gives the plain label.
                var undoName = this.undo.IsEnabled ? Ui.Str(state?["undo_name"]) : null;
                this.undo.Text = string.IsNullOrEmpty(undoName) ? "撤销" : "撤销：" + undoName;
                var redoName = this.redo.IsEnabled ? Ui.Str(state?["redo_name"]) : null;
                this.redo.Text = string.IsNullOrEmpty(redoName) ? "重做" : "重做：" + redoName;
            }
            catch (EngineException)
            {
            }
        }
        internal System.Threading.Tasks.Task OpenLedger() => this.owner.Go(new Location("data", "ledger"));
        internal System.Threading.Tasks.Task OpenCategories() => this.owner.Go(new Location("data", "categories"));
        /// <summary>
        /// The import location carries the account currently in view as its third part.
        /// </summary>
        internal System.Threading.Tasks.Task OpenImport() => this.owner.Go(new Location("data", "import", this.owner.AccountInView()));
        internal System.Threading.Tasks.Task OpenBrokerImport() => this.owner.Go(new Location("data", "brokerimport"));
        internal async System.Threading.Tasks.Task ConfirmRestart(string what)
        {
            var result = await (new Dialog{XamlRoot = this.owner.root.XamlRoot, Title = "重新打开筹记", Content = $"重新打开筹记后换成「{what}」。", PrimaryButtonText = "立即重新打开", CloseButtonText = "稍后", DefaultButton = ContentDialogButton.Primary}).ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // If ProcessPath is null, no new process starts, but the window still closes.
                var path = Environment.ProcessPath;
                // UseShellExecute false starts the executable directly, passing the --restart
                // argument.
                if (path != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "--restart"){UseShellExecute = false});
                this.owner.Close();
            }
        }
        /// <summary>
        /// Sets both the live motion flag and the saved setting.
        /// </summary>
        internal void MotionToggled(object _, RoutedEventArgs __) { Ui.MotionSetting = this.motion.IsChecked; Settings.Animations = this.motion.IsChecked; }
        internal void SleepLockToggled(object _, RoutedEventArgs __) => Settings.AutoLockOnSleep = this.onSleep.IsChecked;
        internal System.Threading.Tasks.Task OpenCalendar() => this.owner.Go(new Location("data", "calendar"));
        internal System.Threading.Tasks.Task OpenPlans() => this.owner.Go(new Location("data", "plans"));
        internal System.Threading.Tasks.Task OpenLimits() => this.owner.Go(new Location("data", "limits"));
        internal System.Threading.Tasks.Task OpenCalculators() => this.owner.Go(new Location("reports", "calculators"));
        internal System.Threading.Tasks.Task OpenLongbridge() => this.owner.Go(new Location("data", "longbridge"));
        internal void HotKeyToggled(object _, RoutedEventArgs __)
        {
            Settings.ScreenHotKey = this.hotKey.IsChecked;
            // The setting is saved as checked even when Apply returns false and the hotkey did not
            // register; a notice is shown instead.
            if (!ScreenCapture.Apply(Ui.WindowHandle, this.hotKey.IsChecked)) this.owner.Notice("Ctrl+Alt+B 已被别的程序占用，快捷键没有生效；仍可以从「记账 › 截屏识别账单」开始。");
        }
        internal async System.Threading.Tasks.Task BuyInvestment()
        {
            // Short-circuit order means the trade dialog opens only with an engine and the main
            // view shown, and navigation happens only when Show returns true.
            if ((this.owner.engine == null) || !this.owner.mainShown || !(await TradeDialog.Show(this.owner.engine, this.owner.root.XamlRoot, null, "buy", null, null, null)))
            {
                return;
            }
            await this.owner.Go(new Location("data", "investments"));
        }
        internal System.Threading.Tasks.Task ShowMcp() => Mcp.Show(this.owner.root.XamlRoot);
        internal System.Threading.Tasks.Task ShowLicense() => License.Show(this.owner.root.XamlRoot);
        /// <summary>
        /// Wraps the synchronous Close in a completed task so it matches the Task-returning
        /// commands.
        /// </summary>
        internal System.Threading.Tasks.Task CloseWindow()
        {
            this.owner.Close();
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
    private sealed class StyleChoice
    {
        public string key;
        public string title;
        public MenuActions menu;
        internal async void Choose(object _, RoutedEventArgs __)
        {
            // Compares only whether each side is "warm". With no saved style, picking "warm"
            // continues, but picking any other key returns without saving, so switching between
            // two non-warm styles does nothing.
            if ((this.key == "warm") == ((Settings.Style ?? "") == "warm")) return;
            Settings.Style = this.key;
            await this.menu.ConfirmRestart(this.title);
        }
    }
    private sealed class ThemeChoice
    {
        public string key;
        public string title;
        public MenuActions menu;
        internal async void Choose(object _, RoutedEventArgs __)
        {
            // A null saved theme counts as the empty key, so choosing the empty key again asks
            // nothing.
            if ((Settings.Theme ?? "") == this.key) return;
            Settings.Theme = this.key;
            // The empty key gets a fixed label instead of its title.
            await this.menu.ConfirmRestart(this.key == "" ? "颜色跟随系统" : this.title);
        }
    }
    private sealed class LanguageChoice
    {
        public string key;
        public string name;
        public MenuActions menu;
        internal async void Choose(object _, RoutedEventArgs __)
        {
            // Compares against the language currently in use, not the saved setting, so choosing
            // the running language asks nothing; it is saved again, undoing an earlier pick.
            if (this.key == L10n.Language) { Settings.Language = this.key; return; }
            Settings.Language = this.key;
            // Builds the dialog text in English when the key is "en", and otherwise in Chinese
            // with the chosen name.
            var result = await (new Dialog{XamlRoot = this.menu.owner.root.XamlRoot, Title = "语言 Language", Content = this.key == "en" ? "ZalvaVio switches to English when it is opened again." : $"重新打开筹记后换成「{this.name}」。", PrimaryButtonText = this.key == "en" ? "Reopen now" : "立即重新打开", CloseButtonText = this.key == "en" ? "Later" : "稍后", DefaultButton = ContentDialogButton.Primary}).ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Restarts the same way as ConfirmRestart.
                var path = Environment.ProcessPath;
                if (path != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "--restart"){UseShellExecute = false});
                this.menu.owner.Close();
            }
        }
    }
}
