/*
 * Builds the left navigation pane and a signature string that describes its state. Fixed page
 * links come first. Visible accounts are then listed under their kind headings. When investment
 * accounts fall into more than one group, they are pulled into a collapsible "投资" section with
 * base-currency totals. An add-account button stays pinned below the scrolling list. Base
 * currency, investment entries, icons and rates are all fetched from the engine before any account
 * row is added.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;

namespace Zalvavio;

public sealed partial class MainWindow : Window
{
    // ---- 左栏（按状态整体重排） ----

    private async Task<(UIElement content, string signature)> BuildLeftAsync()
    {
        // The compact rail prefix means switching between rail and full width yields a different
        // signature.
        var signature = new StringBuilder(leftCompact ? "rail\n" : "");
        var list = new StackPanel { Spacing = 2, Padding = new Thickness(8, 12, 8, 12) };

        foreach (var (key, label, glyph) in new[] { ("overview", "概况", "\uE80F"), ("records", "财务记录", "\uE8FD"),
        ("investments", "投资一览", "\uE9D2"), ("loans", "借贷与保险", "\uE8EE"),
        ("tags", "标签", "\uE8EC"),
        ("accounts", "账户中心", "\uE8F1") })
            list.Children.Add(LeftItem(label, new("data", key, null), null, 0, glyph));

        list.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(4, 10, 4, 10),
            Background = Ui.Res("CardStrokeColorDefaultBrush")
        });

        // Hidden accounts are dropped, and a null response leaves an empty list.
        List<JsonNode> accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray().Select(a => a!)
            .Where(a => a["hidden"]?.GetValue<bool>() != true).ToList() ?? [];

        // 基准币种由投资概况给出
        var overview = await engine.Request("invest_overview");
        var bc = Ui.Str(overview?["base_currency"]);
        // An empty base_currency keeps the previous Ui.BaseCurrency, which Converted reads below.
        if (!string.IsNullOrEmpty(bc)) Ui.BaseCurrency = bc;
        var invest = overview?["accounts"]?.AsArray().Select(a => a!).Where(a => a["holds_investments"]?.GetValue<bool>() ?? false)
            .ToDictionary(a => Ui.Str(a["id"]), a => a) ?? [];
        var left = new LeftAccounts { invest = invest, signature = signature, owner = this, list = list };
        // 每个投资子账号对应它在哪个分组下
        var groupOf = accounts.Where(a => invest.ContainsKey(Ui.Str(a["id"])))
            .ToDictionary(a => Ui.Str(a["id"]), left.InvestmentGroup);
        // The grouped layout is used only when at least two distinct groups occur; with one group,
        // investment accounts stay under their kind headings.
        var grouped = groupOf.Values.Distinct().Count() > 1;
        var collapsed = Settings.CollapsedInvestGroups;
        // Opening an investment account's register expands its collapsed group and writes the
        // reduced set back to Settings, so the selected row is visible.
        if (current.Page == "register" && current.Account is { } openAccount &&
            groupOf.TryGetValue(openAccount, out var openGroup) && collapsed.Remove(openGroup))
            Settings.CollapsedInvestGroups = collapsed;
        // Collapsed group keys are sorted into the signature, so expanding or collapsing a group
        // changes it.
        if (grouped) signature.Append("groups:").Append(string.Join(',', collapsed.Order())).Append('\n');

        // 账户图标的图片要异步下载，先把每个账户对应的图片取回来
        JsonNode? pics = null;
        // If the engine fails here, the pane is still built without account pictures.
        try { pics = (await engine.Request("account_icons"))?["icons"]; } catch (EngineException) { }
        Dictionary<string, ImageSource> pictures = [];
        foreach (var (id, raw) in pics as JsonObject ?? [])
        {
            var name = Ui.Str(raw!);
            // Entries with an empty picture name get no picture and add nothing to the signature.
            if (name is not { Length: > 0 }) continue;
            // The signature records the id and picture name, so a changed picture name rebuilds the
            // pane.
            if (await AccountIcons.Picture(name) is { } pic) { pictures[id] = pic; signature.Append("icon:").Append(id).Append(':').Append(name).Append('\n'); }
        }

        left.pictures = pictures;
        left.groupOf = groupOf;
        // Group totals are in the base currency: invest_overview's own figure where its entry
        // carries one, otherwise total_value by the user's rates, as the accounts page converts it.
        var rates = grouped
            ? ((await engine.Call("list_rates"))?["rates"]?.AsArray() ?? []).ToDictionary(x => Ui.Str(x!["currency"]), x => Ui.Num(x!["rate"]))
            : [];
        // Example: an account in USD with total_value 100 and a USD rate of 7.1 gives 710; a
        // currency with no rate gives null, which the group total counts as 0.
        decimal? Converted(JsonNode a)
        {
            if (invest.TryGetValue(Ui.Str(a["id"]), out var entry) && entry["total_value_base"] is { } own) return Ui.Num(own);
            var currency = Ui.Str(a["currency"]);
            if (currency == Ui.BaseCurrency) return Ui.Num(a["total_value"]);
            return rates.TryGetValue(currency, out var rate) ? Ui.Num(a["total_value"]) * rate : null;
        }

        var placed = false;
        foreach (var grp in accounts.GroupBy(a => Ui.Str(a["kind_title"])))
        {
            // In grouped mode, investment accounts leave their kind group so they appear only in
            // the investment section.
            List<JsonNode> shown = grouped ? [.. grp.Where(a => !invest.ContainsKey(Ui.Str(a["id"])))] : [.. grp];
            // The investment section is inserted once, just before the first kind group that lost
            // any account to it.
            if (grouped && !placed && shown.Count < grp.Count())
            {
                placed = true;
                list.Children.Add(LeftHead("投资", 8));
                foreach (var (key, label, kind) in Investments.Groups)
                {
                    // Non-investment ids map to null here and never match a group key.
                    var members = accounts.Where(a => groupOf.GetValueOrDefault(Ui.Str(a["id"])) == key).ToList();
                    if (members.Count == 0) continue;
                    var open = !collapsed.Contains(key);
                    var total = members.Sum(a => Converted(a) ?? 0);
                    list.Children.Add(InvestGroupHead(key, label, kind, members.Count, total, open));
                    // Members of an expanded group are indented 20 instead of 8 to sit under the
                    // group header.
                    if (open) foreach (var a in members) Placed(a, key, 20);
                }
            }
            // A kind group whose accounts all moved into the investment section gets no heading.
            if (shown.Count == 0) continue;
            list.Children.Add(LeftHead(grp.Key, 8));
            foreach (var a in shown) Placed(a, grp.Key, 8);
            void Placed(JsonNode a, string groupKey, int indent) => left.AddAccount(a, groupKey, indent);
        }

        // 折叠状态下不能把加号也藏掉
        Button b;
        if (!leftCompact)
        {
            var add = new Button { Content = Ui.IconText("\uE710", "新增账户", 14), HorizontalAlignment = HorizontalAlignment.Stretch };
            add.HorizontalContentAlignment = HorizontalAlignment.Left;
            add.Padding = new Thickness(19, 8, 10, 8);
            add.Margin = new Thickness(8, 0, 8, 6);
            b = Ui.Subtle(add);
        }
        else
        {
            var rail = new Button { Content = Ui.Icon("\uE710", 16), HorizontalAlignment = HorizontalAlignment.Stretch };
            rail.Padding = new Thickness(4, 8, 4, 8);
            rail.Margin = new Thickness(8, 0, 8, 6);
            b = Ui.Subtle(rail);
        }
        // In compact mode the button shows only an icon, so the label goes into a tooltip.
        if (leftCompact) Ui.Tip(b, "新增账户");
        b.Click += AddAccountClick;
        // The list scrolls in the star row while the auto-height row keeps the add button fixed at
        // the bottom.
        var grid = new Grid();
        grid.RowDefinitions.Add(new() { Height = Ui.Star() });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var scroll = new ScrollViewer { Content = list };
        Grid.SetRow(b, 1); grid.Children.Add(scroll); grid.Children.Add(b);
        return (grid, signature.ToString());
    }
}
