/*
 * Builds the report pages listed in All, one per key. Show picks the branch for a key, creates
 * that report's condition controls, and defines a local Load that turns the current control values
 * into JSON arguments, asks the engine for the report, turns the result into rows of cells, fills
 * the status bar, and draws them with Table. Page wraps each report in a heading with its controls
 * and an export button, wires every control to reload, and runs the first load before returning.
 * Table and Page share the static shownTable: each drawn table replaces it, and the export button
 * writes whatever it holds at click time.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Zalvavio;

internal static class ReportPages
{
    /// <summary>
    /// Key selects the branch in Show; Title becomes the page heading and the export title.
    /// </summary>
    public record Entry(string Key, string Title, string Group);

    /// <summary>
    /// Show looks a key up here with First, so a key missing from this list throws before the
    /// switch is reached. A listed key with no case of its own, such as "income", falls through to
    /// the default branch.
    /// </summary>
    public static readonly Entry[] All =
    [
        new("income", "收支报表", "日常收支类"),
        new("pivot", "收支统计表", "日常收支类"),
        new("compare", "两段时间收支对比表", "日常收支类"),
        new("byAccount", "账户收支表", "日常收支类"),
        new("byTag", "标签收支表", "日常收支类"),
        new("byPerson", "成员收支表", "日常收支类"),
        new("trend", "收支走势表", "日常收支类"),
        new("balance", "资产负债表", "资产负债类"),
        new("cashFlow", "现金流量表", "资产负债类"),
        new("debts", "债权债务表", "资产负债类"),
        new("investment", "投资收益一览表", "投资类"),
        new("fx", "汇兑损益表", "投资类"),
    ];

    /// <summary>
    /// Used for secondary text: child rows, counts, ratios and row kinds.
    /// </summary>
    private static Color Grey => Ui.Muted;

    /// <summary> 一张报表里能选的条件。 </summary>
    private static ComboBox Combo(params Choice[] choices) => new()
    {
        ItemsSource = choices,
        SelectedIndex = 0,
        MinWidth = 100,
    };

    /// <summary>
    /// Assumes an item is selected; Combo guarantees that by starting at index 0 over a Choice
    /// array.
    /// </summary>
    private static string Value(ComboBox c) => ((Choice)c.SelectedItem!).Value;

    /// <summary>
    /// Every table cell is a 13-point TextBlock. A null color keeps the default foreground. Numeric
    /// columns pass right so figures line up at the right edge.
    /// </summary>
    private static TextBlock Cell(string s, Color? color = null, bool right = false, bool bold = false)
    {
        var t = Ui.Text(s, 13, bold, color is null ? null : Ui.Solid(color.Value));
        t.VerticalAlignment = VerticalAlignment.Center;
        if (right) t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    /// <summary>
    /// Two decimals with thousands separators in the invariant culture, so 1234.5 reads "1,234.50"
    /// whatever the system locale is.
    /// </summary>
    private static string N(JsonNode? n) => Ui.Num(n).ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Exchange rates get four decimals, so 7.1 reads "7.1000". A missing node shows a dash instead
    /// of zero.
    /// </summary>
    private static string Rate(JsonNode? n) => n is null ? "—" : Ui.Num(n).ToString("0.0000", CultureInfo.InvariantCulture);

    // <summary> 最近一张画好的表的行，导出按钮把它写进文件。 </summary>
    private static readonly List<string[]> shownTable = [];

    /// <summary> 每一行的数字都是这张表格出来的，导出、描述报表的人就不用去猜它的形状。 </summary>
    private static UIElement Table(GridLength[] columns, string[] header, IEnumerable<UIElement[]> rows, double minWidth)
    {
        // Clearing first means the export only ever holds the table drawn last. Index 0 is always
        // the header.
        shownTable.Clear();
        // A leading '>' marks a right-aligned column. It is stripped for export, so ">合计" is
        // written as "合计".
        shownTable.Add(header.Select(h => h.TrimStart('>')).ToArray());
        var panel = new StackPanel { Spacing = 0, MinWidth = minWidth };

        // Drops the marker with h[1..] and right-aligns those headers so they sit over their
        // right-aligned figures.
        var head = Ui.Row(columns, header.Select(h => h.StartsWith('>') ? (UIElement)Ui.Right(Ui.Secondary(h[1..], 12)) : Ui.Secondary(h, 12)).ToArray());
        head.Padding = new(12, 8, 12, 8);
        panel.Children.Add(head);
        panel.Children.Add(new Border { Height = 1, Background = Ui.Res("CardStrokeColorDefaultBrush") });

        var n = 0;
        foreach (var row in rows)
        {
            // Export rows are read back from the same cell elements that are displayed, so the
            // file matches what the table shows rather than the raw JSON.
            shownTable.Add(row.Select(c => Export.Figure(Export.TextOf(c))).ToArray());
            var line = Ui.Row(columns, row);
            line.Padding = new(12, 7, 12, 7);
            // The post-increment stripes the 2nd, 4th, … rows (n = 1, 3, …).
            if (n++ % 2 == 1) line.Background = Ui.Res("SubtleFillColorSecondaryBrush");
            panel.Children.Add(line);
        }
        // With no rows, shownTable holds only the header, so the export button reports that there
        // is nothing to export.
        if (n == 0)
        {
            var empty = Ui.Secondary("这段时间没有数据。", 13);
            empty.Margin = new(12);
            panel.Children.Add(empty);
        }

        // minWidth on the panel makes wide tables scroll sideways instead of squeezing their
        // columns.
        return new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary> 日期选择要按这张单子选择的那种区间来画，他说上周就画上周。 </summary>
    private sealed class PeriodPicker
    {
        /// <summary>
        /// Offers the named ranges from Periods.All. The "custom" entry switches on the two date
        /// pickers below.
        /// </summary>
        private readonly ComboBox preset = new()
        {
            ItemsSource = Periods.All,
            MinWidth = 120,
        };
        /// <summary>
        /// Hidden until "custom" is chosen, and then read only by Apply.
        /// </summary>
        private readonly CalendarDatePicker from = new() { PlaceholderText = "开始", DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}", Visibility = Visibility.Collapsed };
        private readonly CalendarDatePicker to = new() { PlaceholderText = "结束", DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}", Visibility = Visibility.Collapsed };

        /// <summary>
        /// Always preset, from, to in that order; callers either spread the list or index 0 to 2.
        /// </summary>
        public readonly List<UIElement> Views;

        /// <summary>
        /// Page attaches one reload handler. Invoking the event awaits the task it returns.
        /// </summary>
        public event Func<Task>? Changed;

        public PeriodPicker(string start)
        {
            // The start key must exist in Periods.All, or First throws; the branches here pass
            // "year", "month" and "last12".
            preset.SelectedItem = Periods.All.First(p => p.Key == start);
            Views = [preset, from, to];
            // Subscribing after the initial selection keeps that selection from firing Changed
            // before Page has attached its handler.
            preset.SelectionChanged += async (_, _) =>
            {
                from.Visibility = to.Visibility = Key == "custom" ? Visibility.Visible : Visibility.Collapsed;
                if (Changed is not null) await Changed();
            };
            // Either date reloads on its own, even while the other one is still empty.
            from.DateChanged += async (_, _) => { if (Changed is not null) await Changed(); };
            to.DateChanged += async (_, _) => { if (Changed is not null) await Changed(); };
        }

        /// <summary>
        /// Falls back to "month" when nothing is selected.
        /// </summary>
        private string Key => (preset.SelectedItem as Periods.Period)?.Key ?? "month";

        /// <summary>
        /// Writes "from" and "to" into the request arguments for the chosen range.
        /// </summary>
        public void Apply(JsonObject args)
        {
            if (Key == "custom")
            {
                // Only a picked date is written; a date left empty leaves its key out of the
                // arguments entirely.
                if (from.Date is { } a) args["from"] = Periods.Day(a.Date);
                if (to.Date is { } b) args["to"] = Periods.Day(b.Date);
            }
            else if (Key == "all") { args["from"] = "1900-01-01"; args["to"] = "2999-12-31"; }
            else Periods.Apply(args, Periods.Range(Key));
        }
    }

    /// <summary>
    /// ToString returns Title so the ComboBox displays the caption, while Value is what goes into
    /// the request.
    /// </summary>
    private record Choice(string Title, string Value)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Each branch builds its controls once and hands a Load closure to Page. Load reads the
    /// controls on every call, so each reload sends the current conditions.
    /// </summary>
    public static async Task<UIElement> Show(Engine engine, string key, DataPages.StatusSetter status)
    {
        var title = All.First(e => e.Key == key).Title;
        switch (key)
        {
            case "pivot":
            {
                // Starts on the current year. Kind picks expense or income; by picks the column
                // granularity.
                var period = new PeriodPicker("year");
                var kind = Combo(new("支出", "expense"), new("收入", "income"));
                var by = Combo(new("按月", "month"), new("按季", "quarter"), new("按年", "year"));
                async Task<UIElement> Load()
                {
                    var args = new JsonObject { ["type"] = "pivot", ["kind"] = Value(kind), ["granularity"] = Value(by) };
                    period.Apply(args);
                    var result = await engine.Call("report", args);

                    // The column titles come from the result, so their count depends on period and
                    // granularity.
                    var columns = (result?["columns"]?.AsArray() ?? []).Select(c => Ui.Str(c)).ToList();
                    // 170 px for the category, 96 px per period column and 110 px for the row
                    // total; twelve months give 14 columns.
                    var gridColumns = new[] { Ui.Px(170) }.Concat(columns.Select(_ => Ui.Px(96))).Concat([Ui.Px(110)]).ToArray();
                    var rows = new List<UIElement[]>();
                    foreach (var row in result?["rows"]?.AsArray() ?? [])
                    {
                        // Top-level categories are bold. Zero cells are left blank so sparse
                        // months read easily.
                        rows.Add([Cell(Ui.Str(row!["category"]), bold: true), .. (row["values"]?.AsArray() ?? []).Select(v => Cell(Ui.Num(v) == 0 ? "" : N(v), right: true)), Cell(N(row["total"]), right: true, bold: true)]);
                        // Child rows are indented with an ideographic space and keep only the last
                        // segment of the " › " path, so "餐饮 › 午餐" shows "午餐".
                        foreach (var child in row["children"]?.AsArray() ?? [])
                            rows.Add([Cell("\u3000" + Ui.Str(child!["category"]).Split(" › ").Last(), Grey),
                                      .. (child["values"]?.AsArray() ?? []).Select(v => Cell(Ui.Num(v) == 0 ? "" : N(v), Grey, true)),
                                      Cell(N(child["total"]), Grey, right: true)]);
                    }
                    // The bottom row takes its per-column totals and grand total straight from the
                    // result.
                    rows.Add([Cell("合计", bold: true), .. (result?["column_totals"]?.AsArray() ?? []).Select(v => Cell(N(v), right: true, bold: true)), Cell(N(result?["total"]), right: true, bold: true)]);
                    status(("合计", Ui.Money(Ui.Num(result?["total"])), null));
                    // The minimum width grows 108 per column; four quarters give 280 + 432 = 712.
                    return Table(gridColumns, ["项目", .. columns.Select(c => ">" + c), ">合计"], rows, 280 + columns.Count * 108);
                }
                // kind and by are passed as reloadOn, so changing either one reloads, just as the
                // period does.
                return await Page(title, [period.Views[0], period.Views[1], period.Views[2], kind, by], Load, period, kind, by);
            }
            case "compare":
            {
                var period = new PeriodPicker("month");
                var kind = Combo(new("支出", "expense"), new("收入", "income"));
                async Task<UIElement> Load()
                {
                    var args = new JsonObject { ["type"] = "compare", ["kind"] = Value(kind) };
                    period.Apply(args);
                    var result = await engine.Call("report", args);

                    // 两段时间的起止放进状态栏：没有这一行，对比出来的两列不知道在比哪段。
                    var prev = $"{Ui.Str(result?["previous"]?["from"])} – {Ui.Str(result?["previous"]?["to"])}";
                    var curr = $"{Ui.Str(result?["period"]?["from"])} – {Ui.Str(result?["period"]?["to"])}";

                    // A rise is red and a fall green, which suits expense.
                    var rows = new List<UIElement[]>((result?["rows"]?.AsArray() ?? []).Select(x => (UIElement[])
                    [
                        Cell(Ui.Str(x!["category"])),
                        Cell(N(x["previous"]), right: true),
                        Cell(N(x["current"]), right: true),
                        Cell(N(x["change"]), Ui.Num(x["change"]) > 0 ? Ui.Red : Ui.Num(x["change"]) < 0 ? Ui.Green : null, true),
                        Cell(x["ratio"] is { } r ? (Ui.Num(r) * 100).ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + "%" : "—", Grey, true),
                    ]));
                    // The total change is computed here as current minus previous total. The ratio
                    // cell of this row stays blank.
                    rows.Add([Cell("合计", bold: true), Cell(N(result?["previous_total"]), right: true, bold: true), Cell(N(result?["current_total"]), right: true, bold: true), Cell(Ui.Money(Ui.Num(result?["current_total"]) - Ui.Num(result?["previous_total"])), right: true, bold: true), Cell("")]);
                    status(("本期", curr, null), ("对比期", prev, null));
                    return Table([Ui.Star(1), Ui.Px(120), Ui.Px(120), Ui.Px(120), Ui.Px(80)], ["项目", ">对比期", ">本期", ">增减", ">变化"], rows, 600);
                }
                return await Page(title, [period.Views[0], period.Views[1], period.Views[2], kind, Ui.Secondary("与上一段同样长的时间对比", 12)], Load, period, kind);
            }
            case "byTag": case "byAccount": case "byPerson":
            {
                var period = new PeriodPicker("month");
                // Anything other than byTag or byPerson maps to "account".
                var dimension = key == "byTag" ? "tag" : key == "byPerson" ? "person" : "account";
                var label = key == "byTag" ? "标签" : key == "byPerson" ? "成员" : "账户";
                async Task<UIElement> Load()
                {
                    var args = new JsonObject { ["type"] = "groups", ["dimension"] = dimension };
                    period.Apply(args);
                    var result = await engine.Call("report", args);
                    var rows = (result?["rows"]?.AsArray() ?? []).Select(x => (UIElement[])
                    [
                        Cell(Ui.Str(x!["name"])),
                        Cell(N(x["income"]), Ui.Green, true),
                        Cell(N(x["expense"]), Ui.Red, true),
                        Cell(N(x["net"]), Ui.Num(x["net"]) < 0 ? Ui.Red : null, true),
                        Cell($"{Ui.Num(x["count"]):0}", Grey, true),
                    ]).ToList();
                    // Status totals come from the result, not from summing the rows. Net = income
                    // − expense, shown red when below zero.
                    var income = Ui.Num(result?["income"]);
                    var expense = Ui.Num(result?["expense"]);
                    status(("收入", Ui.Money(income), Ui.Green), ("支出", Ui.Money(expense), Ui.Red), ("结余", Ui.Money(income - expense), income - expense < 0 ? Ui.Red : null));
                    return Table([Ui.Star(1), Ui.Px(120), Ui.Px(120), Ui.Px(120), Ui.Px(70)], [label, ">收入", ">支出", ">结余", ">笔数"], rows, 600);
                }
                // Only the period triggers a reload here.
                return await Page(title, period.Views, Load, period);
            }
            case "trend":
            {
                // Defaults to the last twelve periods.
                var period = new PeriodPicker("last12");
                async Task<UIElement> Load()
                {
                    var args = new JsonObject { ["type"] = "trend" };
                    period.Apply(args);
                    var result = await engine.Call("report", args);
                    var points = (result?["points"]?.AsArray() ?? []).Select(p => p!).ToList();
                    // daily switches the label column to full dates and the averages from monthly
                    // to daily.
                    var daily = result?["daily"]?.GetValue<bool>() ?? false;
                    // Scales every bar against the largest single income or expense.
                    // DefaultIfEmpty keeps Max from throwing when there are no points.
                    var max = points.Select(p => Math.Max(Ui.Num(p["income"]), Ui.Num(p["expense"]))).DefaultIfEmpty(0).Max();

                    StackPanel Bars(JsonNode p) => new()
                    {
                        Spacing = 3,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Ui.Bar(max == 0 ? 0 : (double)(Ui.Num(p["income"]) / max), Ui.Green, 6),
                            Ui.Bar(max == 0 ? 0 : (double)(Ui.Num(p["expense"]) / max), Ui.Red, 6),
                        },
                    };

                    var rows = points.Select(p => (UIElement[])
                    [
                        Cell(daily ? Ui.Str(p["start"]) : Ui.Str(p["start"])[..7]),
                        Bars(p),
                        Cell(N(p["income"]), Ui.Green, true),
                        Cell(N(p["expense"]), Ui.Red, true),
                        Cell(N(p["net"]), Ui.Num(p["net"]) < 0 ? Ui.Red : null, true),
                    ]).ToList();
                    // These totals are summed over the points here, unlike the other branches,
                    // which read totals from the result.
                    var income = points.Sum(p => Ui.Num(p["income"]));
                    var expense = points.Sum(p => Ui.Num(p["expense"]));
                    // Dividing by at least 1 keeps an empty result at zero. Twelve points with
                    // 6000 expense give a monthly average of 500.
                    var n = Math.Max(1, points.Count);
                    status(("收入", Ui.Money(income), Ui.Green), ("支出", Ui.Money(expense), Ui.Red),
                           (daily ? "日均支出" : "月均支出", Ui.Money(expense / n), null), (daily ? "日均收入" : "月均收入", Ui.Money(income / n), null));
                    return Table([Ui.Px(100), Ui.Star(1), Ui.Px(120), Ui.Px(120), Ui.Px(120)], [daily ? "日期" : "月份", "收入 / 支出", ">收入", ">支出", ">结余"], rows, 640);
                }
                return await Page(title, period.Views, Load, period);
            }
            case "balance":
            {
                // "cost" sends at_cost = true, "market" sends false.
                var basis = Combo(new("按市值", "market"), new("按成本", "cost"));
                // The balance sheet is a point in time: only a closing date is sent, with no start
                // date.
                var date = new CalendarDatePicker { Date = DateTimeOffset.Now, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}" };
                async Task<UIElement> Load()
                {
                    // A cleared date falls back to today.
                    var result = await engine.Call("report", new JsonObject { ["type"] = "balance_sheet", ["at_cost"] = Value(basis) == "cost", ["to"] = Periods.Day((date.Date ?? DateTimeOffset.Now).Date) });
                    var rows = new List<UIElement[]>();
                    foreach (var g in result?["groups"]?.AsArray() ?? [])
                    {
                        var accounts = (g!["accounts"]?.AsArray() ?? []).Select(a => a!).ToList();
                        // The group header's total is summed here from its accounts' base-currency
                        // values.
                        rows.Add([Cell(Ui.Str(g["kind"]), bold: true), Cell(""), Cell(Ui.Money(accounts.Sum(a => Ui.Num(a["value_base"]))), right: true, bold: true)]);
                        // The original-amount column stays blank for accounts already in the base
                        // currency.
                        foreach (var a in accounts)
                            rows.Add([Cell("\u3000" + Ui.Str(a["account"])), Cell(Ui.Str(a["currency"]) == Ui.BaseCurrency ? "" : Ui.Money(Ui.Num(a["value"]), Ui.Str(a["currency"])), Grey, true), Cell(Ui.Money(Ui.Num(a["value_base"])), Ui.Num(a["value_base"]) < 0 ? Ui.Red : null, true)]);
                    }
                    status(("资产", Ui.Money(Ui.Num(result?["assets"])), Ui.Green), ("负债", Ui.Money(Ui.Num(result?["liabilities"])), Ui.Red), ("净资产", Ui.Money(Ui.Num(result?["net_worth"])), null));
                    return Table([Ui.Star(1), Ui.Px(150), Ui.Px(150)], ["账户", ">原币", ">折合本位币"], rows, 520);
                }
                // The date picker is neither a ComboBox nor a PeriodPicker, so its reload is
                // attached through Page's hook.
                void Hook(Func<Task> reload) => date.DateChanged += async (_, _) => await reload();
                return await Page(title, [Ui.Secondary("截至"), date, basis], Load, null, Hook, basis);
            }
            case "cashFlow":
            {
                var period = new PeriodPicker("month");
                async Task<UIElement> Load()
                {
                    var args = new JsonObject { ["type"] = "cash_flow" };
                    period.Apply(args);
                    var result = await engine.Call("report", args);
                    // Transfers share the accent color so they stand apart from real income and
                    // expense.
                    var rows = (result?["rows"]?.AsArray() ?? []).Select(x => (UIElement[])
                    [
                        Cell(Ui.Str(x!["account"])),
                        Cell(N(x["opening"]), right: true),
                        Cell(N(x["income"]), Ui.Green, true),
                        Cell(N(x["expense"]), Ui.Red, true),
                        Cell(N(x["transfer_in"]), Ui.Accent, true),
                        Cell(N(x["transfer_out"]), Ui.Accent, true),
                        Cell((Ui.Num(x["other_in"]) - Ui.Num(x["other_out"])).ToString("#,##0.00", CultureInfo.InvariantCulture), Grey, true),
                        Cell(N(x["closing"]), right: true, bold: true),
                    ]).ToList();
                    status(("期初", Ui.Money(Ui.Num(result?["opening"])), null), ("流入", Ui.Money(Ui.Num(result?["inflow"])), Ui.Green), ("流出", Ui.Money(Ui.Num(result?["outflow"])), Ui.Red), ("期末", Ui.Money(Ui.Num(result?["closing"])), null));
                    return Table([Ui.Star(1), Ui.Px(100), Ui.Px(96), Ui.Px(96), Ui.Px(96), Ui.Px(96), Ui.Px(96), Ui.Px(100)], ["账户", ">期初", ">收入", ">支出", ">转入", ">转出", ">调整等", ">期末"], rows, 860);
                }
                // The trailing note only describes which accounts the statement covers.
                return await Page(title, [.. period.Views, Ui.Secondary("现金、活期、信用卡、储值等账户", 12)], Load, period);
            }
            case "debts":
            {
                var period = new PeriodPicker("year");
                async Task<UIElement> Load()
                {
                    var args = new JsonObject { ["type"] = "debts" };
                    period.Apply(args);
                    var result = await engine.Call("report", args);
                    var data = (result?["rows"]?.AsArray() ?? []).Select(x => x!).ToList();
                    var rows = data.Select(x => (UIElement[])
                    [
                        Cell(Ui.Str(x["account"])), Cell(Ui.Str(x["counterparty"])), Cell(Ui.Str(x["type"]), Grey),
                        Cell(N(x["opening"]), right: true), Cell(N(x["increase"]), right: true), Cell(N(x["decrease"]), right: true),
                        Cell(N(x["closing"]), right: true, bold: true),
                    ]).ToList();
                    // Totals are split by the type text's prefix; rows whose type starts with
                    // neither word count in neither total.
                    var receivable = data.Where(x => Ui.Str(x["type"]).StartsWith("债权")).Sum(x => Ui.Num(x["closing"]));
                    var payable = data.Where(x => Ui.Str(x["type"]).StartsWith("债务")).Sum(x => Ui.Num(x["closing"]));
                    status(("债权合计", Ui.Money(receivable), Ui.Green), ("债务合计", Ui.Money(payable), Ui.Red));
                    return Table([Ui.Star(1), Ui.Px(100), Ui.Px(150), Ui.Px(100), Ui.Px(100), Ui.Px(100), Ui.Px(100)], ["账户", "对方", "类型", ">期初", ">增加", ">减少", ">期末"], rows, 860);
                }
                return await Page(title, period.Views, Load, period);
            }
            case "fx":
            {
                var period = new PeriodPicker("year");
                async Task<UIElement> Load()
                {
                    var args = new JsonObject();
                    period.Apply(args);
                    // This report uses engine.Request with "fx_report" rather than engine.Call
                    // with "report", and sends only the date range.
                    var result = await engine.Request("fx_report", args);
                    var rows = new List<UIElement[]>();
                    // Held currencies come first, each with its average cost, current rate and
                    // both kinds of gain.
                    foreach (var x in result?["positions"]?.AsArray() ?? [])
                        rows.Add([Cell(Ui.Str(x!["currency"]), bold: true), Cell("持有", Grey), Cell(N(x["held"]), right: true), Cell(Rate(x["average_cost"]), right: true), Cell(Rate(x["rate"]), right: true), Cell(N(x["value"]), right: true), Cell(N(x["unrealized"]), Gain(x["unrealized"]), true), Cell(N(x["realized"]), Gain(x["realized"]), true)]);
                    // Exchange events follow: kind "sell" or "sold" is labelled 换出, any other kind
                    // 换入. The average-cost and unrealized cells stay blank.
                    foreach (var x in result?["events"]?.AsArray() ?? [])
                        rows.Add([Cell(Ui.Str(x!["currency"])), Cell(Ui.Str(x["date"]) + (Ui.Str(x["kind"]) is "sell" or "sold" ? " 换出" : " 换入"), Grey), Cell(N(x["foreign"]), right: true), Cell("", right: true), Cell(Rate(x["rate"]), right: true), Cell(N(x["base"]), right: true), Cell("", right: true), Cell(x["realized"] is null ? "" : N(x["realized"]), Gain(x["realized"]), true)]);
                    status(("已实现汇兑损益", Ui.Money(Ui.Num(result?["realized"])), Ui.GainLoss(Ui.Num(result?["realized"]))), ("未实现", Ui.Money(Ui.Num(result?["unrealized"])), Ui.GainLoss(Ui.Num(result?["unrealized"]))));
                    // The base-currency column header takes the code from Ui.BaseCurrency.
                    return Table([Ui.Px(70), Ui.Star(1), Ui.Px(110), Ui.Px(90), Ui.Px(90), Ui.Px(120), Ui.Px(110), Ui.Px(110)], ["币种", "", ">外币金额", ">平均成本", ">汇率", ">折合" + Ui.BaseCurrency, ">未实现", ">已实现"], rows, 860);
                }
                return await Page(title, period.Views, Load, period);
            }
            case "investment":
            {
                var period = new PeriodPicker("year");
                // Grouping by security or by account changes what each row's name means.
                var by = Combo(new("按品种", "security"), new("按账户", "account"));
                async Task<UIElement> Load()
                {
                    var args = new JsonObject { ["type"] = "investment", ["group_by"] = Value(by) };
                    period.Apply(args);
                    var result = await engine.Call("report", args);
                    var data = (result?["rows"]?.AsArray() ?? []).Select(x => x!).ToList();
                    var rows = data.Select(x => (UIElement[])
                    [
                        Cell(Ui.Str(x["name"])), Cell(N(x["start_value"]), right: true), Cell(N(x["bought"]), right: true), Cell(N(x["sold"]), right: true), Cell(N(x["dividends"]), right: true),
                        Cell(N(x["end_value"]), right: true), Cell(N(x["gain"]), Ui.GainLoss(Ui.Num(x["gain"])), true), Cell(Pct(x["return"]), Ui.GainLoss(Ui.Num(x["return"])), true), Cell(Pct(x["annualized"]), Grey, true),
                    ]).ToList();
                    // Gain is summed over the rows. The return shown next to it is the result's
                    // portfolio_return, not an average of the row returns.
                    var gain = data.Sum(x => Ui.Num(x["gain"]));
                    status(("区间收益", Ui.Money(gain), Ui.GainLoss(gain)), ("收益率", Pct(result?["portfolio_return"]), null));
                    return Table([Ui.Star(1), Ui.Px(100), Ui.Px(100), Ui.Px(100), Ui.Px(80), Ui.Px(100), Ui.Px(100), Ui.Px(72), Ui.Px(72)], ["名称", ">期初市值", ">买入", ">卖出", ">分红", ">期末市值", ">区间收益", ">收益率", ">年化"], rows, 940);
                }
                return await Page(title, [.. period.Views, by], Load, period, by);
            }
            // Covers every listed key without a case here, such as "income".
            default:
                return await Reports.Page(engine);
        }
    }

    // ---- 报表共用的那一套外壳：条件、读账、填状态 ----

    /// <summary> 读这张报表、放进一个外壳，每输入一个条件就重新读一遍。</summary>
    private static async Task<UIElement> Page(string title, IEnumerable<UIElement> controls, Func<Task<UIElement>> load, PeriodPicker? period, params ComboBox[] reloadOn)
        => await Page(title, controls, load, period, null, reloadOn);

    /// <summary> 同上，hook 还能让报表自己再挂上别的重读时机。 </summary>
    private static async Task<UIElement> Page(string title, IEnumerable<UIElement> controls, Func<Task<UIElement>> load, PeriodPicker? period, Action<Func<Task>>? hook, params ComboBox[] reloadOn)
    {
        // The table is swapped into this host on each reload while the heading and controls stay
        // put.
        var host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };

        // A failed load shows its message in place of the table instead of leaving the page to
        // throw, and leaves nothing to export.
        async Task Reload()
        {
            try { host.Content = await load(); }
            catch (Exception e) { shownTable.Clear(); host.Content = Ui.Text("出错了：" + e.Message, 14, false, Ui.Solid(Ui.Red)); }
        }
        // Handlers are wired before the first load, so no change is missed once the page exists.
        hook?.Invoke(Reload);
        if (period is not null) period.Changed += Reload;
        // Each ComboBox in reloadOn reloads on every selection change.
        foreach (var combo in reloadOn) combo.SelectionChanged += async (_, _) => await Reload();

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var c in controls)
        {
            // Loose labels such as "截至" are centered vertically against the taller controls.
            if (c is TextBlock t) t.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(c);
        }
        var export = new Button { Content = Ui.IconText("\uEDE1", "导出", 14) };
        Ui.Tip(export, "把这张报表导出为 CSV 文件（Excel、WPS 可以打开）");
        export.Click += async (_, _) =>
        {
            // More than one entry means a header plus at least one data row. shownTable is shared,
            // so this writes the table drawn most recently by any report page.
            if (shownTable.Count > 1)
                await Export.Csv(title, shownTable[0], shownTable.Skip(1).ToList());
            else
                Ui.Notice?.Invoke("这张报表现在没有可以导出的数据。");
        };
        bar.Children.Add(export);

        var heading = new StackPanel { Spacing = 10, Margin = new(28, 18, 28, 10) };
        heading.Children.Add(Ui.Text(title, Ui.TitleSize, true, null));
        heading.Children.Add(new ScrollViewer { Content = bar, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Auto });

        var card = Ui.Card(host, 4);
        card.Margin = new(28, 0, 28, 16);
        var panel = new Grid();
        // The heading takes its natural height; the card with the table fills the rest.
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new() { Height = Ui.Star(1) });
        Grid.SetRow(card, 1);
        panel.Children.Add(heading);
        panel.Children.Add(card);

        // The first load runs before the page is returned, so callers get a filled page or an
        // error message.
        await Reload();
        return panel;
    }

    /// <summary>
    /// Null or zero gets the default color; anything else takes the color Ui.GainLoss gives its
    /// value.
    /// </summary>
    private static Color? Gain(JsonNode? n) => n is null || Ui.Num(n) == 0 ? null : Ui.GainLoss(Ui.Num(n));
    /// <summary>
    /// Same signed one-decimal percent as the compare branch: 0.05 reads "+5.0%", and null shows a
    /// dash.
    /// </summary>
    private static string Pct(JsonNode? n) => n is null ? "—" : (Ui.Num(n) * 100).ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + "%";
}
