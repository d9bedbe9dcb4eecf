/*
 * Builds the investment part of an account's detail view. It decides which tab to show (holdings,
 * margin trading or futures), builds a combo box and a dropdown menu for switching tabs or
 * enabling features, returns licence-gated content for the margin and futures tabs, and draws the
 * holdings table. Tab state lives in two static fields: OpenTab is a one-shot request that
 * CurrentTab consumes, and shown remembers the last tab per account. The picker and menu handlers
 * write shown and then await the caller's rebuild callback. Holdings sets OpenCount and reads the
 * showClosed flag, which its checkbox toggles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Zalvavio
{
    /// <summary>
    /// 账户详情里的投资资产：账户类型开启的功能会出现单独的一页，
    /// 在「持仓与流水」「融资融券」「期货」之间切换。
    /// </summary>
    internal static class AccountInvest
    {
        /// <summary>打开账户之前记下要切到的页签与它所属的账户（给开通两融/期货之后立即切过去用），取页签时就消费掉</summary>
        public static (string AccountId, string Tab)? OpenTab;

        /// <summary>
        /// Holds the account and tab key last displayed. An empty key means the holdings tab, and
        /// the empty account id matches no real account until the first assignment.
        /// </summary>
        private static (string AccountId, string Tab) shown = ("", "");

        /// <summary>从投资总览里取出这个账户的信息</summary>
        public static async Task<JsonNode?> Info(Engine engine, string accountId)
        {
            // The whole overview is requested on every call and matched by id string. The result
            // is null when the overview, its accounts list or a matching entry is absent.
            var overview = await engine.Request("invest_overview", null);
            return overview?["accounts"]?.AsArray().FirstOrDefault(a => Ui.Str(a!["id"]) == accountId);
        }

        /// <summary>按账户记下打开了哪个页签；转到别的账户就忘掉</summary>
        public static string CurrentTab(string accountId, JsonNode? info, bool holdsShares)
        {
            // Checks in order: a pending OpenTab for this same account, then the remembered tab if
            // shown belongs to this account, otherwise futures when the account has futures and
            // holds no shares, else holdings. Example: a new account with futures and holdsShares
            // false gets "futures".
            var tab = OpenTab is (var open, var t) && open == accountId ? t
                : shown.AccountId == accountId ? shown.Tab
                : info?["futures"]?.GetValue<bool>() == true && !holdsShares ? "futures" : "";
            // Cleared even when it named a different account, so a request is used at most once.
            OpenTab = null;
            // A requested or remembered tab whose flag in info is not true, including when info is
            // null, falls back to holdings.
            if (tab == "margin" && info?["margin"]?.GetValue<bool>() != true)
                tab = "";
            if (tab == "futures" && info?["futures"]?.GetValue<bool>() != true)
                tab = "";
            // Remembered so the next call for the same account keeps this tab.
            shown = (accountId, tab);
            return tab;
        }

        /// <summary>
        /// Returns null when holdings is the only available tab, so no picker is built. Items are
        /// Tab records whose ToString gives the displayed title; if current is not among them, the
        /// first item is selected.
        /// </summary>
        public static ComboBox? TabPicker(string accountId, JsonNode? info, string current, Func<Task> rebuild)
        {
            var tabs = new List<Tab> { new("持仓与流水", "") };
            if (info?["margin"]?.GetValue<bool>() == true)
                tabs.Add(new Tab("融资融券", "margin"));
            if (info?["futures"]?.GetValue<bool>() == true)
                tabs.Add(new Tab("期货", "futures"));
            if (tabs.Count == 1)
                return null;
            var box = new ComboBox
            {
                ItemsSource = tabs,
                SelectedItem = tabs.FirstOrDefault(t => t.Key == current) ?? tabs[0],
                MinWidth = 120
            };
            // Attached after the initializer sets SelectedItem, so the initial selection does not
            // trigger a rebuild.
            box.SelectionChanged += async (_, _) =>
            {
                shown = (accountId, (box.SelectedItem as Tab)?.Key ?? "");
                await rebuild();
            };
            return box;
        }

        /// <summary>「两融/期货」下拉按钮：查看或开通融资融券、期货开仓</summary>
        public static DropDownButton MarginFuturesMenu(Engine engine, string accountId, JsonNode? info,
            Func<Task> rebuild)
        {
            var button = new DropDownButton { Content = "两融/期货" };
            ToolTipService.SetToolTip(button, "融资融券和期货在账户里管理：开通两融后这里多一个「融资融券」页签，有期货持仓的账户多一个「期货」页签");
            var flyout = new MenuFlyout();

            // When margin is already on, the item only switches to the margin tab. Otherwise it
            // offers to enable margin.
            if (info?["margin"]?.GetValue<bool>() == true)
            {
                var show = new MenuFlyoutItem { Text = "查看融资融券" };
                show.Click += async (_, _) =>
                {
                    shown = (accountId, "margin");
                    await rebuild();
                };
                flyout.Items.Add(show);
            }
            else
            {
                var open = new MenuFlyoutItem { Text = "开通融资融券" };
                open.Click += async (_, _) =>
                {
                    // If the licence gate returns false, nothing is sent to the engine.
                    if (!await Zalvavio.License.Gate(button.XamlRoot, "marginTrading"))
                        return;
                    try
                    {
                        await engine.Request("margin_enable", new JsonObject { ["account"] = accountId });
                    }
                    catch (Exception e)
                    {
                        // On failure the error is shown and the tab stays as it was.
                        await Zalvavio.MasterData.Fail(button.XamlRoot, e);
                        return;
                    }
                    shown = (accountId, "margin");
                    await rebuild();
                };
                flyout.Items.Add(open);
            }

            // Added whatever the futures flag is. The tab switches to futures only when
            // OpenPosition reports success.
            var openPosition = new MenuFlyoutItem { Text = "期货开仓…" };
            openPosition.Click += async (_, _) =>
            {
                if (!await Zalvavio.License.Gate(button.XamlRoot, "futures"))
                    return;
                if (await MarginFutures.OpenPosition(engine, button.XamlRoot, accountId))
                {
                    shown = (accountId, "futures");
                    await rebuild();
                }
            };
            flyout.Items.Add(openPosition);

            button.Flyout = flyout;
            return button;
        }

        public static async Task<UIElement> TabContent(Engine engine, XamlRoot? root, string accountId, string tab,
            Func<Task> changed)
        {
            // Any key other than "margin", including the empty holdings key, is handled as futures
            // for both the licence check and the page.
            var feature = tab == "margin" ? "marginTrading" : "futures";
            if (!Zalvavio.License.Allows(feature))
                return Zalvavio.License.Locked(root, feature);
            return tab == "margin"
                ? await MarginFutures.MarginPage(engine, changed, accountId)
                : await MarginFutures.FuturesPage(engine, changed, accountId);
        }

        private static string N(decimal v, int digits)
        {
            // Uses invariant culture, so the grouping and decimal marks do not depend on the
            // user's locale. Example: N(1234.5678m, 2) gives "1,234.57", and N(1234.5m, 3) gives
            // "1,234.5".
            return v.ToString("#,##0." + new string('#', digits), CultureInfo.InvariantCulture);
        }

        // ---------- 持仓 ----------

        private static readonly GridLength[] Columns =
        {
            Ui.Star(1), Ui.Px(76), Ui.Px(96), Ui.Px(96), Ui.Px(56), Ui.Px(90), Ui.Px(90),
            Ui.Px(72), Ui.Px(72), Ui.Px(72), Ui.Px(84)
        };

        /// <summary>没有市值时退到持仓成本</summary>
        internal static decimal MarketValue(JsonNode h)
        {
            // Tests only whether the key has a non-null value. A present market value of zero is
            // used as is and does not fall back to cost.
            return h["market_value"] != null ? Ui.Num(h["market_value"]) : Ui.Num(h["cost_basis"]);
        }

        /// <summary>
        /// 持仓表：在持的按市值从大到小排列，勾选后在后面列出已清仓的。
        /// 没有任何持仓而账户开了期货时返回 null。
        /// </summary>
        public static async Task<UIElement> Holdings(Engine engine, string accountId, JsonNode? info,
            Func<Task> changed, Func<Task> rebuild)
        {
            // Reset before the await, so an early null return leaves it at zero.
            OpenCount = 0;
            var reply = await engine.Call("list_holdings",
                new JsonObject { ["account"] = accountId, ["include_closed"] = true });
            var held = reply?["holdings"]?.AsArray().ToList() ?? new List<JsonNode?>();
            // Returns null despite the non-nullable type when the reply has no holdings at all,
            // closed ones included, and futures is on. Callers have to check for it.
            if (held.Count == 0 && info?["futures"]?.GetValue<bool>() == true)
                return null!;

            // Any non-zero share count, negative included, counts as open. Open holdings are
            // sorted by market value, largest first, while closed ones keep the reply's order.
            var deployed = held.Where(h => Ui.Num(h!["shares"]) != 0)
                .OrderByDescending(h => MarketValue(h!)).ToList();
            var closed = held.Where(h => Ui.Num(h!["shares"]) == 0).ToList();
            OpenCount = deployed.Count;
            // Closed holdings are appended after the open ones only while the toggle is on and
            // there is at least one.
            var listed = showClosed && closed.Count > 0 ? deployed.Concat(closed).ToList() : deployed;
            // Sums market values, not costs, of open holdings and serves as the denominator of the
            // share column. Example: values 300 and 100 give 75.00 and 25.00.
            var totalCost = deployed.Sum(h => MarketValue(h!));

            var header = DataPages.Header(Columns,
                "证券名称", ">持仓数量", ">持仓成本", ">市值", ">占比%", ">浮动盈亏", ">交易盈亏",
                ">均价", ">保本价", ">收盘价", ">浮动收益率%");
            var table = new StackPanel();
            foreach (var h in listed)
            {
                var currency = Ui.Str(h!["currency"]);
                var shares = Ui.Num(h["shares"]);
                var basis = Ui.Num(h["cost_basis"]);
                var realized = Ui.Num(h["realized_gain"]);
                var unrealized = h["unrealized_gain"] != null ? (decimal?)Ui.Num(h["unrealized_gain"]) : null;
                var done = shares == 0;

                var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
                var nameText = Ui.Text(Ui.Str(h["security_name"]), 13, false,
                    done ? Ui.Res("TextFillColorSecondaryBrush") : null);
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                name.Children.Add(nameText);
                name.Children.Add(Ui.Secondary(Ui.Str(h["security_code"]), 12));
                if (done)
                    name.Children.Add(Ui.Secondary("已清仓", 11));
                ToolTipService.SetToolTip(name, Ui.Str(h["security_name"]) + " " + Ui.Str(h["security_code"]));

                // Floating return relative to cost basis. Example: basis 1000 and unrealized 50
                // give 5. It is null for closed rows, a non-positive basis or a missing unrealized
                // gain.
                var pnlPct = basis > 0 && !done && unrealized != null ? unrealized / basis * 100 : null;
                var diluted = DataPages.Cell(Ui.Money(basis, currency), null, true);
                ToolTipService.SetToolTip(diluted, "摊薄成本：" + Ui.Money(Ui.Num(h["diluted_cost"]), currency));
                var pnl = DataPages.Cell(Ui.Money(realized, currency), realized != 0 ? Ui.GainLoss(realized) : null, true);
                ToolTipService.SetToolTip(pnl, "记为投资收益的卖出盈亏（平均成本法），不含分红；" +
                                                "记为摊薄成本的卖出已冲减持仓成本。累计分红 " + Ui.Money(Ui.Num(h["dividends"]), currency));

                // The eleven cells follow the eleven Columns widths and header labels in order.
                // The average price basis/shares is computed only for open rows, so closed rows
                // with zero shares never divide by zero.
                var row = Ui.Row(Columns,
                    name,
                    DataPages.Cell(N(shares, 4), null, true),
                    diluted,
                    DataPages.Cell(Ui.Money(MarketValue(h!), currency), null, true),
                    DataPages.Cell(totalCost == 0 || done ? "—" : (MarketValue(h!) / totalCost * 100).ToString("0.00", CultureInfo.InvariantCulture), null, true),
                    DataPages.Cell(Ui.Money(unrealized ?? 0, currency), unrealized is { } u && u != 0 ? Ui.GainLoss(u) : null, true),
                    pnl,
                    DataPages.Cell(done ? "—" : N(basis / shares, 3), null, true),
                    DataPages.Cell(h["break_even_price"] == null ? "—" : N(Ui.Num(h["break_even_price"]), 3), null, true),
                    DataPages.Cell(h["last_price"] == null ? "—" : N(Ui.Num(h["last_price"]), 4), null, true),
                    DataPages.Cell(pnlPct is { } p ? (p >= 0 ? "+" : "") + p.ToString("0.00", CultureInfo.InvariantCulture) : "—", pnlPct is { } q ? Ui.GainLoss(q) : Ui.Muted, true)
                );
                row.MinHeight = 30;
                // Uses the current child count as the row index, so the stripes alternate in
                // display order.
                DataPages.Stripe(row, table.Children.Count);
                row.ContextFlyout = Investments.HoldingMenu(engine, h!, row, changed);
                table.Children.Add(row);
            }

            // The placeholder text depends on whether the reply had any holdings or only closed
            // ones.
            if (listed.Count == 0)
            {
                var none = Ui.Secondary(held.Count == 0 ? "这个账户还没有证券交易" : "已全部清仓，勾选「显示已清仓」查看", 13);
                none.HorizontalAlignment = HorizontalAlignment.Center;
                none.VerticalAlignment = VerticalAlignment.Center;
                table.Children.Add(new Grid { Height = 52, Children = { none } });
            }

            // The minimum width combined with the horizontal-only outer viewer lets the table
            // scroll sideways in narrow windows. The inner viewer caps the rows at 190 pixels and
            // scrolls them vertically.
            var content = new StackPanel { MinWidth = 960 };
            content.Children.Add(header);
            content.Children.Add(Ui.Card(new ScrollViewer
            {
                Content = table,
                MaxHeight = 190,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }, 8));
            var wide = new ScrollViewer
            {
                Content = content,
                HorizontalScrollMode = ScrollMode.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var hint = Ui.Secondary("持仓（右键可以买入、卖出、记分红或修改现价）", 12);
            hint.VerticalAlignment = VerticalAlignment.Center;
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            head.Children.Add(hint);
            // Unchecked and disabled when nothing is closed, but showClosed itself keeps its
            // earlier value.
            var toggle = new CheckBox
            {
                Content = $"显示已清仓（{closed.Count}）",
                IsChecked = showClosed && closed.Count > 0,
                IsEnabled = closed.Count > 0,
                MinWidth = 0,
                FontSize = 12
            };
            toggle.Click += async (_, _) =>
            {
                // Static, so the choice also applies to the next account that is opened.
                showClosed = toggle.IsChecked ?? false;
                await rebuild();
            };
            head.Children.Add(toggle);

            var layout = new StackPanel { Spacing = 4 };
            layout.Margin = new Thickness(28, 0, 28, 10);
            layout.Children.Add(head);
            layout.Children.Add(wide);
            return layout;
        }

        /// <summary>
        /// Shared by every account and read by Holdings when it picks the listed rows.
        /// </summary>
        private static bool showClosed;
        /// <summary>
        /// Number of open holdings found by the most recent Holdings call. It is zero while the
        /// call runs, and also after the null early return.
        /// </summary>
        public static int OpenCount;

        private record Tab(string Title, string Key)
        {
            /// <summary>
            /// ComboBox shows each item through ToString, so the title appears while Key stays
            /// internal.
            /// </summary>
            public override string ToString()
            {
                return Title;
            }
        }
    }
}
