/*
 * Builds the budget page: a month navigator above a list of budget cards fetched from the engine,
 * plus a dialog for creating or editing a budget. Page keeps the selected month and a load closure
 * that calls list_budgets for that month and rebuilds the cards. Each card, and the add button,
 * open Edit and call load again when it reports a save. Card turns a budget's per-category lines
 * into rows through Line, with a total row first. Edit fetches expense categories, builds one
 * amount box per category, validates the input and sends save_budget.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Zalvavio;

/// <summary>预算管理：列表（详情页）+ 新建 / 编辑对话框。</summary>
static class Budgets
{
    /// <summary>
    /// Period choices for the combo box. Value is sent as "period" and matched against existing
    /// budgets, and Title is what the box displays.
    /// </summary>
    private static readonly Option[] Spans =
    [
        new("每月", "monthly"),
        new("每季度", "quarterly"),
        new("每年", "yearly"),
        new("自定义起止", "custom"),
    ];

    private record Option(string Title, string Value)
    {
        /// <summary>
        /// The ComboBox shows items through ToString, so this makes each option display its title
        /// rather than the record's default text.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>
    /// Parses the node's text as a date with invariant culture, giving null when the text is absent
    /// or unparseable so callers treat it as no date.
    /// </summary>
    private static DateTime? Day(JsonNode? n) =>
        DateTime.TryParse(Ui.Str(n), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    public static async Task<UIElement> Page(Engine engine)
    {
        // Always day 1 of the month, so AddMonths from the arrows stays on day 1 and the "yyyy-MM"
        // key is well formed.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var title = Ui.Text(string.Empty, size: 18, bold: true);
        var body = Ui.Staggered(new StackPanel { Spacing = 18 });
        List<string> names = [];
        var loads = 0;

        // Rebuilds the cards for the current month. It runs on every navigation and after saves,
        // and each card receives it as its reload callback.
        async Task load()
        {
            title.Text = $"{month.Year} 年 {month.Month} 月";
            // Cleared before the request, so an error replaces stale cards instead of sitting
            // under them. Only the latest load's reply is shown.
            var current = ++loads;
            body.Children.Clear();
            try
            {
                var list = (await engine.Call("list_budgets",
                        new JsonObject { ["month"] = month.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) }))?
                    ["budgets"]?.AsArray() ?? [];
                // If two quick clicks on next start loads 2 and 3, the reply to load 2 arrives
                // with loads already 3 and is dropped, so only the month now shown fills the body.
                if (current != loads) return;
                // Records every listed budget's name for Edit's duplicate-name check, replacing
                // the list from the previous month.
                names = [.. list.Select(b => Ui.Str(b!["name"]))];
                if (list.Count == 0)
                    body.Children.Add(Ui.Card(Ui.Secondary("还没有预算。点「新建预算」，给常花钱的分类设每月、每季度、每年或自定义起止的额度，这里会显示执行情况。", 13), 16));
                foreach (var b in list)
                    body.Children.Add(Card(engine, b!, names, load));
            }
            catch (Exception ex) { body.Children.Add(Ui.Text("出错了：" + ex.Message, foreground: Ui.Solid(Ui.Red))); }
        }

        var prev = new Button { Content = new SymbolIcon(Symbol.Back) };
        var next = new Button { Content = new SymbolIcon(Symbol.Forward) };
        var thisMonth = new Button { Content = "本月" };
        // Each handler changes the shared month and then reloads; overlapping loads from rapid
        // clicks are sorted out by the counter inside load.
        prev.Click += async (_, _) => { month = month.AddMonths(-1); await load(); };
        next.Click += async (_, _) => { month = month.AddMonths(1); await load(); };
        thisMonth.Click += async (_, _) => { month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); await load(); };
        // The first load is awaited before the page is returned, so the initial cards are already
        // in place.
        await load();

        var add = new Button { Content = "新建预算", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        add.Click += async (_, _) =>
        {
            // Edit returns true only when a save went through, so cancelling skips the reload;
            // errors such as a failed category fetch are shown through MasterData.Fail.
            try { if (await Edit(engine, add.XamlRoot, null, names)) await load(); }
            catch (Exception ex) { await MasterData.Fail(add.XamlRoot, ex); }
        };

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        nav.Children.Add(prev);
        nav.Children.Add(title);
        nav.Children.Add(next);
        nav.Children.Add(thisMonth);
        title.VerticalAlignment = VerticalAlignment.Center;

        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(Ui.Row([Ui.Star(1), GridLength.Auto], [nav, add]));
        panel.Children.Add(body);
        return new ScrollViewer { Content = panel, Padding = new Thickness(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Colour by spent/budgeted ratio: above 1 is red, from 0.8 up to 1 orange, below that green;
    /// for example 850 of 1000 gives 0.85, orange.
    /// </summary>
    private static Windows.UI.Color Tint(decimal ratio) =>
        ratio > 1 ? Ui.Red : ratio >= 0.8m ? Ui.Orange : Ui.Green;

    private static Border Card(Engine engine, JsonNode b, List<string> names, Func<Task> reload)
    {
        var today = DateTime.Today;
        var from = Day(b["from"]);
        var to = Day(b["to"]);
        // Days left exists only while today lies inside the from–to range and counts today and the
        // end day: on the last day it is 1. Otherwise it is null and the per-day hint is hidden.
        var daysLeft = from is { } f && to is { } t && f <= today && today <= t ? (t - today).Days + 1 : (int?)null;
        // Lines are ordered by how much of their budget is used, highest first; a zero budget
        // counts as ratio 0 so nothing is divided by zero.
        var lines = b["lines"]?.AsArray()
            .Select(l => (name: Ui.Str(l!["category"]), budgeted: Ui.Num(l!["budgeted"]), spent: Ui.Num(l!["spent"]), remaining: Ui.Num(l!["remaining"])))
            .OrderByDescending(l => l.budgeted > 0 ? l.spent / l.budgeted : 0)
            .ToList() ?? [];
        var period = Ui.Str(b["period"]);
        var monthly = period == "monthly";

        var stack = new StackPanel { Spacing = 12 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(Ui.Text($"{Ui.Str(b["name"])}（{Ui.Str(b["period_title"])}）", 16, true));
        // Quarterly and yearly cards show their date range beside the title; monthly and custom
        // ones do not.
        if (!monthly && period != "custom")
            head.Children.Add(new TextBlock { Text = $"{Ui.Str(b["from"])} – {Ui.Str(b["to"])}", FontSize = 12, Foreground = Ui.Res("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center });
        var edit = new HyperlinkButton { Content = "编辑" };
        edit.Click += async (_, _) =>
        {
            try { if (await Edit(engine, edit.XamlRoot, b, names)) await reload(); }
            catch (Exception ex) { await MasterData.Fail(edit.XamlRoot, ex); }
        };
        var delete = new HyperlinkButton { Content = "删除" };
        delete.Click += async (_, _) =>
        {
            // Declining the confirmation returns before the engine is called; after a successful
            // delete the whole month is reloaded through the callback.
            if (!await MasterData.Confirm(delete.XamlRoot, "删除预算", $"删除预算「{Ui.Str(b["name"])}」？只删预算本身，流水不受影响。")) return;
            try { await engine.Call("delete_budget", new JsonObject { ["budget"] = Ui.Str(b["id"]) }); await reload(); }
            catch (Exception ex) { await MasterData.Fail(delete.XamlRoot, ex); }
        };
        stack.Children.Add(Ui.Row([Ui.Star(1), GridLength.Auto, GridLength.Auto], [head, edit, delete]));

        // The total row sums budgeted, spent and remaining over all lines; with no lines all three
        // are zero and it shows 0%.
        var (tb, ts, tr) = (lines.Sum(l => l.budgeted), lines.Sum(l => l.spent), lines.Sum(l => l.remaining));
        stack.Children.Add(Line(("合计", tb, ts, tr), daysLeft, monthly, bold: true));
        if (lines.Count > 0)
            stack.Children.Add(new Border { Height = 1, Background = Ui.Res("DividerStrokeColorDefaultBrush") });
        foreach (var l in lines) stack.Children.Add(Line(l, daysLeft, monthly, bold: false));
        return Ui.Hover(Ui.Card(stack, 16));
    }

    /// <summary>一条预算：名称 / 已花 / 额度 + 进度。超支标红，剩下的 N 天日均可花显示在右边。</summary>
    private static StackPanel Line((string name, decimal budgeted, decimal spent, decimal remaining) l, int? daysLeft, bool monthly, bool bold)
    {
        // Spent over budgeted, or 0 with nothing budgeted; for example 1200 spent of 1000 gives
        // 1.2, shown as 120% in red.
        var ratio = l.budgeted > 0 ? l.spent / l.budgeted : 0;
        var head = Ui.Row([Ui.Star(1), GridLength.Auto, Ui.Px(120)],
        [
            Ui.Text(l.name, 14, bold),
            Ui.Right(Ui.Text($"{Ui.Money(l.spent)} / {Ui.Money(l.budgeted)}", 14, bold)),
            Ui.Right(l.remaining >= 0 ? Ui.Secondary("剩 " + Ui.Money(l.remaining), 13)
                                      : Ui.Text("超 " + Ui.Money(-l.remaining), 13, foreground: Ui.Solid(Ui.Red))),
        ]);
        var foot = Ui.Row([Ui.Star(1), GridLength.Auto],
        [
            Ui.Text(Ui.Pct(ratio, 0), 12, foreground: Ui.Solid(Tint(ratio))),
            daysLeft is > 0 and var d && l.remaining > 0
                ? Ui.Right(Ui.Secondary($"{(monthly ? "本月" : "")}还剩 {d} 天，每天可花 {Ui.Money(Math.Round(l.remaining / d, 2))}", 12))
                : Ui.Right(Ui.Secondary(string.Empty, 12)),
        ]);
        var stack = new StackPanel { Spacing = 5 };
        stack.Children.Add(head);
        stack.Children.Add(Ui.Bar((double)ratio, Tint(ratio)));
        stack.Children.Add(foot);
        return stack;
    }

    private static async Task<bool> Edit(Engine engine, XamlRoot root, JsonNode? existing, List<string> names)
    {
        // Existing amounts keyed by category id, used to prefill boxes and to keep categories
        // already in this budget. ToDictionary throws if one category_id appears twice.
        var amounts = existing?["items"]?.AsArray().ToDictionary(i => Ui.Str(i!["category_id"]), i => Ui.Num(i!["amount"])) ?? [];
        var cats = (await engine.Call("list_categories", new JsonObject { ["kind"] = "expense" }))?["categories"]?.AsArray() ?? [];
        // Rows are categories already in the budget plus visible top-level ones, where path equals
        // name. Because && binds tighter than ||, a hidden category still appears when it has an
        // amount.
        var rows = cats.Select(c => c!).Where(c => amounts.ContainsKey(Ui.Str(c["id"])) || Ui.Str(c["path"]) == Ui.Str(c["name"]) && c["hidden"]?.GetValue<bool>() != true)
            .Select(c => (id: Ui.Str(c["id"]), path: Ui.Str(c["path"]))).ToList();
        // Names of the other budgets. The one being edited is excluded, so keeping its own name
        // does not count as a duplicate.
        var others = names.Where(n => n != Ui.Str(existing?["name"])).ToHashSet();

        // A new budget gets the default name unless a budget by that name already exists, in which
        // case the box starts empty.
        var name = new TextBox { Width = 300, Text = existing is not null ? Ui.Str(existing["name"]) : others.Contains("日常预算") ? "" : "日常预算" };
        var span = new ComboBox { Width = 300, ItemsSource = Spans };
        span.SelectedItem = Spans.FirstOrDefault(o => o.Value == Ui.Str(existing?["period"])) ?? Spans[0];
        var custom = Ui.Str(existing?["period"]) == "custom";
        // Saved dates are reused only for custom budgets; otherwise the pickers start at today and
        // today plus 30 days.
        var from = new CalendarDatePicker { Width = 300, Date = custom && Day(existing?["from"]) is { } f ? f : DateTime.Today };
        var to = new CalendarDatePicker { Width = 300, Date = custom && Day(existing?["to"]) is { } t ? t : DateTime.Today.AddDays(30) };
        var hint = Ui.Secondary(string.Empty, 12);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Width = 300;
        var form = Ui.Form(out var field, 120);
        field("名称", name);
        field("周期", span);
        field("开始", from);
        field("结束（含）", to);
        field(string.Empty, hint);

        // Shows the date pickers only for the custom period and sets the hint to match. It runs
        // once now and again on each selection change.
        void update()
        {
            var value = ((Option)span.SelectedItem).Value;
            from.Visibility = to.Visibility = value == "custom" ? Visibility.Visible : Visibility.Collapsed;
            hint.Text = value switch
            {
                "monthly" => "每个月用同一份额度，一直有效。",
                "quarterly" => "按自然季度（1–3 月、4–6 月……）计，一直有效。",
                "yearly" => "按自然年计，一直有效。",
                _ => "只算这段日期里的支出。",
            };
        }
        span.SelectionChanged += (_, _) => update();
        update();

        var boxes = new List<(string id, NumberBox box)>();
        var grid = Ui.Form(out var line, 120);
        foreach (var c in rows)
        {
            // Prefilled with the saved amount, or empty when this category has none.
            var box = Ui.Number(amounts.TryGetValue(c.id, out var v) ? (double)v : null);
            boxes.Add((c.id, box));
            line(c.path, box);
        }
        var message = Ui.Text(string.Empty, 13, foreground: Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(form);
        panel.Children.Add(Ui.Text("各分类额度（留空表示不设）", 14, true));
        panel.Children.Add(rows.Count == 0 ? Ui.Secondary("还没有支出分类，先在「收支项目」里添加。", 13) : grid);
        var wrap = new StackPanel { Spacing = 8, Width = 460 };
        wrap.Children.Add(Ui.DialogScroll(panel, root));
        wrap.Children.Add(message);
        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = existing is null ? "新建预算" : "编辑预算",
            Content = wrap,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral holds the dialog open while the async checks and save run; finally
            // completes it on every path through the handler.
            var deferral = e.GetDeferral();
            try
            {
                // Each failed check sets the message and cancels the close, so the dialog stays
                // open with the input intact.
                if (name.Text.Trim().Length == 0) { message.Text = "请填写预算名称。"; e.Cancel = true; return; }
                if (others.Contains(name.Text.Trim())) { message.Text = $"已经有叫「{name.Text.Trim()}」的预算了，换个名称。"; e.Cancel = true; return; }
                if (boxes.Any(b => Ui.Value(b.box) < 0)) { message.Text = "额度不能为负。"; e.Cancel = true; return; }
                var period = ((Option)span.SelectedItem).Value;
                var body = new JsonObject
                {
                    ["name"] = name.Text.Trim(),
                    ["period"] = period,
                    ["items"] = new JsonArray([.. boxes.Where(b => Ui.Value(b.box) > 0).Select(b => (JsonNode)new JsonObject { ["category"] = b.id, ["amount"] = Ui.Value(b.box) })]),
                };
                if (period == "custom")
                {
                    // An empty picker falls back to today's date.
                    var fr = (from.Date ?? DateTimeOffset.Now).Date;
                    var until = (to.Date ?? DateTimeOffset.Now).Date;
                    if (until < fr) { message.Text = "结束日期不能早于开始日期。"; e.Cancel = true; return; }
                    body["from"] = Periods.Day(fr);
                    body["to"] = Periods.Day(until);
                }
                // The id is sent only when editing, which is what marks the request as a change to
                // an existing budget.
                if (existing is not null) body["id"] = Ui.Str(existing["id"]);
                await engine.Call("save_budget", body);
            }
            catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // True only when the primary button closed the dialog, which happens only after
        // save_budget returned without error.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
