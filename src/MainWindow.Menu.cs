/*
 * Routes the shell's buttons, keyboard shortcuts, drag-and-drop and resizing to methods on the
 * owning MainWindow. ShellHandlers holds that window, the shell grid that the shortcuts are
 * attached to, and the modifier set that Ctrl shortcuts use. Every handler reads `window`, so it
 * must be set before any handler fires. Drag and drop are accepted only once an engine exists and
 * the main view is shown. Width changes switch the left pane between compact and full width and
 * rebuild it for the new width.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppNotifications;
using Windows.UI;

namespace Zalvavio {
    // The command bar and the window shell: back, forward, search, sync, the update offer, the
    // keyboard shortcuts, dropping a bill onto the window, and the side pane going compact.
    public sealed partial class MainWindow : Window {

        private sealed class ShellHandlers {
            public MainWindow window;
            public Grid shell;
            /// <summary>
            /// Modifier set given to every accelerator made by CtrlAccelerator.
            /// </summary>
            public VirtualKeyModifiers ctrl;

            /// <summary>
            /// Steps back one entry with -1; ForwardClick and Alt+Right step forward with +1.
            /// </summary>
            internal async void BackClick(object sender, RoutedEventArgs e) {
                await window.GoHistory(-1);
            }

            internal async void ForwardClick(object sender, RoutedEventArgs e) {
                await window.GoHistory(1);
            }

            internal async void SearchClick(object sender, RoutedEventArgs e) {
                await window.ShowSearch();
            }

            internal async void SyncClick(object sender, RoutedEventArgs e) {
                await window.SyncFromDisk();
            }

            internal Border Divider() {
                // Each call makes a new Border and records it in window.dividers, so two calls add
                // two entries.
                var divider = new Border { Width = 1, Height = 20, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                window.dividers.Add(divider);
                return divider;
            }

            internal async void UpdateClick(object sender, RoutedEventArgs e) {
                // Close is handed over as a delegate and is not invoked here.
                await Updater.Offer(window.root.XamlRoot, window.Close);
            }

            internal void Accelerator(VirtualKey key, VirtualKeyModifiers mods, Func<Task> action) {
                var accelerator = new KeyboardAccelerator { Key = key, Modifiers = mods };
                accelerator.Invoked += async (_, args) => {
                    // Handled is set before the await, while Invoked is still running
                    // synchronously; setting it after the await would come too late to stop the
                    // key.
                    args.Handled = true;
                    await action();
                };
                shell.KeyboardAccelerators.Add(accelerator);
            }

            internal Task GoData() {
                // Opens the section's default page; GoPlans, GoCalendar and GoLimits instead name
                // a fixed page inside "data".
                return window.Go(new Location("data", DefaultPage("data"), null));
            }

            internal Task GoReports() {
                return window.Go(new Location("reports", DefaultPage("reports"), null));
            }

            internal Task GoAnalysis() {
                return window.Go(new Location("analysis", DefaultPage("analysis"), null));
            }

            internal Task RecordDaily() {
                // Records against whichever account is in view when the shortcut fires.
                return window.Record("daily", window.AccountInView());
            }

            internal Task RecordTransfer() {
                return window.Record("transfer", window.AccountInView());
            }

            internal async Task NewLedger() {
                // The current ledger is locked before the new-ledger flow begins.
                await window.Lock();
                await window.NewLedger();
            }

            internal Task ScanBill() {
                // A null bill means no dropped file; ShellDrop passes the bill it received
                // instead.
                return window.ScanBill(null);
            }

            internal Task GoPlans() {
                return window.Go(new Location("data", "plans", null));
            }

            internal Task GoCalendar() {
                return window.Go(new Location("data", "calendar", null));
            }

            internal Task GoLimits() {
                return window.Go(new Location("data", "limits", null));
            }

            // Ctrl shortcuts stay out of the way while something is being typed.
            internal void CtrlAccelerator(VirtualKey key, Func<Task> action) {
                var accelerator = new KeyboardAccelerator { Key = key, Modifiers = ctrl };
                accelerator.Invoked += async (_, args) => {
                    var focused = FocusManager.GetFocusedElement(window.root.XamlRoot);
                    // Returning before Handled is set leaves the key press to the focused field,
                    // so a Ctrl shortcut pressed inside a NumberBox reaches that box.
                    if (focused is TextBox || focused is PasswordBox || focused is AutoSuggestBox || focused is NumberBox) return;
                    args.Handled = true;
                    await action();
                };
                shell.KeyboardAccelerators.Add(accelerator);
            }

            internal Task Undo() {
                // The flag picks the direction: false undoes, true redoes.
                return window.Undo(false);
            }

            internal Task Redo() {
                return window.Undo(true);
            }

            // Alt+Left and Alt+Right walk the history.
            internal async void ShellKeyDown(object sender, KeyRoutedEventArgs e) {
                // IsMenuKeyDown reports Alt. Any other key, or either arrow without Alt, returns
                // unhandled and keeps its normal behaviour.
                if (!e.KeyStatus.IsMenuKeyDown || (e.Key != VirtualKey.Left && e.Key != VirtualKey.Right)) return;
                e.Handled = true;
                await window.GoHistory(e.Key == VirtualKey.Left ? -1 : 1);
            }

            internal void ShellDragOver(object sender, DragEventArgs e) {
                if (window.engine != null && window.mainShown && e.DataView.Contains(StandardDataFormats.StorageItems)) {
                    // Without storage items the accepted operation is left unchanged, so no file
                    // is taken.
                    e.AcceptedOperation = DataPackageOperation.Copy;
                }
            }

            internal async void ShellDrop(object sender, DragEventArgs e) {
                // Re-checks the condition from ShellDragOver, since the state may have changed
                // between drag-over and drop.
                if (window.engine == null || !window.mainShown) return;
                var bill = await BillScan.Dropped(e.DataView);
                // Dropped returning null ends the drop silently.
                if (bill != null) await window.ScanBill(bill);
            }

            internal async void ShellSizeChanged(object sender, SizeChangedEventArgs e) {
                // The comparison is strict: a width exactly equal to CompactBelow counts as full
                // width.
                bool compact = e.NewSize.Width < CompactBelow;
                // Returns early unless the threshold was crossed, so the pane is rebuilt only once
                // per change and not on every resize.
                if (compact == window.leftCompact) return;
                window.leftCompact = compact;
                // 56 wide when compact, 244 when full.
                window.leftHost.Width = compact ? 56 : 244;
                window.FitUpdateButton();
                // Before the main view is shown, only the width and the update button are
                // adjusted.
                if (!window.mainShown) return;
                // The pane content and its stored signature are cleared before RefreshLeft(true)
                // fills the pane again for the new width.
                window.leftPane.Content = null;
                window.leftSignature = null;
                await window.RefreshLeft(true);
            }
        }

        private sealed partial class KeyedHandler {
            /// <summary>
            /// String key paired with the ShellHandlers scope it belongs to.
            /// </summary>
            public string key;
            public ShellHandlers scope;
        }
    }
}
