/*
 * Lets the user pick a ledger file, asks the engine for a preview of its contents inside a dialog,
 * and on confirmation asks the engine to import it, then shows the returned summary. The same
 * chosen path goes to both the "mh8_preview" and "mh8_import" requests. The Opened handler fills
 * the dialog and enables the import button only after a preview succeeds. The import handler
 * writes into the shared summary variable, which Show checks after the dialog closes to decide
 * whether to show the result dialog and return true.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Panel = Microsoft.UI.Xaml.Controls.Panel;

namespace Zalvavio;

/// <summary>
/// 导入其他软件的账本。目前能读的是财智8（Money Tree 8）的账簿文件（.mh8 / .mh8k / .data）。
/// </summary>
internal static class Mh8Import
{
    /// <summary>选文件 → 引擎读出概览 → 用户确认后导入。</summary>
    public static async Task<bool> Show(Engine engine, Window window, XamlRoot root)
    {
        var picker = new FileOpenPicker();
        // A WinUI desktop picker needs its owner window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        // "*" adds an any-file filter, so files with other extensions can still be chosen.
        string[] filters = [".mh8", ".mh8k", ".data", "*"];
        foreach (var f in filters)
        {
            picker.FileTypeFilter.Add(f);
        }
        var file = await picker.PickSingleFileAsync();
        // Cancelling the picker returns false without opening any dialog.
        if (file is null)
        {
            return false;
        }

        var body = new StackPanel { Spacing = 12, Width = 460 };
        var ring = new ProgressRing { IsActive = true, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left };
        body.Children.Add(Ui.Secondary(file.Path, 12));
        body.Children.Add(ring);
        // Import starts disabled, so it cannot be clicked before the preview has loaded.
        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = "导入财智8账簿",
            Content = body,
            PrimaryButtonText = "导入",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false
        };
        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;
        // summary stays null unless the import request returns; a null value after the dialog
        // closes means nothing was imported.
        string? summary = null;

        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral keeps the dialog open while the import request is awaited, and Complete
            // in finally releases it whether the request succeeds or fails.
            var deferral = e.GetDeferral();
            try
            {
                // The button is disabled during the request, so a second click cannot start
                // another import.
                dialog.IsPrimaryButtonEnabled = false;
                var result = await engine.Request("mh8_import", new JsonObject { ["path"] = file.Path });
                summary = Ui.Str(result?["summary"]);
            }
            catch (Exception ex)
            {
                message.Text = "没有导入：" + ex.Message;
                // Cancel keeps the dialog open, so the error stays visible and the button is
                // re-enabled for a retry.
                e.Cancel = true;
                dialog.IsPrimaryButtonEnabled = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        dialog.Opened += async (_, _) =>
        {
            try
            {
                var p = await engine.Request("mh8_preview", new JsonObject { ["path"] = file.Path });
                body.Children.Remove(ring);
                // Num formats a count with thousands separators in invariant culture, e.g. 12345
                // becomes "12,345".
                string Num(string key) => Ui.Num(p?[key]).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
                var overview = Ui.Text($"账户 {Num("accounts")}　收支项目 {Num("categories")}　成员 / 机构 {Num("people")}　流水 {Num("transactions")}　" +
                                      $"证券 {Num("securities")}　投资交易 {Num("trades")}　预算 {Num("budgets")}　借贷 {Num("loans")}", 14, true, null);
                overview.TextWrapping = TextWrapping.Wrap;
                body.Children.Add(overview);
                var detail = new TextBlock
                {
                    Text = Ui.Str(p?["report"]),
                    FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                };
                body.Children.Add(new ScrollViewer { Content = detail, MaxHeight = 260 });
                var tip = Ui.Secondary("导入会合并进当前账本：已经导入过的流水会跳过，不会重复。导入前会先" +
                                       "备份一份当前账本，可在「备份与恢复」里找回。原文件只读，不会被修改。", 12);
                tip.TextWrapping = TextWrapping.Wrap;
                body.Children.Add(tip);
                dialog.IsPrimaryButtonEnabled = true;
            }
            catch (Exception ex)
            {
                body.Children.Remove(ring);
                message.Text = "读不了这个文件：" + ex.Message;
                // An empty primary text hides the import button, leaving only Close.
                dialog.PrimaryButtonText = "";
                dialog.CloseButtonText = "关闭";
            }
            // message is added last on both paths, so a preview error, or a later import error,
            // appears below the other content.
            body.Children.Add(message);
        };

        await dialog.ShowAsync();
        // Cancelling, or closing after a failed preview, leaves summary null.
        if (summary is null)
        {
            return false;
        }
        var text = Ui.Text(summary, 13, false, null);
        text.TextWrapping = TextWrapping.Wrap;
        text.IsTextSelectionEnabled = true;
        var done = new Dialog
        {
            XamlRoot = root,
            Title = "导入完成",
            Content = new ScrollViewer
            {
                Content = text,
                MaxHeight = 360
            },
            CloseButtonText = "好"
        };
        await done.ShowAsync();
        return true;
    }
}
