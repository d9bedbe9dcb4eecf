/*
 * Builds the reports page: a period picker and an expense/income picker above a body that is
 * rebuilt on every reload with metric cards, a composition card and a monthly trend card. Each
 * reload sends several "summarize" calls to the engine, each a JSON query of kind, group_by and
 * the date range that Periods.Apply adds, and then swaps the body's children. The two composition
 * switches are stored in Settings under the keys below; ChartOptions writes them and calls back
 * into the reload, which reads them again. A counter shared by overlapping reloads lets only the
 * newest one fill the body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Zalvavio;

// 报表：哪里花得多、收支关系
internal static class Reports
{
    // 构成图的两个开关各记一个键
    private const string LeafKey = "categoryChart.leaf";
    private const string ChangeKey = "categoryChart.change";

    /// <summary>
    /// Wires both pickers to the same local reload and awaits a first reload before returning, so
    /// the page comes back already filled or already showing the error text.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine)
    {
        // The period picker offers every period except the one keyed "custom", and starts on the
        // first entry; the side picker's items carry the display title and the engine kind.
        ComboBox period = new()
        {
            ItemsSource = Periods.All.Where(p => p.Key != "custom").ToList(),
            SelectedIndex = 0,
            MinWidth = 120,
        }, side = new() { ItemsSource = new[] { new Side("支出构成", "expense"), new Side("收入构成", "income") }, SelectedIndex = 0, MinWidth = 120 };
        TextBlock range = Ui.Secondary("");
        StackPanel body = new() { Spacing = 18 };
        // Captured by Reload; each call takes the incremented value as its ticket and compares it
        // with this counter again once all its awaits are done.
        int reloads = 0;

        async Task Reload()
        {
            // Only the latest reload fills the body.
            var current = ++reloads;
            // With no selection the key falls back to "month", and the same key later decides the
            // trend range.
            string key = (period.SelectedItem as Periods.Period)?.Key ?? "month";
            var r = Periods.Range(key);
            // A null range is the all-dates case; it shows the fixed label, later disables the
            // comparison switch, and gives the trend no date filter.
            range.Text = r is { } d ? Periods.Day(d.From) + " – " + Periods.Day(d.To) : "全部日期";

            JsonObject Query(string kind, string group)
            {
                JsonObject q = new() { ["kind"] = kind, ["group_by"] = group };
                Periods.Apply(q, r);
                return q;
            }

            try
            {
                // Both category totals are fetched whichever side is picked, because the metrics
                // always need income and expense together.
                var expSum = await engine.Call("summarize", Query("expense", "category"));
                var incSum = await engine.Call("summarize", Query("income", "category"));
                var inc = Ui.Num(incSum?["total"]);
                var exp = Ui.Num(expSum?["total"]);
                var kind = (side.SelectedItem as Side)?.Kind ?? "expense";
                // 看一级还是二级：一级直接用按大类汇总的结果，二级按子分类另算。
                bool leaf = Settings.Get(LeafKey) == "1";
                // In the one-level view the composition reuses the category summary already
                // fetched for the picked side; only the two-level view costs an extra call grouped
                // by subcategory.
                JsonNode? composition = leaf ? await engine.Call("summarize", Query(kind, "subcategory")) : kind == "income" ? incSum : expSum;
                // 环比：拿上一个等长的期间算出来的「上期有多少」当参照。「全部」没有上一期可比。
                JsonNode? before = null;
                if (Settings.Get(ChangeKey) == "1" && Periods.Previous(r) is { } pr)
                {
                    // Built by hand rather than with Query because it needs the previous range pr,
                    // and it groups the same way as the current composition so Composition can
                    // match rows by key.
                    JsonObject q = new() { ["kind"] = kind, ["group_by"] = leaf ? "subcategory" : "category" };
                    Periods.Apply(q, pr);
                    before = await engine.Call("summarize", q);
                }
                // 看本月或上月时，趋势改看近 12 个月；别的就看所选期间
                bool month = key is "month" or "lastMonth";
                // trendRange stays null when r is null, so the all-dates case also sends the trend
                // unfiltered and gets the plain title.
                var trendRange = month ? Periods.Range("last12") : r;

                JsonObject TrendQuery(string trendKind)
                {
                    JsonObject q = new() { ["kind"] = trendKind, ["group_by"] = "month" };
                    Periods.Apply(q, trendRange);
                    return q;
                }

                var trendIn = await engine.Call("summarize", TrendQuery("income"));
                var trendEx = await engine.Call("summarize", TrendQuery("expense"));
                // A reload started after this one has bumped the counter while these calls were
                // awaited, so this older result is dropped instead of overwriting the newer body.
                if (current != reloads) return;

                body.Children.Clear();
                body.Children.Add(Metrics(inc, exp));
                // Passing Reload lets the switches inside the card rerun the whole page with the
                // new settings; comparison is allowed only when a range exists.
                body.Children.Add(Composition((side.SelectedItem as Side)?.Title ?? "支出构成", composition, before, r != null, leaf, Reload));
                body.Children.Add(Trend(!trendRange.HasValue ? "月度趋势" : month ? "月度趋势（近 12 个月）" : "月度趋势", trendIn, trendEx));
            }
            catch (Exception ex)
            {
                body.Children.Clear();
                body.Children.Add(Ui.Text("出错了：" + ex.Message, 14, false, Ui.Solid(Ui.Red)));
            }
        }
        // Changing either picker starts a new reload without waiting for one already running; the
        // counter check sorts out which result is kept.
        period.SelectionChanged += async (_, _) => await Reload();
        side.SelectionChanged += async (_, _) => await Reload();
        await Reload();

        StackPanel controls = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        controls.Children.Add(period);
        controls.Children.Add(side);
        controls.Children.Add(range);
        range.VerticalAlignment = VerticalAlignment.Center;
        StackPanel page = new() { Spacing = 16 };
        page.Children.Add(controls);
        page.Children.Add(body);
        return new ScrollViewer { Content = page, Padding = new(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Formats a ratio as a percentage: 0.256 becomes 25.6, so digits 1 gives "25.6%" and digits 0
    /// gives "26%".
    /// </summary>
    private static string Pct(decimal v, int digits)
    {
        decimal p = v * 100;
        return p.ToString(digits == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + "%";
    }

    // ---- 四个指标 ----

    private static Grid Metrics(decimal income, decimal expense)
    {
        // Four equal star columns: income, expense, balance and the savings-rate card.
        Grid g = new() { ColumnSpacing = 14 };
        void Put(FrameworkElement e, int c) { Grid.SetColumn(e, c); g.Children.Add(e); }
        for (int i = 0; i < 4; i++) g.ColumnDefinitions.Add(new() { Width = Ui.Star() });
        Put(Ui.Metric("收入", income, Ui.Green), 0);
        Put(Ui.Metric("支出", expense, Ui.Red), 1);
        Put(Ui.Metric("结余", income - expense, Ui.Accent), 2);
        // Savings rate is balance over income; for income 5000 and expense 4000 it is 0.2, shown
        // as "20%" with the 还不错 word. With income at zero the rate stays 0 and the number shows
        // "—".
        decimal rate = income > 0 ? (income - expense) / income : 0;
        // Only a negative rate turns the number red; otherwise no brush is passed.
        TextBlock rateNum = Ui.Text(income > 0 ? Pct(rate, 0) : "—", 26, true, rate < 0 ? Ui.Solid(Ui.Red) : null);
        TextBlock rateWord = Ui.Secondary(income <= 0 ? "这段时间没有收入" : rate >= 0.3m ? "很健康" : rate >= 0.1m ? "还不错" : rate >= 0 ? "偏低" : "入不敷出", 12);
        StackPanel rateStack = new() { Spacing = 6 };
        StackPanel legend = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        legend.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new(5), Background = Ui.Solid(Ui.Orange), VerticalAlignment = VerticalAlignment.Center });
        legend.Children.Add(Ui.Secondary("储蓄率", 13));
        rateStack.Children.Add(legend);
        rateStack.Children.Add(rateNum);
        rateStack.Children.Add(rateWord);
        Put(Ui.Card(rateStack, 16), 3);
        return g;
    }

    /// <summary>
    /// Read on every access, so whatever Ui.Warm holds at render time decides the bar colours; both
    /// palettes have eight colours and rows cycle through them.
    /// </summary>
    private static Windows.UI.Color[] Palette => Ui.Warm ? WarmPalette : PlainPalette;

    private static readonly Windows.UI.Color[] WarmPalette =
    {
        Windows.UI.Color.FromArgb(255, 240, 96, 10),
        Windows.UI.Color.FromArgb(255, 245, 165, 36),
        Windows.UI.Color.FromArgb(255, 229, 72, 77),
        Windows.UI.Color.FromArgb(255, 20, 184, 166),
        Windows.UI.Color.FromArgb(255, 48, 164, 108),
        Windows.UI.Color.FromArgb(255, 59, 130, 246),
        Windows.UI.Color.FromArgb(255, 139, 92, 246),
        Windows.UI.Color.FromArgb(255, 138, 90, 60),
    };

    private static readonly Windows.UI.Color[] PlainPalette =
    {
        Windows.UI.Color.FromArgb(255, 229, 72, 77),
        Windows.UI.Color.FromArgb(255, 245, 158, 11),
        Windows.UI.Color.FromArgb(255, 59, 130, 246),
        Windows.UI.Color.FromArgb(255, 48, 164, 108),
        Windows.UI.Color.FromArgb(255, 139, 92, 246),
        Windows.UI.Color.FromArgb(255, 20, 184, 166),
        Windows.UI.Color.FromArgb(255, 236, 72, 153),
        Windows.UI.Color.FromArgb(255, 100, 116, 139),
    };

    // ---- 构成 ----

    // ---- 一级 / 二级 + 环比 ----

    // 构成的两个开关同一行。一级和二级互斥；环比是独立开关。
    private static StackPanel ChartOptions(bool leaf, bool canCompare, Func<Task> reload)
    {
        // Holds the one-level/two-level segment and the comparison switch; both write Settings and
        // then await the reload callback to rebuild with the new value.
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        StackPanel seg = new() { Orientation = Orientation.Horizontal };
        foreach ((string name, bool isLeaf) in new[] { ("一级", false), ("二级", true) })
        {
            ToggleButton b = new()
            {
                Content = name,
                IsChecked = leaf == isLeaf,
                MinWidth = 48,
                Padding = new(10, 3, 10, 4),
                FontSize = 12,
            };
            b.CornerRadius = isLeaf ? new(0, 4, 4, 0) : new(4, 0, 0, 4);
            // A ToggleButton click flips IsChecked, so it is forced back on to keep the clicked
            // segment lit; clicking the segment already in force stops there, and any other click
            // stores the choice and reloads, which recreates both segments from the stored value.
            b.Click += async (_, _) =>
            {
                b.IsChecked = true;
                if (leaf == isLeaf) return;
                Settings.Set(LeafKey, isLeaf ? "1" : "0");
                await reload();
            };
            seg.Children.Add(b);
        }
        ToolTipService.SetToolTip(seg, "一级：子分类合进大类；二级：每个子分类单独算");
        ToggleButton change = new()
        {
            Content = "环比",
            IsChecked = Settings.Get(ChangeKey) == "1",
            IsEnabled = canCompare,
            Padding = new(10, 3, 10, 4),
            FontSize = 12,
        };
        ToolTipService.SetToolTip(change, canCompare ? "每类比上一期多花或少花多少" : "「全部」没有上一期可比");
        // Runs after the click has flipped IsChecked, so the stored value is the new state of the
        // switch.
        change.Click += async (_, _) => { Settings.Set(ChangeKey, change.IsChecked == true ? "1" : "0"); await reload(); };
        row.Children.Add(seg);
        row.Children.Add(change);
        return row;
    }

    /// <summary>
    /// Shows current minus previous as an arrow and amount: 300 against 200 gives "↑" with 100,
    /// coloured by Ui.GainLoss of the positive delta; an equal pair shows 持平. A previous of zero,
    /// used also when the key was missing, gets the 上期没有 tooltip.
    /// </summary>
    private static TextBlock AmountChange(decimal current, decimal previous)
    {
        decimal delta = current - previous;
        TextBlock t = delta == 0
            ? Ui.Secondary("持平", 12)
            : Ui.Text((delta > 0 ? "↑" : "↓") + Ui.Money(Math.Abs(delta)), 12, false, Ui.Solid(Ui.GainLoss(delta)));
        ToolTipService.SetToolTip(t, previous == 0 ? "上期没有" : "上期 " + Ui.Money(previous));
        return Ui.Right(t);
    }

    private static Border Composition(string title, JsonNode? summary, JsonNode? before, bool canCompare, bool leaf, Func<Task> reload)
    {
        // Rows keep the engine's order, so the ten kept below are the first ten as returned;
        // missing rows give an empty list.
        List<(string Name, decimal Amount, decimal Count)> rows = summary?["rows"]?.AsArray()
            .Select(r => (Ui.Str(r["key"]), Ui.Num(r["amount"]), Ui.Num(r["count"]))).ToList() ?? new();
        decimal total = Ui.Num(summary?["total"]);
        // Previous-period amounts keyed like the current rows; null when comparison is off or no
        // range exists, which also drops the fifth column.
        Dictionary<string, decimal>? earlier = before?["rows"]?.AsArray()
            .ToDictionary(r => Ui.Str(r["key"]), r => Ui.Num(r["amount"]));
        decimal? earlierTotal = null;
        // 类太多时只留前 10 类，剩下的并成「其他」一条。
        if (rows.Count > 11)
        {
            // With 12 or more rows the first 10 stay and the rest merge into one 其他 row; 11 or
            // fewer are shown unchanged.
            List<(string Name, decimal Amount, decimal Count)> tail = rows.Skip(10).ToList();
            rows = rows.Take(10).ToList();
            // The previous figure for 其他 is the sum of every earlier key not among the ten kept,
            // including keys that have no current row at all.
            if (earlier != null) earlierTotal = earlier.Where(e => !rows.Any(r => r.Name == e.Key)).Sum(e => e.Value);
            rows.Add(("其他", tail.Sum(x => x.Amount), tail.Sum(x => x.Count)));
        }
        StackPanel panel = new() { Spacing = 10 };
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 14 };
        head.Children.Add(Ui.Text(title, 16, true));
        head.Children.Add(ChartOptions(leaf, canCompare, reload));
        TextBlock tot = Ui.Right(Ui.Secondary("合计 " + Ui.Money(total), 13));
        tot.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(Ui.Row(new[] { Ui.Star(), GridLength.Auto }, head, tot));
        if (rows.Count == 0) panel.Children.Add(Ui.Secondary("这段时间没有记录。", 13));
        // The fifth column holds the change cell and exists only when earlier amounts are present.
        GridLength[] cols = earlier == null
            ? new[] { Ui.Px(130), Ui.Star(), Ui.Px(56), Ui.Px(120) }
            : new[] { Ui.Px(130), Ui.Star(), Ui.Px(56), Ui.Px(120), Ui.Px(96) };
        for (int i = 0; i < rows.Count; i++)
        {
            var (name, amount, count) = rows[i];
            // Share of the card total; a zero or negative total gives every row an empty bar and
            // 0.0%.
            double frac = total > 0 ? (double)(amount / total) : 0;
            Grid bar = new() { Height = 8, CornerRadius = new(4), Background = Ui.Res("ControlFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
            // The two star columns split the bar by share, e.g. 0.25 gives 0.25* filled and 0.75*
            // empty; the 0.0001 floor keeps each width above zero at shares of exactly 0 or 1. The
            // coloured Border sits in the first column by default.
            bar.ColumnDefinitions.Add(new() { Width = new(Math.Max(frac, 0.0001), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new() { Width = new(Math.Max(1 - frac, 0.0001), GridUnitType.Star) });
            bar.Children.Add(new Border { CornerRadius = new(4), Background = Ui.Solid(Palette[i % Palette.Length]) });
            // 二级只显示最后一段，全名放进提示。
            string label = leaf && name.Contains(" › ") ? name.Substring(name.LastIndexOf(" › ", StringComparison.Ordinal) + 3) : name;
            TextBlock n = Ui.Text(label, 14);
            n.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTipService.SetToolTip(n, $"{name} · {count} 笔");
            UIElement[] cells = { n, bar, Ui.Right(Ui.Secondary(Pct((decimal)frac, 1))), Ui.Right(Ui.Text(Ui.Money(amount))) };
            if (earlier != null)
            {
                // 「其他」这一条拿上期里不在前 10 类的合计来比。
                decimal? previous = name == "其他" && i == rows.Count - 1 && earlierTotal is { } ot
                    ? ot
                    : earlier?.GetValueOrDefault(name);
                // The merged row is recognised by both its name and its last position, and only
                // when earlierTotal was set by the merge; any key absent last period compares
                // against 0.
                cells = cells.Append(AmountChange(amount, previous ?? 0)).ToArray();
            }
            panel.Children.Add(Ui.Row(cols, cells));
        }
        return Ui.Card(panel, 16);
    }

    // ---- 趋势 ----

    private static Border Trend(string title, JsonNode? income, JsonNode? expense)
    {
        // Month keys map to amounts for each side; a month present on only one side reads 0 on the
        // other.
        Dictionary<string, decimal> inc = income?["rows"]?.AsArray().ToDictionary(r => Ui.Str(r["key"]), r => Ui.Num(r["amount"])) ?? new();
        Dictionary<string, decimal> exp = expense?["rows"]?.AsArray().ToDictionary(r => Ui.Str(r["key"]), r => Ui.Num(r["amount"])) ?? new();
        // Keys are ordered as text, which is chronological for year-month keys with a four-digit
        // year, and only the last 24 months are drawn.
        List<string> months = inc.Keys.Union(exp.Keys).OrderBy(k => k).TakeLast(24).ToList();
        // One maximum across both series, so income and expense bars share a scale; with no months
        // it is 0.
        decimal max = months.Select(m => Math.Max(inc.GetValueOrDefault(m), exp.GetValueOrDefault(m))).DefaultIfEmpty(0).Max();
        Grid cols = new() { ColumnSpacing = 6, Height = 184 };
        foreach (string _ in months) cols.ColumnDefinitions.Add(new() { Width = Ui.Star() });
        for (int i = 0; i < months.Count; i++)
        {
            string m = months[i];
            decimal iv = inc.GetValueOrDefault(m), ev = exp.GetValueOrDefault(m);
            StackPanel bars = new() { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Height = 160 };
            // Bar height is v over the shared max times 160 px, at least 1; with max 8000, a month
            // of 2000 is 40 px tall.
            Border Bar(decimal v, Windows.UI.Color c) => new()
            {
                Width = 10,
                CornerRadius = new(3, 3, 0, 0),
                Background = Ui.Solid(c),
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = max > 0 ? Math.Max(1, (double)(v / max) * 160) : 1,
            };
            bars.Children.Add(Bar(iv, Ui.Green));
            bars.Children.Add(Bar(ev, Ui.Red));
            // A key of seven or more characters whose text from index 5 parses as an integer shows
            // as that number plus 月, so a month part "03" shows 3月; other keys show as they are.
            TextBlock txt = Ui.Secondary(m.Length >= 7 && int.TryParse(m[5..], out int month) ? $"{month}月" : m, 11);
            txt.HorizontalAlignment = HorizontalAlignment.Center;
            StackPanel col = new() { Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom };
            col.Children.Add(bars);
            col.Children.Add(txt);
            ToolTipService.SetToolTip(col, $"{m}\n收入 {Ui.Money(iv)}\n支出 {Ui.Money(ev)}\n结余 {Ui.Money(iv - ev)}");
            Grid.SetColumn(col, i);
            cols.Children.Add(col);
        }
        StackPanel legend = new() { Orientation = Orientation.Horizontal, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Right };
        foreach ((string name, Windows.UI.Color c) in new[] { ("收入", Ui.Green), ("支出", Ui.Red) })
        {
            StackPanel item = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
            item.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new(5), Background = Ui.Solid(c), VerticalAlignment = VerticalAlignment.Center });
            item.Children.Add(Ui.Secondary(name, 12));
            legend.Children.Add(item);
        }
        StackPanel panel = new() { Spacing = 12 };
        panel.Children.Add(Ui.Row(new[] { Ui.Star(), GridLength.Auto }, Ui.Text(title, 16, true), legend));
        // With no months the empty-record text replaces the bar grid.
        panel.Children.Add(months.Count == 0 ? Ui.Secondary("这段时间没有记录。", 13) : cols);
        return Ui.Card(panel, 16);
    }

    private record Side(string Title, string Kind)
    {
        /// <summary>
        /// The pickers show items through ToString, so the side picker lists the Chinese title
        /// while Kind is what gets sent to the engine.
        /// </summary>
        public override string ToString() => Title;
    }
}
