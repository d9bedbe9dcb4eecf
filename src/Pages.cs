/*
 * Builds the dashboard and account-list pages as WinUI element trees from JSON returned by
 * `Engine.Call`. `Overview` fetches `ledger_overview` and builds metric cards and a due list. It
 * then lays them out plainly, or passes them to `WarmOverview` when `Ui.Warm` is set;
 * `WarmOverview` adds a hero card and the six latest transactions. `Accounts` fetches accounts and
 * exchange rates and draws them into a host `ContentControl`. After a successful add or edit
 * dialog, its local `Build` runs again, replacing the host's content in place.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;

namespace Zalvavio;

// Personal finance pages: the dashboard and the account list.
internal static class Pages
{
    /// <summary>
    /// Disabling horizontal scrolling makes the viewer pass its width to the content, so rows and
    /// star columns lay out to the page width instead of growing sideways; there is no top padding.
    /// </summary>
    static ScrollViewer Scroll(UIElement content)
    {
        return new ScrollViewer { Content = content, Padding = new Thickness(28, 0, 28, 28), HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled };
    }

    // ---- Dashboard ----

    // Dashboard: net worth, assets, liabilities and this month's income / expense /
    // balance, with the items that are due.
    public static async Task<UIElement> Overview(Engine engine, Func<Task> reload)
    {
        // `hidden` is read once per build, and the click handler writes its negation, so each
        // toggle depends on `reload` rebuilding the page with the new setting; a second click on a
        // page that was not rebuilt would write the same value again.
        var hidden = Settings.FiguresHidden;
        var eye = Ui.Subtle(new Button
        {
            Content = Ui.Icon(hidden ? "\uED1A" : "\uE7B3", 15, Ui.Res("TextFillColorSecondaryBrush")),
            Padding = new Thickness(6, 4, 6, 4)
        });
        Ui.Tip(eye, hidden ? "显示金额" : "隐藏金额");
        eye.Click += async (_, _) =>
        {
            Settings.FiguresHidden = !hidden;
            await reload();
        };

        // A null reply becomes an empty object, so every later lookup such as `o["this_month"]`
        // yields null instead of throwing.
        var o = await engine.Call("ledger_overview") ?? new JsonObject();
        var month = o["this_month"];
        // Income and expense are read once and reused for the balance card and for `WarmOverview`.
        var income = Ui.Num(month?["income"]);
        var expense = Ui.Num(month?["expense"]);

        // Three columns by two rows of metric cards.
        var cards = Ui.Staggered(new Grid { ColumnSpacing = 14, RowSpacing = 14 });
        for (var i = 0; i < 3; i++)
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
        cards.RowDefinitions.Add(new RowDefinition());
        cards.RowDefinitions.Add(new RowDefinition());

        Border Metric(string title, decimal value, Windows.UI.Color tint) =>
            hidden ? Ui.MetricHidden(title, tint) : Ui.Metric(title, value, tint);

        void Put(FrameworkElement e, int r, int c)
        {
            Grid.SetRow(e, r); Grid.SetColumn(e, c); cards.Children.Add(e);
        }
        // Row 0 holds the balance-sheet figures, row 1 this month's; the balance is derived, e.g.
        // income 5000 minus expense 3200 gives 1800.
        Put(Metric("净资产", Ui.Num(o["net_worth"]), Ui.Accent), 0, 0);
        Put(Metric("总资产", Ui.Num(o["assets"]), Ui.Green), 0, 1);
        Put(Metric("总负债", Ui.Num(o["liabilities"]), Ui.Orange), 0, 2);
        Put(Metric("本月收入", income, Ui.Green), 1, 0);
        Put(Metric("本月支出", expense, Ui.Red), 1, 1);
        Put(Metric("本月结余", income - expense, Ui.Accent), 1, 2);

        // Exactly one branch below calls this once; `eye` is a single element, and a WinUI element
        // can have only one parent, so a second call would fail when the same button is added
        // again.
        UIElement Head()
        {
            var caption = Ui.Secondary($"{Ui.Str(o["name"])} · 今天 {Ui.Str(o["today"])}");
            caption.VerticalAlignment = VerticalAlignment.Center;
            return Ui.Row(new[] { Ui.Star(1), GridLength.Auto }, caption, eye);
        }

        // Left column stacks the item and its date; the date's 22 px indent equals the 14 px icon
        // plus the 8 px column spacing in `Due`, so it lines up under the item text. A null amount
        // leaves the auto column empty.
        static Grid DueRow(string date, UIElement what, TextBlock? amount)
        {
            var info = new StackPanel { Spacing = 2 };
            info.Children.Add(what);
            var when = Ui.Secondary(date, 12);
            when.Margin = new Thickness(22, 0, 0, 0);
            info.Children.Add(when);
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(info);
            if (amount != null)
            {
                // With trimming off, the amount in the auto-width column is always shown in full.
                amount.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
                amount.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(amount, 1);
                row.Children.Add(amount);
            }
            return row;
        }

        // Icon in an auto column, text in the star column; the tooltip repeats the full text for
        // when the column is narrow.
        static Grid Due(string glyph, Windows.UI.Color tint, string text, Windows.UI.Color? textColor = null)
        {
            var body = Ui.Text(text, 14, color: textColor is { } c ? Ui.Solid(c) : null);
            ToolTipService.SetToolTip(body, text);
            Grid.SetColumn(body, 1);
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
            row.Children.Add(Ui.Icon(glyph, 14, Ui.Solid(tint)));
            row.Children.Add(body);
            return row;
        }

        // The heading is the first child, so `due.Children.Count` is always the number of items
        // plus one; the truncation below relies on this.
        var due = new StackPanel { Spacing = 8 };
        due.Children.Add(Ui.Text("待处理", 16, true));
        // `n` counts items across all four lists, so the placeholder appears only when every list
        // is missing or empty.
        var n = 0;
        foreach (var p in o["due_plans"]?.AsArray() ?? [])
        {
            // Plans carry no amount, so no right-hand column is filled.
            due.Children.Add(DueRow(Ui.Str(p?["date"]), Due("\uE823", Ui.Orange, "计划：" + Ui.Str(p?["plan"])), null));
            n++;
        }
        foreach (var b in o["due_credit_bills"]?.AsArray() ?? [])
        {
            due.Children.Add(DueRow(Ui.Str(b?["due_date"]), Due("\uE8C7", Windows.UI.Color.FromArgb(255, 139, 92, 246), $"信用卡账单：{Ui.Str(b?["card"])}（{Ui.Str(b?["status"])}）"),
                Ui.Text(Ui.Money(Ui.Num(b?["remaining"])), 14)));
            n++;
        }
        foreach (var l in o["due_loans"]?.AsArray() ?? [])
        {
            // The shown amount is the period's principal plus interest, e.g. 800 + 45.5 displays
            // as 845.50 in the money format.
            due.Children.Add(DueRow(Ui.Str(l?["due_date"]), Due("\uE8EE", Windows.UI.Color.FromArgb(255, 20, 184, 166), $"借贷还款：{Ui.Str(l?["loan"])} 第 {Ui.Num(l?["period"])} 期"),
                Ui.Text(Ui.Money(Ui.Num(l?["principal"]) + Ui.Num(l?["interest"])), 14)));
            n++;
        }
        foreach (var a in o["limit_alerts"]?.AsArray() ?? [])
        {
            // Price alerts format the bare number with two to four decimals in invariant culture
            // (1234.5 gives "1,234.50", 0.123456 gives "0.1235"). Other kinds format as money in
            // the alert's currency. A missing `current` shows nothing. The date slot holds a fixed
            // label instead.
            var price = Ui.Str(a?["kind"]) == "price";
            var value = a?["current"];
            var current = value == null
                ? ""
                : price ? Ui.Num(value).ToString("#,##0.00##", CultureInfo.InvariantCulture) : Ui.Money(Ui.Num(value), Ui.Str(a?["currency"]));
            due.Children.Add(DueRow("限额提醒", Due("\uEC48", Ui.Red, $"{Ui.Str(a?["kind_title"])}：{Ui.Str(a?["target"])}", Ui.Red), Ui.Text(current, 14, color: Ui.Solid(Ui.Red))));
            n++;
        }
        if (n == 0) due.Children.Add(Ui.Secondary("没有到期的事项。"));

        // The plain layout keeps the due list uncapped; only the warm layout trims it.
        if (!Ui.Warm)
        {
            var plain = Ui.Staggered(new StackPanel { Spacing = 18 });
            plain.Children.Add(Head());
            plain.Children.Add(cards);
            plain.Children.Add(Ui.Card(due));
            return Scroll(plain);
        }
        // Seven children means the heading plus six items. With 10 items, `Count` is 11, `more` is
        // 11 − 1 − 6 = 4, and removal stops at seven children, so 6 items are shown and the note
        // reports the other 4.
        if (due.Children.Count > 7)
        {
            var more = due.Children.Count - 1 - 6;
            while (due.Children.Count > 7)
                due.Children.RemoveAt(due.Children.Count - 1);
            due.Children.Add(Ui.Secondary($"另有 {more} 项，见 计划提醒 › 财务日历", 12));
        }
        // The due list is wrapped in a card here, so `WarmOverview` receives it ready to place.
        return Scroll(await WarmOverview(engine, o, income, expense, Ui.Card(due), Head(), hidden));
    }

    // Dashboard with a hero card: net worth in a gradient card with the total
    // assets, liabilities and this month's balance below it, then this month's
    // metric cards and the latest records beside the due list.
    static async Task<UIElement> WarmOverview(Engine engine, JsonNode? o, decimal income, decimal expense, UIElement due, UIElement head, bool hidden)
    {
        // Labels use white at alpha 0xE0 so they read slightly softer than the figures on the
        // gradient.
        var white = Ui.Solid(Microsoft.UI.Colors.White);
        var faint = Ui.Solid(Windows.UI.Color.FromArgb(0xE0, 255, 255, 255));

        var netWorth = Ui.Num(o?["net_worth"]);
        // When masked, the text stays "****" and no count-up is started; otherwise `Ui.CountUp`
        // gets the target value and the same money formatter.
        var netText = Ui.Text(hidden ? "****" : Ui.Money(netWorth), 40, true, white);
        netText.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
        if (!hidden) Ui.CountUp(netText, netWorth, v => Ui.Money(v));
        var hero = new StackPanel { Spacing = 4 };
        hero.Children.Add(Ui.Text("净资产", 15, false, faint));
        // The `DownOnly` `Viewbox` shrinks a long figure to fit the width but never enlarges a
        // short one, inside a fixed 54 px height.
        hero.Children.Add(new Viewbox { Child = netText, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, Height = 54 });
        var cur = new Grid { ColumnSpacing = 16, Margin = new Thickness(0, 10, 0, 0) };
        // `ci` gives each of the three figures its own equal star column in order.
        var ci = 0;
        (string title, decimal value)[] three =
        [
            ("总资产", Ui.Num(o?["assets"])),
            ("总负债", Ui.Num(o?["liabilities"])),
            ("本月结余", income - expense),
        ];
        foreach (var (title, value) in three)
        {
            cur.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
            var cell = new StackPanel { Spacing = 2 };
            cell.Children.Add(Ui.Text(title, 12, false, faint));
            var tv = Ui.Text(hidden ? "****" : Ui.Money(value), 17, true, white);
            tv.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
            cell.Children.Add(new Viewbox { Child = tv, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, Height = 24 });
            Grid.SetColumn(cell, ci++);
            cur.Children.Add(cell);
        }
        hero.Children.Add(cur);

        // Decorative orbs behind the hero text.
        var orbs = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -60, -50, -60) };
        orbs.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 240, Height = 240, Fill = Ui.Solid(Windows.UI.Color.FromArgb(0x1C, 255, 255, 255)) });
        orbs.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 150, Height = 150, Fill = Ui.Solid(Windows.UI.Color.FromArgb(0x22, 255, 255, 255)), Margin = new Thickness(0, 0, 140, 90) });
        var body = new Grid();
        body.Children.Add(orbs);
        body.Children.Add(hero);
        // The gradient runs diagonally from the top-left brand colour to the bottom-right.
        var orange = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
        orange.GradientStops.Add(new GradientStop { Color = Ui.Brand, Offset = 0.0 });
        orange.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0xF5, 0x86, 0x1F), Offset = 0.6 });
        orange.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0xFF, 0xF8, 0xAE, 0x34), Offset = 1.0 });
        var heroCard = new Border { CornerRadius = new CornerRadius(18), Padding = new Thickness(28, 22, 28, 24), Child = body, Background = orange };

        // This row repeats the month figures as metric cards, masked the same way through
        // `MonthFigure`.
        var month = Ui.CardRow(MonthFigure("本月收入", income, Ui.Green), MonthFigure("本月支出", expense, Ui.Red), MonthFigure("本月结余", income - expense, Ui.Brand));

        var recent = new StackPanel { Spacing = 4 };
        recent.Children.Add(Ui.Text("最近记录", 16, true));
        // A missing list or `items` field falls back to an empty array, which leads to the
        // placeholder below.
        var list = await engine.Call("find_transactions", new JsonObject { ["limit"] = 6 });
        var items = list?["items"]?.AsArray() ?? [];
        foreach (var t in items)
        {
            var kind = Ui.Str(t!["kind"]);
            var amount = Ui.Num(t["amount"]);
            // Any kind not listed, including expenses, takes the red style.
            var (tint, glyph) = kind switch
            {
                "income" => (Ui.Green, "\uE896"),
                "transfer" => (Ui.Accent, "\uE8EE"),
                "adjustment" => (Ui.Orange, "\uE8EF"),
                _ => (Ui.Red, "\uE898"),
            };
            // The round plate uses the same tint at alpha 34 behind a fully tinted icon.
            var plate = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17), VerticalAlignment = VerticalAlignment.Center,
                Background = Ui.Solid(Windows.UI.Color.FromArgb(34, tint.R, tint.G, tint.B)),
                Child = Ui.Icon(glyph, 15, Ui.Solid(tint))
            };
            // Non-transfer, non-adjustment records show their category, or the uncategorised label
            // when it is absent.
            var kindTitle = kind switch { "transfer" => "转账", "adjustment" => "余额调整", _ => t?["category"] != null ? Ui.Str(t["category"]) : "未分类" };
            var info = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(Ui.Text(kindTitle, 14));
            // The note segment is appended only when non-empty, avoiding a trailing separator.
            info.Children.Add(Ui.Secondary($"{Ui.Str(t!["date"])} · {Ui.Str(t["account"])}" + (Ui.Str(t["note"]) is { Length: > 0 } n ? $" · {n}" : ""), 12));
            // The amount is shown as an absolute value and the sign is chosen separately. Income
            // gets "+", and an adjustment gets "+" only if positive. A transfer gets no sign.
            // Anything else, including an adjustment of −50, shows as "-50" in the money format.
            var sign = kind switch { "income" => "+", "adjustment" when amount > 0 => "+", "transfer" => "", _ => "-" };
            // Only income amounts get the green brush; others keep the default colour.
            var amountText = Ui.Right(Ui.Text(sign + Ui.Money(Math.Abs(amount), Ui.Str(t["currency"])), 15, true, kind == "income" ? Ui.Solid(Ui.Green) : null));
            amountText.VerticalAlignment = VerticalAlignment.Center;
            var row = Ui.Row([GridLength.Auto, Ui.Star(1), GridLength.Auto], plate, info, amountText);
            row.Padding = new Thickness(0, 6, 0, 6);
            recent.Children.Add(row);
        }
        if (items.Count == 0)
            recent.Children.Add(Ui.Secondary("还没有记录。"));

        // Two equal columns hold the due card (column 0 by default) and the recent card (column
        // 1). Top alignment keeps each card at its own height instead of stretching to the taller
        // one.
        var lower = new Grid { ColumnSpacing = 14 };
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
        var recentCard = Ui.Card(recent);
        Grid.SetColumn(recentCard, 1);
        ((FrameworkElement)due).VerticalAlignment = VerticalAlignment.Top;
        recentCard.VerticalAlignment = VerticalAlignment.Top;
        lower.Children.Add(due);
        lower.Children.Add(recentCard);

        var page = Ui.Staggered(new StackPanel { Spacing = 16 });
        page.Children.Add(head);
        page.Children.Add(heroCard);
        page.Children.Add(month);
        page.Children.Add(lower);
        return page;

        // A local function declared after `return` is still in scope for the whole method and
        // captures `hidden`.
        Border MonthFigure(string title, decimal value, Windows.UI.Color tint) =>
            hidden ? Ui.MetricHidden(title, tint) : Ui.Metric(title, value, tint);
    }

    // ---- Accounts ----

    // Accounts grouped, with group totals; clicking an account edits or removes it.
    // changed runs after this page committed a change, once the page has been shown.
    public static async Task<UIElement> Accounts(Engine engine, Func<Task>? changed = null)
    {
        // The same host is returned once and kept; each `Build` replaces only its content, so
        // callers holding the host see every refresh.
        var host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        // `shown` is false during the first `Build`, so `changed` fires only for rebuilds after a
        // dialog, not for the initial render.
        var shown = false;
        async Task Build()
        {
            // Archived accounts are requested too, so they can be listed in their own group.
            var r = await engine.Call("list_accounts", new JsonObject { ["include_archived"] = true });
            var accounts = r?["accounts"]?.AsArray().Select(a => a!).ToList() ?? [];
            // Per-account rows convert to the base currency with the user's own
            // rates, so a group header can read a single total.
            var all = await engine.Call("list_rates");
            var baseCurrency = Ui.Str(all?["base_currency"]);
            // `Ui.BaseCurrency` is shared static state. It is overwritten only when a non-empty
            // base currency comes back, and it affects every later `Ui.Money` call.
            if (baseCurrency is { Length: > 0 })
                Ui.BaseCurrency = baseCurrency;
            // `ToDictionary` throws on a duplicate key, so each currency must appear at most once
            // in the rates.
            var rates = (all?["rates"]?.AsArray() ?? []).ToDictionary(x => Ui.Str(x!["currency"]), x => Ui.Num(x!["rate"]));
            var lower = new StackPanel { Spacing = 20 };

            var add = new Button { Content = "＋ 新增账户" };
            add.Click += async (_, _) =>
            {
                if (await AccountDialog.Add(engine, add.XamlRoot))
                    await Build();
            };
            var bar = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12 };
            bar.Children.Add(add);
            bar.Children.Add(new TextBlock { Text = "点击账户可修改或删除", VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Res("TextFillColorSecondaryBrush"), FontSize = 13 });
            lower.Children.Add(bar);

            // Archived accounts form one group whatever their kind; the rest group by kind title.
            // `GroupBy` keeps first-appearance order and `OrderBy` is stable, so only the archived
            // group moves, to the end.
            foreach (var g in accounts.GroupBy(a => a["archived"]?.GetValue<bool>() == true ? "已归档" : Ui.Str(a["kind_title"])).OrderBy(g => g.Key == "已归档" ? 1 : 0))
            {
                var rows = new StackPanel { Spacing = 4 };
                var sum = 0m;
                foreach (var a in g)
                {
                    var total = Ui.Num(a["total_value"]);
                    // A base-currency total is added as is, and any other total is multiplied by
                    // its rate: 100 at rate 7.2 adds 720. A currency absent from the rates gets
                    // the default 0 and adds nothing.
                    sum += Ui.Str(a["currency"]) == Ui.BaseCurrency ? total : total * rates.GetValueOrDefault(Ui.Str(a["currency"]));
                    var info = new StackPanel();
                    info.Children.Add(Ui.Text(Ui.Str(a["name"])));
                    var sub = Ui.Str(a["currency"]);
                    if (a["hidden"]?.GetValue<bool>() == true) sub += " · 已隐藏";
                    // Credit details are added only when a positive limit is set.
                    if (a["credit"] is { } credit && Ui.Num(credit["limit"]) > 0)
                        sub += $" · 额度 {Ui.Money(Ui.Num(credit["limit"]), Ui.Str(a["currency"]))} · 账单日 {Ui.Num(credit["statement_day"])} 日 · 还款日 {Ui.Num(credit["due_day"])} 日";
                    info.Children.Add(Ui.Secondary(sub, 12));
                    var amount = Ui.Right(Ui.Text(Ui.Money(total, Ui.Str(a["currency"])), 15, color: total < 0 ? Ui.Solid(Ui.Red) : null));
                    amount.VerticalAlignment = VerticalAlignment.Center;
                    // Each row is a transparent, borderless button, so the whole row is clickable.
                    // Its 200 px amount column matches the group header's, keeping amounts
                    // aligned.
                    var row = new Button { Content = Ui.Row([Ui.Star(1), Ui.Px(200)], info, amount), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Ui.Solid(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(8, 6, 8, 6) };
                    row.Click += async (_, _) =>
                    {
                        // The dialog's result decides the rebuild. A true result reloads the whole
                        // list, and with it the group totals.
                        if (await AccountDialog.Show(engine, row.XamlRoot, a))
                            await Build();
                    };
                    rows.Children.Add(row);
                }
                // The archived group shows no total.
                var head = Ui.Row([Ui.Star(1), Ui.Px(200)], Ui.Text(g.Key, 16, true), Ui.Right(Ui.Secondary(g.Key == "已归档" ? "" : Ui.Money(sum))));
                var section = new StackPanel { Spacing = 8 };
                section.Children.Add(head);
                section.Children.Add(Ui.Card(rows, 8));
                lower.Children.Add(section);
            }
            if (accounts.Count == 0)
                lower.Children.Add(Ui.Secondary("还没有账户。"));
            host.Content = Scroll(lower);
            // `changed` runs only after the new content is in place and only for rebuilds; setting
            // `shown` afterwards marks the first build as done.
            if (shown && changed != null) await changed();
            shown = true;
        }
        await Build();
        return host;
    }
}
