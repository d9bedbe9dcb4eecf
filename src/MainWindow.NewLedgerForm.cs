/*
 * Checks the new-ledger dialog's input inside its primary-button handler, holding a deferral so
 * the dialog waits for the async work. Each failed check writes a message to `error` and sets
 * Cancel, which keeps the dialog open. On success, `path`, `scene`, `from` and `fromPassword` hold
 * the choices for code that reads them after the dialog closes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using WinRT.Interop;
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
    public sealed partial class MainWindow : Window {

        // The new-ledger dialog's state. Its confirm checks the name and the password, tries the
        // ledger whose categories are to be copied, and only then asks where to save the new file.
        private sealed partial class NewLedgerForm {
            internal async void PrimaryClick(ContentDialog _, ContentDialogButtonClickEventArgs e) {
                // Complete runs in the finally block on every exit, early cancels and exceptions
                // included, so the dialog is never left waiting.
                var deferral = e.GetDeferral();
                try {
                    // Clears the message from an earlier attempt.
                    error.Text = "";
                    if (string.IsNullOrWhiteSpace(name.Text)) {
                        error.Text = "请输入账本名称。";
                        e.Cancel = true; return;
                    }
                    // Five characters fail; six pass.
                    if (password.Password.Length < 6) {
                        error.Text = "密码至少 6 位。";
                        e.Cancel = true; return;
                    }
                    if (password.Password != again.Password) {
                        error.Text = "两次输入的密码不一样。";
                        e.Cancel = true; return;
                    }
                    // Reset so that a source from an earlier attempt does not carry over.
                    from = null;
                    int picked = categories.SelectedIndex;
                    // Entries before copyIndex map to scenes: with copyIndex 3, picking 1 gives
                    // scenes[1].Scene. Picking 3 gives null and takes the copy branch, and -1 also
                    // gives null.
                    scene = picked >= 0 && picked < copyIndex ? scenes[picked].Scene : null;
                    if (categories.SelectedIndex == copyIndex) {
                        if (string.IsNullOrWhiteSpace(source.Text)) {
                            error.Text = "请选择要复制分类的账本。";
                            e.Cancel = true; return;
                        }
                        // An empty source password falls back to the new ledger's password.
                        fromPassword = sourcePassword.Password.Length > 0 ? sourcePassword.Password : password.Password;
                        try {
                            // Replaces owner.engine with owner.Live(), then previews the source's
                            // categories. Any exception is shown as the error and the dialog stays
                            // open.
                            owner.engine = owner.Live();
                            await owner.engine.Request("categories_preview",
                                new JsonObject { ["path"] = source.Text.Trim(), ["password"] = fromPassword });
                        } catch (Exception ex) {
                            error.Text = ex.Message;
                            e.Cancel = true; return;
                        }
                        // Set only after the preview succeeded.
                        from = source.Text.Trim();
                    }
                    var picker = new FileSavePicker { SuggestedFileName = name.Text.Trim() };
                    // Desktop pickers need an owner window handle before they are shown.
                    InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
                    picker.FileTypeChoices.Add("筹记账本", new List<string> { ".mldg" });
                    var file = await picker.PickSaveFileAsync();
                    // Cancelling the picker keeps the dialog open without an error message.
                    if (file == null) {
                        e.Cancel = true; return;
                    }
                    // Set last, and only after every check has passed.
                    path = file.Path;
                } finally { deferral.Complete(); }
            }
        }
    }
}
