/*
 * Applies one change to several selected ledger entries through a modal dialog. Categories,
 * accounts and people are loaded from the engine, while the tag list is built from the entries
 * themselves. The picker swaps its source list whenever the action changes. Validation and the
 * single batch_edit request run inside the primary-button handler under a deferral, so an error
 * keeps the dialog open. Show returns true only when the dialog closes through the primary button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

/// 流水页勾了几笔以后 —— 选中的流水改分类、改账户，或者一笔笔地加 / 去标签。
///
/// 不开新界面：流水页自己有筛选就是拿来选这些行的，再开一个"先搜出来再改"的页反而割裂。
/// 整批一次交给引擎的 batch_edit —— 「撤销上一步」能把这次一起撤掉。
internal static class BatchEdit
{
    /// 要改什么。value 是引擎收的小写键。
    private static readonly (string Value, string Title)[] Actions =
    [
        ("category", "改分类"),
        ("account", "改账户"),
        ("person", "改成员"),
        ("add_tag", "加标签"),
        ("remove_tag", "去掉标签"),
    ];

    /// 改成哪一个。Value 是 null 表示"清掉"。
    private sealed record Choice(string Title, string? Value)
    { public override string ToString() => Title; }

    /// - Parameters:
    ///   - root: ContentDialog 要挂在哪个窗口上（流水页自己开的话传本页看到的那个）
    ///   - entries: 要改的流水，JSON 节点
    /// - Returns: 改了没有 —— true 时调用方刷新列表
    public static async Task<bool> Show(Engine engine, XamlRoot root, List<JsonNode> entries)
    {
        // An empty selection returns before any engine call or dialog. The license check applies
        // only when more than one entry is selected.
        if (entries.Count == 0) return false;
        // 批量改不是免费功能：单条改还能用（那是日常使用），攒一批才是要解锁的事
        if (entries.Count > 1 && !License.Allows("batchEdit")
                              && !await License.Gate(root, "batchEdit")) return false;

        // A category is dropped only when its hidden flag is explicitly true. Expense sorts first
        // and every other kind sorts after it, then by ordinal path, so an expense path
        // "Food/Lunch" shows as "支出 › Food › Lunch".
        var categories = ((await engine.Call("list_categories"))?["categories"]?.AsArray() ?? [])
            .Select(c => c!)
            .Where(c => c["hidden"]?.GetValue<bool>() != true)
            .OrderBy(c => Ui.Str(c["kind"]) == "expense" ? 0 : 1)
            .ThenBy(c => Ui.Str(c["path"]), StringComparer.Ordinal)
            .Select(c => new Choice($"{(Ui.Str(c["kind"]) == "expense" ? "支出" : "收入")} › {Ui.Str(c["path"]).Replace("/", " › ")}", Ui.Str(c["id"])))
            .ToList();
        // A missing archived flag counts as active, and a missing accounts array yields an empty
        // list.
        var accounts = ((await engine.Call("list_accounts"))?["accounts"]?.AsArray() ?? [])
            .Select(a => a!)
            .Where(a => a["archived"]?.GetValue<bool>() != true)
            .Select(a => new Choice(Ui.Str(a["name"]), Ui.Str(a["id"])))
            .ToList();
        // 成员要能"去掉归属"，所以成员列表比账户多一个「不设成员」
        var people = new List<Choice> { new("（不设成员）", null) };
        // Institutions are appended after the null choice, so index 0 always stays the option that
        // clears the member.
        people.AddRange(((await engine.Call("list_people"))?["people"]?.AsArray() ?? [])
            .Select(p => p!).Where(p => p["is_institution"]?.GetValue<bool>() != true)
            .Select(p => new Choice(Ui.Str(p["name"]), Ui.Str(p["id"])))!);
        // 标签不是流水上的字段，选中几笔就拿它们各自的 tags 的并集 —— 「去掉哪个」随传随算
        var tags = entries.SelectMany(t => t["tags"]?.AsArray().Select(x => Ui.Str(x)) ?? [])
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Select(t => new Choice(t, t)).ToList();

        // Wrapping each action in a Choice lets SelectedItem carry the engine key, while ToString
        // supplies the shown title.
        var action = new ComboBox { ItemsSource = Actions.Select(a => new Choice(a.Title, a.Value)).ToList(), SelectedIndex = 0, Width = 320 };
        var text = new TextBox { Width = 320, PlaceholderText = "标签名，如 旅行", Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        var pick = new ComboBox { Width = 320 };

        var hint = Ui.Secondary("", 12);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Width = 320;
        var error = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        error.TextWrapping = TextWrapping.Wrap;
        error.Width = 320;

        // Falls back to "category" when nothing is selected.
        string Current() => (action.SelectedItem as Choice)?.Value ?? "category";
        void Refresh()
        {
            var act = Current();
            text.Visibility = act == "add_tag" ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            pick.Visibility = act == "add_tag" ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            // add_tag also lands on tags here, but the picker is hidden for it and the text box is
            // used instead.
            pick.ItemsSource = act switch { "category" => categories, "account" => accounts, "person" => people, _ => tags };
            // Only person preselects, and it picks the clearing choice. Other lists start empty so
            // the click handler can insist on a choice.
            pick.SelectedIndex = act == "person" ? 0 : -1;
            // 去标签 + 一笔标签都没有 = 下拉是空的，没人知道「对啊就是没有」。提示一下而不是让人纳闷为什么点不动
            pick.PlaceholderText = act == "remove_tag" && tags.Count == 0 ? "选中的流水都没有标签" : "请选择";
            hint.Text = act switch
            {
                "category" => "转账、借贷之类不按分类记的流水不受影响。",
                "account"  => "转账改的是转出的一方。",
                _ => "",
            };
        }
        action.SelectionChanged += (_, _) => Refresh();
        // SelectedIndex was set before the handler was attached, so this call does the first fill.
        Refresh();

        var form = Ui.Form(out var add, labelWidth: 70);
        add("改什么", action);
        add("改成", pick);
        add("标签", text);

        var p = new StackPanel { Spacing = 10 };
        p.Children.Add(Ui.Secondary($"选中了 {entries.Count} 笔流水。", 13));
        p.Children.Add(form);
        p.Children.Add(hint);
        p.Children.Add(error);

        // 在主按钮的点击里做校验 + 调引擎，出错时不让 ContentDialog 关掉（填错了还能改）
        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = "批量修改",
            Content = p,
            PrimaryButtonText = "修改",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Written by the click handler and read after ShowAsync returns, for the notice.
        var changed = 0;
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral holds the dialog open until the awaited request finishes. The finally
            // block completes it on every path, including the early validation returns.
            var deferral = e.GetDeferral();
            try
            {
                error.Text = "";
                var act = Current();
                JsonNode? value;
                if (act == "add_tag")
                {
                    // Whitespace-only input counts as empty, and the trimmed text is what gets
                    // sent.
                    if (text.Text.Trim().Length == 0) { error.Text = "请填标签。"; e.Cancel = true; return; }
                    value = text.Text.Trim();
                }
                else if (pick.SelectedItem is Choice c) value = c.Value;
                else { error.Text = "请选择要改成什么。"; e.Cancel = true; return; }

                var ids = new JsonArray(entries.Select(t => (JsonNode?)Ui.Str(t["id"])).ToArray());
                var result = await engine.Request("batch_edit", new JsonObject
                {
                    ["ids"] = ids,
                    ["action"] = act,
                    ["value"] = value,
                });
                // This is the count the engine reports, not the number of selected entries.
                changed = (int)Ui.Num(result?["changed"]);
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                // Cancelling keeps the dialog open with the message, so the user can correct and
                // retry.
                e.Cancel = true;
            }
            finally { deferral.Complete(); }
        };

        // Cancel or any other non-primary close returns false, so the caller skips refreshing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
        // Notice is nullable, so no message is shown when it is unset.
        Ui.Notice?.Invoke($"已修改 {changed} 笔。按 Ctrl+Z 可以撤销。");
        return true;
    }
}
