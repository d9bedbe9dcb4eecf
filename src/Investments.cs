/*
 * Builds the investments page: summary metric cards, an optional strip of margin-financing
 * accounts, and a table area that switches between holdings and trade history. Page fetches
 * holdings, the investment overview and the accounts once, then its local ShowTable rebuilds only
 * the table whenever the tab or grouping combo changes, reusing those values; the trade list is
 * fetched again each time that tab is drawn. Holdings passes positions through Sections and draws
 * a header and card per section, while Trades builds a multi-select list. Every row gets its
 * context menu and double-tap through Interactive, and menu actions then await the caller's
 * changed callback. Static fields and Settings.HoldingGrouping keep the chosen tab, grouping and
 * one pending notice across rebuilds.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Button = Microsoft.UI.Xaml.Controls.Button;
using ListView = Microsoft.UI.Xaml.Controls.ListView;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using MenuFlyoutSubItem = Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace Zalvavio;

/// <summary>投资页：持仓与交易记录。</summary>
internal static class Investments
{
    /// <summary>下次打开投资页时一次性显示的提示。</summary>
    public static string Notice = null!;

    /// <summary>上下两行文本；right 时两行都靠右。</summary>
    private static StackPanel Two(string top, string bottom, bool right, Color? topColor = null, Color? bottomColor = null)
    {
        // With no top colour a null brush goes to Ui.Text, while a bottom line with no colour
        // falls back to the secondary text style instead.
        var topText = Ui.Text(top, 14, false, topColor.HasValue ? Ui.Solid(topColor.Value) : null);
        var bottomText = bottomColor is { } color
            ? Ui.Text(bottom, 12, false, Ui.Solid(color))
            : Ui.Secondary(bottom, 12);
        // Both lines are aligned separately, so right-aligned columns line up on the top value and
        // on the caption.
        if (right)
        {
            Ui.Right(topText);
            Ui.Right(bottomText);
        }

        return new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { topText, bottomText } };
    }

    /// <summary>
    /// ToString returns Title so a ComboBox bound through ItemsSource shows the title without an
    /// item template; the record also serves the grouping combo.
    /// </summary>
    private record Tab(string Title, string Key) { public override string ToString() => Title; }

    // 当前页签放在模块级，重建页面后仍停在原来的页签。
    private static string currentTab = "holdings";

    /// <summary>
    /// Keys match the switch in Sections: "none" and "account" have their own cases and any other
    /// key falls through to the per-category grouping.
    /// </summary>
    private static readonly Tab[] Groupings =
    [
        new("按品种", "category"),
        new("按账户", "account"),
        new("不分组", "none"),
    ];

    /// <summary>品种分组的固定顺序。</summary>
    public static readonly (string Key, string Title, string Glyph)[] Groups =
    [
        ("stocks", "证券", "\uE9D2"),
        ("overseas", "港美股", "\uE909"),
        ("futures", "期货", "\uE9F9"),
        ("funds", "基金", "\uEB05"),
    ];

    /// <summary>按当前设置（按品种 / 按账户 / 不分组）把持仓拆成若干段；期货合约跟着归到期货段或各自账户段。</summary>
    private record Section(string Title, string? Glyph, List<JsonNode> Holdings, List<JsonNode> Futures);

    /// <summary>
    /// Returns the sections in display order, each with its own holdings and futures; except in the
    /// "none" case, sections left with no holdings and no contracts are dropped.
    /// </summary>
    private static List<Section> Sections(List<JsonNode> holdings, List<JsonNode> futures, JsonNode? overview)
    {
        // A missing overview or accounts array gives an empty list, so every holding then falls
        // back to the default group below.
        var accounts = overview?["accounts"]?.AsArray().Select(a => a!).ToList() ?? [];
        // Maps account id to its group key; ToDictionary throws if the overview lists the same
        // account id twice.
        var groupOf = accounts.ToDictionary(a => Ui.Str(a["id"]), a => Ui.Str(a["group"]));
        // Only "none" and "account" are handled inside the switch; every other setting value
        // reaches the category grouping after it.
        switch (Settings.HoldingGrouping)
        {
            case "none":
                // 不分组是平铺列表、没有节标题，传一个未命名段即可。
                return [new Section("", null, holdings, futures)];
            case "account":
                // 按账户出现的先后顺序；账户表里没有的持仓账户补在后面。
                var order = accounts.Select(a => (Ui.Str(a["id"]), Ui.Str(a["name"]))).ToList();
                // Accounts that hold positions but are absent from the overview are appended once
                // each, titled with the holding's own account name.
                foreach (var h in holdings)
                {
                    if (!order.Any(o => o.Item1 == Ui.Str(h["account_id"])))
                        order.Add((Ui.Str(h["account_id"]), Ui.Str(h["account"])));
                }

                // Where keeps the incoming order, so holdings and contracts stay sorted as the
                // caller passed them within each account section.
                return order.Select(o => new Section(o.Item2, null,
                        holdings.Where(h => Ui.Str(h["account_id"]) == o.Item1).ToList(),
                        futures.Where(f => Ui.Str(f["account_id"]) == o.Item1).ToList()))
                    .Where(x => x.Holdings.Count + x.Futures.Count > 0).ToList();
        }

        // A holding whose account id is unknown defaults to "stocks"; all futures go to the
        // futures section regardless of account, and sections follow the fixed Groups order.
        return Groups.Select(g => new Section(g.Title, g.Glyph,
                holdings.Where(h => groupOf.GetValueOrDefault(Ui.Str(h["account_id"]), "stocks") == g.Key).ToList(),
                g.Key == "futures" ? futures : []))
            .Where(x => x.Holdings.Count + x.Futures.Count > 0).ToList();
    }

    /// <summary>
    /// Section totals are in the base currency: holdings use their *_base fields, while each
    /// contract's margin and since-open result are multiplied by its rate, e.g. margin 10,000 at
    /// rate 0.9 adds 9,000.
    /// </summary>
    private static UIElement SectionHeader(Section section, decimal totalValue, string baseCurrency)
    {
        var value = section.Holdings.Sum(h => Ui.Num(h["market_value_base"]));
        var margin = section.Futures.Sum(f => Ui.Num(f["margin"]) * Ui.Num(f["rate"]));
        var gain = section.Holdings.Sum(h => Ui.Num(h["position_gain_base"]))
                   + section.Futures.Sum(f => Ui.Num(f["since_open"]) * Ui.Num(f["rate"]));
        var shares = section.Holdings.Count;
        var contracts = section.Futures.Count;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(4, 6, 0, 0) };
        if (section.Glyph is { } glyph)
            header.Children.Add(Ui.Icon(glyph, 14, Ui.Res("TextFillColorSecondaryBrush")));
        header.Children.Add(Ui.Text(section.Title, 15, true));
        // The count caption picks one of three forms: contracts only, shares only, or both joined
        // with a dot.
        header.Children.Add(Ui.Secondary(shares == 0 ? $"{contracts} 个合约" : contracts == 0 ? $"{shares} 只" : $"{shares} 只 · {contracts} 个合约", 12));
        if (shares > 0)
        {
            var valueLabel = Ui.Secondary("市值", 12);
            valueLabel.Margin = new(10, 0, 0, 0);
            header.Children.Add(valueLabel);
            header.Children.Add(Ui.Text(Ui.Money(value, baseCurrency), 14, true));
            // The weight is the section's share of the whole portfolio, e.g. 30,000 of 120,000
            // gives Pct(0.25, 1); a zero total shows a dash so nothing divides by zero.
            header.Children.Add(Ui.Secondary(totalValue == 0 ? "—" : Ui.Pct(value / totalValue, 1), 12));
        }

        // The margin figure appears only when the section has contracts, so a stocks section shows
        // value and gain but no margin.
        if (contracts > 0)
        {
            var marginLabel = Ui.Secondary("保证金", 12);
            marginLabel.Margin = new(10, 0, 0, 0);
            header.Children.Add(marginLabel);
            header.Children.Add(Ui.Text(Ui.Money(margin, baseCurrency), 14, true));
        }

        var gainLabel = Ui.Secondary("持仓盈亏", 12);
        gainLabel.Margin = new(10, 0, 0, 0);
        header.Children.Add(gainLabel);
        header.Children.Add(Ui.Text(Ui.Money(gain, baseCurrency), 14, true, Ui.Solid(Ui.GainLoss(gain))));
        // The header mixes icons and text of different sizes, so every child is centred vertically
        // to share one baseline row.
        foreach (var child in header.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
        return header;
    }

    private static readonly GridLength[] HoldingColumns = [Ui.Star(), Ui.Px(96), Ui.Px(128), Ui.Px(124)];

    /// <summary>
    /// 持仓页：按分组列出持仓和期货合约。
    /// 每只证券显示份额、成本、市值、现价、持仓盈亏和收益率，金额按各自币种显示。
    /// </summary>
    private static void Holdings(Engine engine, List<JsonNode> holdings, JsonNode? overview, decimal totalValue, StackPanel table, Func<Task> changed, Func<string, string, Task> openAccount)
    {
        // Contracts are sorted by margin times rate, largest first, before sectioning, so each
        // section keeps that order; this sorted full list is also handed to each futures row for
        // settlement.
        var futures = overview?["futures"]?.AsArray().Select(f => f!).OrderByDescending(f => Ui.Num(f["margin"]) * Ui.Num(f["rate"])).ToList() ?? [];
        // An empty or missing base currency falls back to CNY.
        var baseCurrency = Ui.Str(overview?["base_currency"]) is { Length: > 0 } value ? value : "CNY";
        var header = Ui.Row(HoldingColumns,
                Ui.Secondary("证券 · 账户 · 仓位", 13), Ui.Right(Ui.Secondary("份额 / 成本价", 13)),
                Ui.Right(Ui.Secondary("市值 / 现价", 13)), Ui.Right(Ui.Secondary("持仓盈亏 / 收益率", 13)));
        header.Padding = new(16, 0, 16, 0);
        // The usage hint appears only when there is something to right-click; otherwise the list
        // gets the empty-state card instead.
        if (holdings.Count + futures.Count > 0)
            table.Children.Add(Ui.Secondary("右键点持仓可以买入、卖出、记分红或修改现价；期货合约可以平仓、结算。", 12));
        var list = new StackPanel { Spacing = 10 };
        if (holdings.Count + futures.Count == 0)
            list.Children.Add(Ui.Card(Ui.Secondary("暂无持仓。用「记录交易」记下买入，持仓和收益就会算出来。", 13)));
        // Holdings are sorted by base-currency market value, largest first, before splitting, so
        // every section lists its biggest positions at the top.
        foreach (var section in Sections([.. holdings.OrderByDescending(h => Ui.Num(h["market_value_base"]))], futures, overview))
        {
            // The untitled section from the "none" grouping gets no header, giving a flat list
            // inside one card.
            if (section.Title.Length > 0) list.Children.Add(SectionHeader(section, totalValue, baseCurrency));
            var inner = new StackPanel { Spacing = 14 };
            foreach (var h in section.Holdings) inner.Children.Add(HoldingRow(engine, h, totalValue, changed));
            foreach (var p in section.Futures) inner.Children.Add(FuturesRow(engine, p, futures, changed, openAccount));
            list.Children.Add(Ui.Card(inner));
        }

        // Header and card scroll sideways together with a 560 px minimum width, so columns stay
        // aligned on narrow windows.
        table.Children.Add(Wide(header, list, 560));
    }

    /// <summary>持仓行：右键弹出买入/卖出/分红/现价菜单（见 <see cref="HoldingMenu"/>）。</summary>
    private static Grid HoldingRow(Engine engine, JsonNode h, decimal totalValue, Func<Task> changed)
    {
        // Row amounts use the holding's own currency, while the weight compares its base-currency
        // value with the portfolio total.
        var currency = Ui.Str(h["currency"]);
        var share = Ui.Num(h["shares"]);
        var cost = Ui.Num(h["diluted_cost"]);
        var gain = Ui.Num(h["position_gain"]);
        // The weight is omitted entirely when the total is zero or negative, e.g. 12,000 of 48,000
        // appends " · " plus Pct(0.25, 1).
        var weight = totalValue > 0 ? $" · {Ui.Pct(Ui.Num(h["market_value_base"]) / totalValue, 1)}" : "";
        // A null last price or market value shows a dash rather than a zero, so an unquoted
        // security is not shown as worthless.
        var price = h["last_price"] is null ? "—" : Number(Ui.Num(h["last_price"]));
        var value = h["market_value"] is null ? "—" : Ui.Money(Ui.Num(h["market_value"]), currency);
        // Return is gain over diluted cost, e.g. gain 500 on cost 2,000 gives "+" plus Pct(0.25,
        // 2); zero or negative cost shows a dash.
        var returns = cost > 0 ? $"{(gain >= 0 ? "+" : "")}{Ui.Pct(gain / cost, 2)}" : "—";
        var gainColor = Ui.GainLoss(gain);
        var row = Ui.Row(HoldingColumns,
            Two(Ui.Str(h["security_name"]), $"{Ui.Str(h["security_code"])} · {Ui.Str(h["account"])}{weight}", false),
            Two($"{Number(share, 2)}", $"成本 {(share != 0 ? Number(cost / share) : "—")}", true),
            Two(value, $"现价 {price}", true),
            Two(Ui.Money(gain, currency), returns, true, gainColor, gainColor));
        return Interactive(row, HoldingMenu(engine, h, row, changed));
    }

    /// <summary>持仓的右键菜单：买入 / 卖出 / 记分红 / 修改现价 / K 线图。</summary>
    public static MenuFlyout HoldingMenu(Engine engine, JsonNode h, FrameworkElement anchor, Func<Task> changed)
    {
        var menu = new MenuFlyout();
        var code = Ui.Str(h["security_code"]);
        var name = Ui.Str(h["security_name"]);
        var account = Ui.Str(h["account"]);
        decimal? last = h["last_price"] is null ? null : Ui.Num(h["last_price"]);
        // Only the buy, sell and dividend entries of TradeDialog.Sides are offered, in the order
        // Sides lists them.
        foreach (var (side, title) in TradeDialog.Sides.Where(x => x.Item1 is "buy" or "sell" or "dividend"))
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += async (_, _) =>
            {
                // Buy and sell dialogs are prefilled with the last price when one is known;
                // dividends get no price, and the page reloads only when the dialog reports a
                // saved trade.
                if (await TradeDialog.Show(engine, anchor.XamlRoot, null, side, account, code, side == "dividend" ? null : last))
                    await changed();
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        var quote = new MenuFlyoutItem { Text = "修改现价…" };
        quote.Click += async (_, _) =>
        {
            if (await TradeDialog.SetPrice(engine, anchor.XamlRoot, code, name, last)) await changed();
        };
        menu.Items.Add(quote);
        var chart = new MenuFlyoutItem { Text = "K 线图…" };
        // The chart changes no data, so it does not call changed.
        chart.Click += async (_, _) => await KLineChart.Show(engine, anchor.XamlRoot, code, name);
        menu.Items.Add(chart);
        return menu;
    }

    private static Grid FuturesRow(Engine engine, JsonNode p, List<JsonNode> all, Func<Task> changed, Func<string, string, Task> openAccount)
    {
        var currency = Ui.Str(p["currency"]);
        var pnl = Ui.Num(p["since_open"]);
        // The display name falls back to the symbol when empty; the caption is red for long
        // positions and green otherwise, and the forex flag picks between the two type labels.
        var row = Ui.Row(HoldingColumns,
            Two(Ui.Str(p["name"]) is { Length: > 0 } name ? name : Ui.Str(p["symbol"]),
                $"{Ui.Str(p["symbol"])} · {(p["forex"]?.GetValue<bool>() ?? false ? "外汇" : "期货")} · {Ui.Str(p["direction_title"])} · {Ui.Str(p["account"])}", false,
                bottomColor: Ui.Str(p["direction"]) == "long" ? Ui.Red : Ui.Green),
            Two($"{Number(Ui.Num(p["lots"]))} 手", $"开仓 {Number(Ui.Num(p["open_price"]), 5)}", true),
            Two($"保证金 {Ui.Money(Ui.Num(p["margin"]), currency)}", $"现价 {Number(Ui.Num(p["mark_price"]), 5)}", true),
            Two(Ui.Money(pnl, currency), $"浮动 {Ui.Money(Ui.Num(p["floating"]), currency)}", true, Ui.GainLoss(pnl), null));
        var account = Ui.Str(p["account_id"]);
        var menu = new MenuFlyout();
        var close = new MenuFlyoutItem { Text = "平仓…" };
        close.Click += async (_, _) =>
        {
            // Each futures action first passes the "futures" licence gate and stops silently when
            // the gate returns false.
            if (!await License.Gate(row.XamlRoot, "futures")) return;
            if (await MarginFutures.ClosePosition(engine, row.XamlRoot, p, currency)) await changed();
        };
        var settle = new MenuFlyoutItem { Text = "结算…" };
        settle.Click += async (_, _) =>
        {
            // Settlement covers every open contract in the same account, taken from the full
            // sorted list, not just the clicked one.
            var open = all.Where(x => Ui.Str(x["account_id"]) == account).ToList();
            if (!await License.Gate(row.XamlRoot, "futures")) return;
            if (await MarginFutures.Settle(engine, row.XamlRoot, open, currency)) await changed();
        };
        var book = new MenuFlyoutItem { Text = "打开期货账户" };
        book.Click += async (_, _) => await openAccount(account, "futures");
        menu.Items.Add(close);
        menu.Items.Add(settle);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(book);
        // Double-tapping a contract row opens its account on the futures tab, same as the last
        // menu item.
        return Interactive(row, menu, () => openAccount(account, "futures"));
    }

    private static readonly GridLength[] TradeColumns = [Ui.Px(92), Ui.Star(), Ui.Px(124), Ui.Px(124)];

    /// <summary>交易记录：双击行修改；右键菜单可修改、批量改「盈亏记为」或删除。</summary>
    private static async Task Trades(Engine engine, StackPanel table, Dictionary<string, string> currencyOf, Func<Task> changed)
    {
        // At most 200 trades are fetched, and the caption compares the reported total with the
        // number received, e.g. total 350 shows "showing latest 200".
        var data = await engine.Call("list_trades", new JsonObject { ["limit"] = 200 });
        var trades = data?["items"]?.AsArray().Select(t => t!).ToList() ?? [];
        var header = Ui.Row(TradeColumns,
                Ui.Secondary("日期 / 操作", 13), Ui.Secondary("证券 · 账户", 13), Ui.Right(Ui.Secondary("份额 × 价格 / 成交额", 13)), Ui.Right(Ui.Secondary("资金变动 / 费用", 13)));
        header.Padding = new(16, 0, 16, 0);
        table.Children.Add(Ui.Secondary(
            $"共 {Ui.Num(data?["total"])} 笔{(Ui.Num(data?["total"]) > trades.Count ? $"，显示最近 {trades.Count} 笔" : "")}。按住 Ctrl 或 Shift 可多选，右键批量改「盈亏记为」或删除。", 12));
        if (trades.Count == 0)
        {
            table.Children.Add(Wide(header, Ui.Card(Ui.Secondary("暂无交易。", 13)), 560));
            return;
        }

        // Extended selection gives Ctrl and Shift multi-select, which the batch actions below
        // read.
        var list = new ListView { SelectionMode = ListViewSelectionMode.Extended };

        // 右键点的那一笔在选区里时对整个选区操作，否则只对这一笔。
        List<JsonNode> Selected(JsonNode clicked)
        {
            // Each row's Tag holds its trade node, and the reference check works because the same
            // node objects are assigned as tags below.
            var selected = list.SelectedItems.OfType<Grid>().Select(g => (JsonNode)g.Tag!).ToList();
            return selected.Any(x => ReferenceEquals(x, clicked)) ? selected : [clicked];
        }

        foreach (var t in trades)
        {
            var side = Ui.Str(t["side"]);
            // Currency is looked up by the trade's cash account name, matching the name-keyed map
            // built in Page; unknown names fall back to CNY.
            var currency = currencyOf.GetValueOrDefault(Ui.Str(t["cash_account"]), "CNY");
            var shares = Ui.Num(t["shares"]);
            var price = Ui.Num(t["price"]);
            var cash = Ui.Num(t["cash_effect"]);
            // Buys are red, sells green, and every other side orange.
            var color = side == "buy" ? Ui.Red : side == "sell" ? Ui.Green : Ui.Orange;
            // Dividends show their cash amount; other trades show shares times price, e.g. 100 ×
            // 12.5 = 1,250.
            var amount = side == "dividend" ? Ui.Num(t["cash_amount"]) : shares * price;
            // Zero shares shows a dash, and a zero price drops the "× price" part, leaving only
            // the share count.
            var qty = shares == 0 ? "—" : $"{Number(shares, 2)}{(price == 0 ? "" : $" × {Number(price)}")}";
            // Negative cash effects are red, positive green, and zero keeps the default colour.
            Color? cashColor = cash < 0 ? Ui.Red : cash > 0 ? Ui.Green : null;
            var row = Ui.Row(TradeColumns,
                Two(Ui.Str(t["date"]), $"{Ui.Str(t["side_title"])}{(t["gain_to_cost"]?.GetValue<bool>() ?? false ? " · 摊薄成本" : "")}", false, bottomColor: color),
                Two(Ui.Str(t["security_name"]), $"{Ui.Str(t["security_code"])} · {Ui.Str(t["account"])}", false),
                Two(qty, amount == 0 ? "—" : Ui.Money(amount, currency), true),
                Two(Ui.Money(cash, currency), $"费用 {Ui.Money(Ui.Num(t["fee"]), currency)}", true, cashColor));
            row.Padding = new(0, 6, 0, 6);
            // The Tag must be set here for Selected to map selected rows back to their trades.
            row.Tag = t;

            // Edit opens the dialog on the existing trade and reloads the page only when the
            // dialog reports a change.
            async Task Edit()
            {
                if (await TradeDialog.Show(engine, row.XamlRoot, t, "buy")) await changed();
            }

            var menu = new MenuFlyout();
            var edit = new MenuFlyoutItem { Text = "修改…" };
            edit.Click += async (_, _) => await Edit();
            var gain = new MenuFlyoutSubItem { Text = "盈亏记为" };
            foreach (var (toCost, label) in TradeDialog.GainBookings)
            {
                var item = new MenuFlyoutItem { Text = label };
                item.Click += async (_, _) =>
                {
                    // Only sell and dividend trades in the selection are changed; if none remain,
                    // a message explains why and nothing is sent.
                    var targets = Selected(t).Where(x => Ui.Str(x["side"]) is "sell" or "dividend").ToList();
                    if (targets.Count == 0)
                    {
                        await new Dialog { XamlRoot = row.XamlRoot, Title = "盈亏记为",
                            Content = "只有卖出和现金分红可以选盈亏记为。", CloseButtonText = "好" }.ShowAsync();
                        return;
                    }

                    try
                    {
                        // Trades that already have the chosen booking are skipped and the rest are
                        // updated one call at a time; an error stops the loop, and changed still
                        // runs afterwards, so updates made before the error appear.
                        foreach (var x in targets.Where(x => (x["gain_to_cost"]?.GetValue<bool>() ?? false) != toCost))
                            await engine.Call("update_trade", new JsonObject { ["id"] = Ui.Str(x["id"]), ["gain_to_cost"] = toCost });
                    }
                    catch (Exception ex)
                    {
                        await MasterData.Fail(row.XamlRoot, ex);
                    }

                    await changed();
                };
                gain.Items.Add(item);
            }

            var delete = new MenuFlyoutItem { Text = "删除" };
            delete.Click += async (_, _) =>
            {
                var selected = Selected(t);
                // The default button is Cancel, so pressing Enter does not delete; the message
                // names the trade for a single item and gives a count for several.
                var dialog = new Dialog { XamlRoot = row.XamlRoot, Title = "删除投资交易", PrimaryButtonText = "删除",
                    CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close,
                    Content = Ui.Secondary(selected.Count == 1
                        ? $"删除 {Ui.Str(t["date"])} {Ui.Str(t["side_title"])} {Ui.Str(t["security_name"])}？持仓和资金会随之改变。"
                        : $"删除所选的 {selected.Count} 笔交易？持仓和资金会随之改变。", 13) };
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
                // All selected ids are sent in one delete_trades call, and the page reloads only
                // when that call succeeds.
                var ids = new JsonArray();
                foreach (var x in selected) ids.Add(Ui.Str(x["id"]));
                try
                {
                    await engine.Call("delete_trades", new JsonObject { ["ids"] = ids });
                    await changed();
                }
                catch (Exception ex)
                {
                    await MasterData.Fail(row.XamlRoot, ex);
                }
            };
            menu.Items.Add(edit);
            menu.Items.Add(gain);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(delete);
            // Double-tapping a trade row runs the same Edit as the menu item.
            list.Items.Add(Interactive(row, menu, Edit));
        }

        table.Children.Add(Wide(header, Ui.Card(list, 4), 560));
    }

    /// <summary>表头和表体放进同一个横向滚动区，窗口变窄时一起横向滚动。</summary>
    private static ScrollViewer Wide(Grid header, UIElement card, double minWidth) => new()
    {
        Content = new StackPanel { Spacing = 8, MinWidth = minWidth, Children = { header, card } },
        HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>带千分位的数字，最多 maxDigits 位小数。</summary>
    private static string Number(decimal v, int maxDigits = 3) => v.ToString("#,##0." + new string('#', maxDigits), CultureInfo.InvariantCulture);

    /// <summary>投资页：指标卡、融资融券提示，页签切换 持仓 / 交易记录。</summary>
    public static async Task<UIElement> Page(Engine engine, Func<Task> changed, Func<Task> refreshQuotes, XamlRoot root, Func<string, string, Task> openAccount)
    {
        // The selected tab is restored from the static currentTab; an unknown key falls back to
        // holdings.
        var tabs = new Tab[] { new("持仓", "holdings"), new("交易记录", "trades") };
        var tab = new ComboBox
        {
            ItemsSource = tabs,
            SelectedItem = tabs.FirstOrDefault(t => t.Key == currentTab) ?? tabs[0],
            MinWidth = 120,
        };
        // The grouping combo is restored from Settings, and an unknown key falls back to the first
        // entry, the per-category grouping.
        var grouping = new ComboBox
        {
            ItemsSource = Groupings,
            SelectedItem = Groupings.FirstOrDefault(g => g.Key == Settings.HoldingGrouping) ?? Groupings[0],
            MinWidth = 110,
        };
        ToolTipService.SetToolTip(grouping, "持仓按品种（证券 / 港美股 / 期货 / 基金）、按账户分组，或不分组");
        var record = new DropDownButton { Content = Ui.IconText("\uE710", "记录交易") };
        var recordMenu = new MenuFlyout();
        // Unlike the row menu, this button offers every side in TradeDialog.Sides with no account
        // or security prefilled.
        foreach (var (side, title) in TradeDialog.Sides)
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += async (_, _) => { if (await TradeDialog.Show(engine, record.XamlRoot, null, side)) await changed(); };
            recordMenu.Items.Add(item);
        }

        record.Flyout = recordMenu;
        var quotes = new Button { Content = "更新行情" };
        ToolTipService.SetToolTip(quotes, "Ctrl+U：联网更新 A 股、ETF 的现价和场外基金的净值");
        quotes.Click += async (_, _) =>
        {
            // The button stays disabled while the refresh runs, so repeated clicks cannot start
            // overlapping refreshes.
            quotes.IsEnabled = false;
            await refreshQuotes();
            quotes.IsEnabled = true;
        };

        var holdingsPanel = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var table = new StackPanel { Spacing = 8 };
        // Holdings and the overview are loaded once per page build; the four metric cards sum the
        // base-currency fields of all holdings.
        List<JsonNode> holdings = (await engine.Call("list_holdings"))?["holdings"]?.AsArray().Select(h => h!).ToList() ?? [];
        var overview = await engine.Request("invest_overview");
        var value = holdings.Sum(h => Ui.Num(h["market_value_base"]));
        var cost = holdings.Sum(h => Ui.Num(h["diluted_cost_base"]));
        var gain = holdings.Sum(h => Ui.Num(h["position_gain_base"]));
        var total = holdings.Sum(h => Ui.Num(h["total_gain_base"]));
        holdingsPanel.Content = Ui.CardRow(
            Ui.MetricColored("持仓市值", value, Ui.Accent, null, null),
            Ui.MetricColored("持仓成本", cost, Ui.Orange, null, "摊薄成本"),
            Ui.MetricColored("持仓盈亏", gain, Ui.Red, Ui.GainLoss(gain), cost > 0 ? "收益率 " + Ui.Pct(gain / cost, 1) : null),
            Ui.MetricColored("累计收益", total, Ui.Green, Ui.GainLoss(total), null));
        // Accounts are keyed by name because trades refer to their cash account by name; GroupBy
        // keeps the first currency for duplicate names, where a plain ToDictionary would throw.
        var currencyOf = (await engine.Call("list_accounts"))?["accounts"]?.AsArray()
            .GroupBy(a => Ui.Str(a!["name"])).ToDictionary(g => g.Key, g => Ui.Str(g.First()!["currency"])) ?? [];
        // Handlers are attached after both combos get their initial SelectedItem, so that setup
        // does not trigger a redraw and the explicit call below draws the table once.
        tab.SelectionChanged += async (_, _) =>
        {
            currentTab = (tab.SelectedItem as Tab)?.Key ?? "holdings";
            await ShowTable();
        };
        grouping.SelectionChanged += async (_, _) =>
        {
            // The choice is saved in Settings, so Sections and later page builds use it.
            Settings.HoldingGrouping = (grouping.SelectedItem as Tab)?.Key ?? "category";
            await ShowTable();
        };
        await ShowTable();

        var panel = new StackPanel { Spacing = 16 };
        // The notice is shown once and then cleared, so the next rebuild no longer shows it; it
        // uses success severity only when it starts with "已更新".
        if (Notice is { } notice)
        {
            panel.Children.Add(new InfoBar { Message = notice, IsOpen = true, Severity = notice.StartsWith("已更新") ? InfoBarSeverity.Success : InfoBarSeverity.Informational });
            Notice = null!;
        }
        panel.Children.Add(holdingsPanel);
        // The margin strip appears only when the overview lists accounts with margin owing.
        var margin = MarginStrip(overview, openAccount);
        if (margin is not null) panel.Children.Add(margin);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { tab, grouping, quotes, record } });
        panel.Children.Add(table);
        return new ScrollViewer { Content = panel, Padding = new(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // Clears and redraws only the table area; the metric cards and strip stay as they are.
        async Task ShowTable()
        {
            table.Children.Clear();
            var showTrades = (tab.SelectedItem as Tab)?.Key == "trades";
            // Grouping does not apply to trades, so its combo is hidden on that tab.
            grouping.Visibility = showTrades ? Visibility.Collapsed : Visibility.Visible;
            try
            {
                if (showTrades)
                {
                    await Trades(engine, table, currencyOf, changed);
                    return;
                }

                // The holdings view reuses the data loaded when the page was built, with the
                // portfolio market value as the total for weights.
                Holdings(engine, holdings, overview, value, table, changed, openAccount);
            }
            catch (Exception ex)
            {
                // Errors from either view are shown inline in red instead of escaping the event
                // handler.
                table.Children.Add(Ui.Text("出错了：" + ex.Message, 14, false, Ui.Solid(Ui.Red)));
            }
        }
    }

    /// <summary>融资融券账户一行一个：负债、融券市值、应计利息和维持担保比例；点一下打开该账户的「融资融券」页签。</summary>
    private static UIElement? MarginStrip(JsonNode? overview, Func<string, string, Task> openAccount)
    {
        // Returns null when there is no margin data so Page can skip the strip entirely.
        var margin = overview?["margin_owing"]?.AsArray().Select(m => m!).ToList() ?? [];
        if (margin.Count == 0) return null;
        var list = new StackPanel { Spacing = 2 };
        foreach (var m in margin)
        {
            // The maintenance ratio is shown with one decimal and a percent sign, e.g. 185.27
            // gives "185.3%"; a missing ratio shows a dash.
            var ratio = m["ratio"] is null ? "—" : Ui.Num(m["ratio"]).ToString("0.0", CultureInfo.InvariantCulture) + "%";
            var level = Ui.Str(m["level"]);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(Ui.Icon("\uE8AB", 14, Ui.Res("TextFillColorSecondaryBrush")));
            row.Children.Add(Ui.Text("融资融券 · " + Ui.Str(m["account"]), 13, true, null));
            row.Children.Add(Ui.Text("融资负债 " + Ui.Money(Ui.Num(m["finance_debt"])), 13, false, null));
            // Short-sale value is listed only when positive, so finance-only accounts show a
            // shorter row.
            if (Ui.Num(m["short_value"]) > 0) row.Children.Add(Ui.Text("融券市值 " + Ui.Money(Ui.Num(m["short_value"])), 13, false, null));
            row.Children.Add(Ui.Secondary("应计利息 " + Ui.Money(Ui.Num(m["accrued_interest"])), 13));
            // The ratio is red at the "closeout" level, orange at "warning", and green for any
            // other level.
            row.Children.Add(Ui.Text("维持担保比例 " + ratio, 13, false, Ui.Solid(level == "closeout" ? Ui.Red : level == "warning" ? Ui.Orange : Ui.Green)));
            row.Children.Add(Ui.Icon("\uE76C", 10, Ui.Res("TextFillColorTertiaryBrush")));
            foreach (var child in row.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
            // The whole row is the content of one subtle button, so a click anywhere opens that
            // account's margin tab.
            var button = Ui.Subtle(new Button { Content = row, Padding = new(8, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left });
            ToolTipService.SetToolTip(button, "打开这个账户的「融资融券」页签");
            var id = Ui.Str(m["account_id"]);
            button.Click += async (_, _) => await openAccount(id, "margin");
            list.Children.Add(button);
        }

        return new ScrollViewer { Content = list, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>右键菜单挂在行容器上；透明背景让整行都能命中。给了 open 时双击行执行它。</summary>
    private static Grid Interactive(Grid row, MenuFlyout menu, Func<Task>? open = null)
    {
        // Without a background brush, empty cells of the grid would not receive pointer input and
        // right-clicks there would miss the menu.
        row.Background = Ui.Solid(Colors.Transparent);
        row.ContextFlyout = menu;
        // The same row instance is returned, so callers can add it to a panel or list directly.
        if (open is not null) row.DoubleTapped += async (_, _) => await open();
        return row;
    }
}
