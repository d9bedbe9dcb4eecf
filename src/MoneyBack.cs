/*
 * Shows a dialog that records money coming back against an expense, either as a refund or as a
 * reimbursement arriving, and reports whether it was saved. The amount is prefilled from the
 * extras node, and the account list comes from the engine with hidden accounts left out. On
 * confirm the input is checked and a money_back request is sent. Any failure keeps the dialog open
 * with the message shown, so Show returns true only after the request finishes without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

/// <summary>报销到账 / 退款对话框。</summary>
internal static class MoneyBack
{
    public static async Task<bool> Show(Engine engine, Microsoft.UI.Xaml.XamlRoot xamlRoot,
        System.Text.Json.Nodes.JsonNode expense, string role, System.Text.Json.Nodes.JsonNode extras)
    {
        // Any role other than "refund" is handled as a reimbursement, but the role string itself
        // is still sent unchanged.
        var isRefund = role == "refund";
        var back = isRefund ? Ui.Num(extras?["refundable"]) : Ui.Num(extras?["reimbursement"]?["outstanding"]);
        if (back <= 0) back = Ui.Num(expense["amount"]); // 后端没算时退到原额

        // The null Value means no account field is sent (see the check before the request), rather
        // than naming a specific account.
        var options = new List<Option> { new("原支出账户", null) };
        var accounts = await engine.Call("list_accounts");
        // If the reply or its array is missing, the null chain falls through to an empty list,
        // leaving only the first option.
        options.AddRange(accounts?["accounts"]?.AsArray()
            .Where(a => a?["hidden"]?.GetValue<bool>() != true)
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["id"]))) ?? Enumerable.Empty<Option>());

        var amount = new TextBox { Header = isRefund ? "退款金额" : "到账金额", Width = 320,
            TextAlignment = TextAlignment.Right, Text = back.ToString("0.##", CultureInfo.InvariantCulture) };
        var into = new ComboBox { Header = "到账账户", ItemsSource = options, SelectedIndex = 0, Width = 320 };
        var date = new CalendarDatePicker { Header = "日期", Date = DateTimeOffset.Now,
            DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}", Width = 320 };
        var note = new TextBox { Header = "备注", PlaceholderText = "可选", Width = 320 };
        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;

        var hint = Ui.Secondary(
            $"{Ui.Str(expense["date"])} · {(expense["category"] is null ? Ui.Str(expense["activity"]) : Ui.Str(expense["category"]))} · {(isRefund ? "还可以退 " : "还没到账 ")}{back.ToString("#,##0.00", CultureInfo.InvariantCulture)}", 12);
        hint.TextWrapping = TextWrapping.Wrap;

        var content = new StackPanel { Spacing = 12, Width = 320 };
        content.Children.Add(hint);
        content.Children.Add(amount);
        content.Children.Add(into);
        content.Children.Add(date);
        content.Children.Add(note);
        content.Children.Add(message);

        var dialog = new Dialog { XamlRoot = xamlRoot, Title = isRefund ? "退款" : "报销到账", Content = content,
            PrimaryButtonText = "确定", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        var saved = false;
        dialog.PrimaryButtonClick += async (_, e) => {
            // The deferral holds the dialog open while the request is awaited, and finally
            // completes it on every path.
            var deferral = e.GetDeferral();
            try
            {
                if (!Ui.TryAmount(amount.Text, out var value) || value <= 0) { message.Text = "请输入大于 0 的金额。"; e.Cancel = true; return; }
                var args = new System.Text.Json.Nodes.JsonObject {
                    ["transaction"] = Ui.Str(expense["id"]), ["role"] = role, ["amount"] = value,
                    ["note"] = note.Text.Trim(),
                    ["date"] = (date.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                };
                if ((into.SelectedItem as Option)?.Value is { } account) args["account"] = account;
                await engine.Request("money_back", args);
                saved = true;
            }
            catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
        return saved;
    }

    private record Option(string Title, string? Value)
    {
        /// <summary>
        /// The ComboBox shows each item through ToString, so this controls the visible text.
        /// </summary>
        public override string ToString() => Title;
    }
}
