/*
 * Builds a backup-and-restore dialog for the ledger, with the list of copies, the folder and all
 * restore work coming from Engine requests. Show runs in a loop: each pass fetches the list,
 * builds a fresh dialog and waits for it to close. Button handlers record the next step in a
 * shared local before hiding the dialog. A chosen path leads to Restore, which previews the
 * backup, may ask for the backup's own password, confirms, and only then sends the restore
 * request. Show keeps reporting true once any restore succeeds, even if the panel is shown again.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Zalvavio;

/// <summary>
/// Daily ledger copies, kept on this computer outside OneDrive. This panel
/// lists them, lets you restore one (the current ledger is copied first),
/// and lets you pick a backup file from anywhere.
/// </summary>
internal static class Backups
{
    /// <summary>How many daily copies are kept.</summary>
    public const int Keep = 10;

    /// <summary>
    /// Resolved under the per-user local application data folder, for example
    /// AppData\Local\Zalvavio\DailyBackups on Windows.
    /// </summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zalvavio", "DailyBackups");

    /// <summary>
    /// Show the panel. Returns true after a restore (the caller reloads the
    /// ledger, which is replaced by a restore).
    /// </summary>
    public static async Task<bool> Show(Engine engine, Window window, XamlRoot xamlRoot)
    {
        // Stays true once set, so a later pass that the user closes without restoring still tells
        // the caller to reload.
        var restored = false;
        // Text carried into the next pass's message line and then cleared, so it appears only
        // once.
        var message = "";

        while (true)
        {
            // The list is fetched again on every pass, so a copy made with 立即备份 or saved by a
            // restore appears in the rebuilt panel.
            var list = await engine.Request("backups");
            var items = list?["items"]?.AsArray().Select(i => i!).ToList() ?? [];
            var folder = Ui.Str(list?["folder"]);
            // Holds what the dialog closed for: null means closed with 完成, an empty string means
            // rebuild the panel, and a path means restore that file.
            string? chosen = null;
            string? title = null;

            var rows = new StackPanel { Spacing = 4 };
            if (items.Count == 0)
                rows.Children.Add(Ui.Secondary("还没有备份。"));
            // Declared before the row handlers so their lambdas can hide the dialog that is
            // created further down; the null check covers the time before it exists.
            ContentDialog? dialog = null;
            foreach (var item in items)
            {
                var label = Ui.Str(item["label"]);
                var text = new StackPanel();
                text.Children.Add(Ui.Text(Ui.Str(item["date"]) +
                                          (label.Length > 0 ? "　" + label : ""), 14));
                text.Children.Add(Ui.Secondary(
                    $"{Ui.Num(item["size"]) / 1024m:0} KB", 12));
                var restore = new Button { Content = "恢复…" };
                var path = Ui.Str(item["path"]);
                restore.Click += (_, _) =>
                {
                    chosen = path;
                    // The backup's date becomes the title used in the restore prompt and in the
                    // message shown after the restore.
                    title = Ui.Str(item["date"]);
                    dialog?.Hide();
                };
                var row = Ui.Row([Ui.Star(), GridLength.Auto], [text, restore]);
                row.Padding = new Thickness(0, 4, 0, 4);
                rows.Children.Add(row);
            }

            var backupNow = new Button { Content = "立即备份" };
            var fromFile = new Button { Content = "从文件恢复…" };
            var openFolder = new HyperlinkButton { Content = "打开备份文件夹" };
            var messageText = Ui.Text(message, 13);
            message = "";
            backupNow.Click += async (_, _) =>
            {
                try
                {
                    await engine.Request("backup_now");
                    dialog?.Hide();
                    chosen = "";   // show the panel again with the new copy
                }
                catch (Exception error)
                {
                    // On failure the dialog stays open and the error appears in its message line
                    // instead.
                    messageText.Text = error.Message;
                }
            };
            fromFile.Click += async (_, _) =>
            {
                var picker = new FileOpenPicker();
                // In a desktop WinUI app the picker has to be tied to the window handle before it
                // can be shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                picker.FileTypeFilter.Add(".mldg");
                var file = await picker.PickSingleFileAsync();
                // If the picker is cancelled, the panel stays open and nothing changes.
                if (file == null) return;
                chosen = file.Path;
                title = file.DisplayName;
                dialog?.Hide();
            };
            openFolder.Click += (_, _) =>
            {
                // Creating the folder first gives Explorer an existing path to open; the path
                // comes from the engine's reply, not from Folder.
                Directory.CreateDirectory(folder);
                // The quotes keep a path with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                    { UseShellExecute = true });
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(backupNow);
            buttons.Children.Add(fromFile);
            buttons.Children.Add(openFolder);

            var content = new StackPanel { Spacing = 12, Width = 460 };
            var note = Ui.Secondary(
                $"每天第一次打开或修改账本时，先把账本原样复制一份到这台电脑上（不随 OneDrive 同步），密码与账本相同，保留最近 {Keep} 份。", 12);
            note.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(note);
            content.Children.Add(buttons);
            content.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 320 });
            content.Children.Add(messageText);

            dialog = new Dialog
            {
                XamlRoot = xamlRoot,
                Title = "备份与恢复",
                Content = content,
                CloseButtonText = "完成",
            };
            await dialog.ShowAsync();

            // Closing with 完成 leaves chosen null and ends the loop.
            if (chosen == null) return restored;
            if (chosen.Length == 0) continue;   // "立即备份" pressed — show the panel again
            // A failed or cancelled restore just shows the panel again with no message.
            if (await Restore(engine, xamlRoot, chosen, title ?? ""))
            {
                restored = true;
                message = $"已恢复到 {title} 的备份。";
            }
        }
    }

    /// <summary>Confirm, offer the backup's own password if it's from an older password, restore. Returns true when done.</summary>
    private static async Task<bool> Restore(Engine engine, XamlRoot xamlRoot, string path, string title)
    {
        try
        {
            var preview = await engine.Request("backup_preview",
                new JsonObject { ["path"] = path });

            string? password = null;
            // Only the presence of the key is checked; its value is not read.
            if (preview?["needs_password"] != null)
            {
                var box = new PasswordBox { Header = "备份时的密码", Width = 300 };
                var prompt = new StackPanel { Spacing = 10 };
                var hint = Ui.Secondary(
                    "可能是修改密码之前的备份。恢复后会改用当前账本的密码保存。", 12);
                hint.TextWrapping = TextWrapping.Wrap;
                prompt.Children.Add(hint);
                prompt.Children.Add(box);
                var ok = await new Dialog
                {
                    XamlRoot = xamlRoot,
                    Title = "这份备份用的是另一个密码",
                    Content = prompt,
                    PrimaryButtonText = "继续",
                    CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Primary,
                }.ShowAsync();
                if (ok != ContentDialogResult.Primary) return false;
                password = box.Password;
                // The preview is asked for again with the password, so the counts shown next come
                // from the unlocked backup.
                preview = await engine.Request("backup_preview",
                    new JsonObject { ["path"] = path, ["password"] = password });
            }

            var content = Ui.Secondary(
                $"{title} 的备份里有 {Ui.Num(preview?["transactions"]):0} 条流水，现在有 {Ui.Num(preview?["current"]):0} 条。" +
                "恢复后，之后记的内容会消失；恢复前的账本会另存一份备份，可以再恢复回来。", 13);
            content.TextWrapping = TextWrapping.Wrap;
            var confirm = await new Dialog
            {
                XamlRoot = xamlRoot,
                Title = "恢复到这份备份？",
                Content = content,
                PrimaryButtonText = "恢复",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
            }.ShowAsync();
            if (confirm != ContentDialogResult.Primary) return false;

            var request = new JsonObject { ["path"] = path };
            // The password given in the prompt is sent with the restore too; with no prompt the
            // request carries only the path.
            if (password != null) request["password"] = password;
            await engine.Request("restore", request);
            return true;
        }
        catch (Exception error)
        {
            // Any failure from a preview or from the restore ends up here, so Show only ever gets
            // true or false back.
            await new Dialog
            {
                XamlRoot = xamlRoot,
                Title = "无法恢复",
                Content = error.Message,
                CloseButtonText = "好",
            }.ShowAsync();
            return false;
        }
    }
}
