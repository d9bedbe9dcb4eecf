/*
 * Builds a month-view finance calendar page: a grid of day cells sits beside a detail panel for
 * the selected day. Each cell shows a Gregorian day with a Chinese lunar, festival or solar-term
 * label, plus daily income, expense and colored event dots. Page keeps the shown month, the
 * selected day and the fetched day records in locals that its nested functions share. Show fetches
 * the month through engine.Call("calendar"), rebuilds the grid and then calls ShowDetail, which
 * lists that day's events and fetches its transactions through find_transactions. Buttons and cell
 * taps only change the month or selection and then rerun Show or ShowDetail.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Zalvavio;

internal static class FinanceCalendar
{
    /// <summary>
    /// Purple tints credit-card events and fixed Gregorian holiday labels; Teal tints loan events
    /// and solar-term labels.
    /// </summary>
    private static readonly Windows.UI.Color Purple = Windows.UI.Color.FromArgb(255, 139, 63, 184);
    private static readonly Windows.UI.Color Teal = Windows.UI.Color.FromArgb(255, 15, 138, 95);

    // Chinese lunar calendar via .NET's ChineseLunisolarCalendar; outside its supported range
    // no lunar text is shown.
    private static readonly ChineseLunisolarCalendar Lunar = new();
    /// <summary>
    /// Indexed by lunar month minus one, after LunarDate has folded the leap month into its
    /// neighbour, so twelve entries are enough.
    /// </summary>
    private static readonly string[] MonthNames =
    {
        "正月", "二月", "三月", "四月", "五月", "六月", "七月", "八月", "九月", "十月", "冬月", "腊月",
    };
    /// <summary>
    /// Indexed by lunar day minus one; thirty entries because a lunar month has 29 or 30 days.
    /// </summary>
    private static readonly string[] DayNames =
    {
        "初一", "初二", "初三", "初四", "初五", "初六", "初七", "初八", "初九", "初十",
        "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十",
        "廿一", "廿二", "廿三", "廿四", "廿五", "廿六", "廿七", "廿八", "廿九", "三十",
    };
    /// <summary>
    /// Two terms per Gregorian month starting from January, so the terms of month m sit at indices
    /// 2(m−1) and 2(m−1)+1.
    /// </summary>
    private static readonly string[] Terms =
    {
        "小寒", "大寒", "立春", "雨水", "惊蛰", "春分", "清明", "谷雨",
        "立夏", "小满", "芒种", "夏至", "小暑", "大暑", "立秋", "处暑",
        "白露", "秋分", "寒露", "霜降", "立冬", "小雪", "大雪", "冬至",
    };
    /// <summary>
    /// One constant Cₙ per entry of Terms, in the same order, for the formula in SolarTerm.
    /// </summary>
    private static readonly double[] TermC =
    {
        5.4055, 20.12, 3.87, 18.73, 5.63, 20.646, 4.81, 20.1,
        5.52, 21.04, 5.678, 21.37, 7.108, 22.83, 7.5, 23.13,
        7.646, 23.042, 8.318, 23.438, 7.438, 22.36, 7.18, 21.94,
    };

    /// <summary>财务日历：每天一格，标日收入/支出与当日要办的事（计划、还款日、借贷、账单日）。</summary>
    public static async Task<Microsoft.UI.Xaml.UIElement> Page(Engine engine, DataPages.StatusSetter status)
    {
        // Always the first of a month; the buttons move it with AddMonths and Show lays out the
        // grid from it.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Show resets this to the 1st of the shown month whenever a month change leaves it outside
        // that month.
        var selected = DateTime.Today;

        var title = Ui.Text("", 16, true);
        title.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        title.MinWidth = 110;
        title.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        var prev = new Microsoft.UI.Xaml.Controls.Button { Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE76B", FontSize = 12 } };
        var next = new Microsoft.UI.Xaml.Controls.Button { Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE76C", FontSize = 12 } };
        var today = new Microsoft.UI.Xaml.Controls.Button { Content = "今天" };

        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 0, RowSpacing = 0 };
        var detail = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        var days = new Dictionary<string, JsonNode>();                 // day → {income, expense, events}
        // Cells of the current grid by date, so Restyle can move the selection border without
        // rebuilding; cleared and refilled by every Show.
        var cells = new Dictionary<DateTime, Microsoft.UI.Xaml.Controls.Border>();
        // Overwritten from each calendar reply's base_currency and read by ShowDetail for day
        // totals and for events that carry no currency of their own.
        string currency = "CNY";
        // Each Show and ShowDetail takes a number; a reply that is no longer the latest is dropped.
        int shows = 0, details = 0;
        // The month changes before the reload starts, and Show then moves the selection to the 1st
        // if it falls outside the new month.
        prev.Click += async (_, _) => { month = month.AddMonths(-1); await Show(); };
        next.Click += async (_, _) => { month = month.AddMonths(1); await Show(); };
        // Sets both month and selection, so Show keeps today selected instead of falling back to
        // the 1st.
        today.Click += async (_, _) =>
        {
            month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            selected = DateTime.Today;
            await Show();
        };

        // Only borders change: the selected day gets a 2-wide accent border, every other cell goes
        // back to the 0.5 card stroke that Cell gave it.
        void Restyle()
        {
            foreach (var (day, border) in cells)
            {
                var isSelected = day == selected;
                border.BorderBrush = isSelected ? Ui.Res("AccentFillColorDefaultBrush")
                    : Ui.Res("CardStrokeColorDefaultBrush");
                border.BorderThickness = new Microsoft.UI.Xaml.Thickness(isSelected ? 2 : 0.5);
            }
        }

        // Works in two phases: the header, totals and events come at once from the cached days
        // entry, then transactions from find_transactions are appended only if no newer ShowDetail
        // started during the await.
        async Task ShowDetail()
        {
            Restyle();
            var detailCall = ++details;
            // The panel is cleared after the call number is taken, so a newer call wipes whatever
            // an older call added before its await.
            detail.Children.Clear();
            var key = Periods.Day(selected);
            detail.Children.Add(Ui.Text($"{selected:yyyy年M月d日} {Week(selected)}", 16, true));
            detail.Children.Add(Ui.Secondary("农历" + LunarFull(selected), 12));
            var info = days.GetValueOrDefault(key);
            // The totals row appears only when income or expense is nonzero; a day with only
            // events skips it.
            if (info is not null && (Ui.Num(info["income"]) != 0 || Ui.Num(info["expense"]) != 0))
            {
                detail.Children.Add(Ui.Row(new[] { Ui.Star(1), Ui.Star(1) },
                    Ui.Text("收入 " + Ui.Money(Ui.Num(info["income"]), currency), 13, false, Ui.Solid(Ui.Green)),
                    Ui.Text("支出 " + Ui.Money(Ui.Num(info["expense"]), currency), 13, false, Ui.Solid(Ui.Red))));
            }
            foreach (var eventNode in info?["events"]?.AsArray() ?? [])
            {
                var (label, tone) = EventLabel(eventNode);
                // An event's own currency is used when present, otherwise the page's base
                // currency; a full-width space separates amount from title.
                var amount = eventNode?["amount"] is null ? "" : "　" + Ui.Money(Ui.Num(eventNode["amount"]),
                    Ui.Str(eventNode["currency"]) is { Length: > 0 } c ? c : currency);
                var eventText = Ui.Text($"{label}　{Ui.Str(eventNode!["title"])}{amount}",
                    13, false, Ui.Solid(tone));
                eventText.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
                detail.Children.Add(eventText);
            }

            // from and to are the same day key, so the query covers only the selected day, capped
            // at 100 items.
            var trans = await engine.Call("find_transactions", new JsonObject { ["from"] = key, ["to"] = key, ["limit"] = 100 });
            // Drops this reply when another day was picked or the month reloaded while waiting.
            if (detailCall != details) return;
            var items = trans?["items"]?.AsArray() ?? [];
            if (items.Count > 0)
            {
                detail.Children.Add(Ui.Text($"流水（{items.Count} 笔）", 14, true));
                foreach (var tx in items)
                {
                    var kind = Ui.Str(tx!["kind"]);
                    // Transfers read source → destination account; other kinds show the category
                    // path with " › " turned into "/", or the kind's title when there is no
                    // category, followed by the account.
                    var line = kind == "transfer"
                        ? $"{Ui.Str(tx["account"])} → {Ui.Str(tx["to_account"])}"
                        : (Ui.Str(tx["category"]) is { Length: > 0 } category ? category.Replace(" › ", "/") : Ui.KindTitle(kind)) + " · " + Ui.Str(tx["account"]);
                    var entry = new Microsoft.UI.Xaml.Controls.StackPanel();
                    entry.Children.Add(Ui.Text(line, 13));
                    var noteText = Ui.Str(tx["note"]);
                    if (noteText is { Length: > 0 }) entry.Children.Add(Ui.Secondary(noteText, 12));
                    // Expense amounts are negated so they show with a minus sign; other kinds keep
                    // the stored sign, and each line uses the transaction's own currency.
                    detail.Children.Add(Ui.Row(new Microsoft.UI.Xaml.GridLength[] { Ui.Star(1), Microsoft.UI.Xaml.GridLength.Auto },
                        entry,
                        Ui.Text(Ui.Money(kind == "expense" ? -Ui.Num(tx["amount"]) : Ui.Num(tx["amount"]), Ui.Str(tx["currency"])),
                            13, false, Ui.Solid(Ui.KindColor(kind)))));
                }
            }
            else if ((info?["events"]?.AsArray().Count ?? 0) <= 0)
            {
                // Shown only when the day has neither transactions nor events, even if its cached
                // totals are nonzero.
                detail.Children.Add(Ui.Secondary("这天没有记录，也没有要办的事。", 12));
            }
        }

        // Reloads the whole month: fetches the calendar, rebuilds every cell, reports the month
        // summary through status and finally refreshes the detail panel.
        async Task Show()
        {
            // Set before the await so quick clicks show the target month immediately.
            title.Text = $"{month:yyyy年M月}";
            var show = ++shows;
            var calendar = await engine.Call("calendar", new JsonObject { ["month"] = $"{month:yyyy-MM}" });
            // A newer Show started while this one waited; that newer reply rebuilds the grid
            // instead.
            if (show != shows) return;
            currency = Ui.Str(calendar?["base_currency"]) is { Length: > 0 } baseCurrency ? baseCurrency : "CNY";
            days.Clear();
            // Lookups in Cell and ShowDetail use Periods.Day, so an entry is found only when its
            // date string equals that form.
            foreach (var day in calendar?["days"]?.AsArray() ?? [])
                days[Ui.Str(day!["date"])!] = day;

            // Row definitions are cleared too, because a month needs five or six week rows.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            cells.Clear();
            // Seven equal columns, Monday first, matching the header labels.
            for (var c = 0; c < 7; c++) grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Ui.Star(1) });
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
            var weekdays = new[] { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            for (var c = 0; c < 7; c++)
            {
                var header = new Microsoft.UI.Xaml.Controls.Border
                {
                    Background = Ui.Res("SubtleFillColorSecondaryBrush"),
                    Padding = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 6),
                    Child = Ui.Text(weekdays[c], 12, true),
                };
                (header.Child as Microsoft.UI.Xaml.Controls.TextBlock)!.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(header, c);
                grid.Children.Add(header);
            }

            // Rows from Monday of the week holding the 1st; a sixth week is only added
            // while it still starts inside the month.
            var start = month.AddDays(-(((int)month.DayOfWeek + 6) % 7));
            // The start date steps back (DayOfWeek + 6) % 7 days, which maps Monday to 0 and
            // Sunday to 6. These counters only take days inside the month.
            int incomeDays = 0, expenseDays = 0, eventCount = 0;
            for (var i = 0; i < 42; i++)
            {
                var d = start.AddDays(i);
                if (i % 7 == 0)
                {
                    // Index 35 opens the sixth row; when that date has left the month, five rows
                    // suffice. Example: a 31-day month whose 1st is a Sunday puts day 1 at index 6
                    // and day 30 at index 35, so the sixth row stays. Comparing month numbers
                    // alone is enough because the window never reaches another year's same month.
                    if (i >= 35 && d.Month != month.Month) break;
                    grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition
                    {
                        Height = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star),
                        MinHeight = 64,
                    });
                }
                var info = days.GetValueOrDefault(Periods.Day(d));
                var inMonth = d.Month == month.Month;
                if (inMonth && info is not null)
                {
                    if (Ui.Num(info["income"]) != 0) incomeDays++;
                    if (Ui.Num(info["expense"]) != 0) expenseDays++;
                    eventCount += info["events"]?.AsArray().Count ?? 0;
                }
                var cell = Cell(d, inMonth, info, currency);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(cell, i % 7);
                // Rows are offset by one because row 0 holds the weekday headers.
                Microsoft.UI.Xaml.Controls.Grid.SetRow(cell, i / 7 + 1);
                // Copies the loop date so each handler keeps its own day.
                var day = d;
                cell.Tapped += async (_, _) =>
                {
                    // Tapping a dimmed day from a neighbouring month switches to that month and
                    // selects the day; the full reload then runs ShowDetail.
                    if (day.Month != month.Month) { month = new DateTime(day.Year, day.Month, 1); selected = day; await Show(); }
                    else { selected = day; await ShowDetail(); }
                };
                cells[d] = cell;
                grid.Children.Add(cell);
            }
            // Runs after the grid is built, so when the selection lies in another month the 1st of
            // this month becomes selected before ShowDetail highlights it.
            if (selected.Month != month.Month || selected.Year != month.Year) selected = month;
            // Three summary entries: days with income, days with expense and the event count,
            // which is tinted orange only when nonzero.
            status(
                ("有收入", $"{incomeDays} 天", Ui.Green),
                ("有支出", $"{expenseDays} 天", Ui.Red),
                ("待办事项", eventCount.ToString(CultureInfo.InvariantCulture), eventCount > 0 ? Ui.Orange : null));
            await ShowDetail();
        }

        // Two columns and two rows let ApplyLayout place the detail card either beside or below
        // the calendar card.
        var body = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 16, RowSpacing = 16 };
        body.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Ui.Star(1) });
        body.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        body.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        body.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        body.Children.Add(Ui.Card(grid, 0));
        var detailCard = Ui.Card(detail, 16);
        body.Children.Add(detailCard);

        // A width of at least 900 gives the detail card a fixed 280-wide second column beside the
        // grid; narrower widths collapse that column to zero and move the card into the second row
        // under the grid.
        void ApplyLayout(double width)
        {
            var wide = width >= 900;
            body.ColumnDefinitions[1].Width = wide ? new Microsoft.UI.Xaml.GridLength(280) : new Microsoft.UI.Xaml.GridLength(0);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(detailCard, wide ? 1 : 0);
            Microsoft.UI.Xaml.Controls.Grid.SetRow(detailCard, wide ? 0 : 1);
            detailCard.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        }

        var scroll = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = body, HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled };
        // Layout follows the ScrollViewer's width; horizontal scrolling is off, so that width is
        // the viewport's.
        scroll.SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);

        var controls = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        foreach (var element in new Microsoft.UI.Xaml.UIElement[] { prev, title, next, today }) controls.Children.Add(element);
        var note = Ui.Secondary("绿色为收入、红色为支出（本位币）；橙色是计划，紫色是信用卡，青色是借贷。点一天看当天的流水。", 12);
        note.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
        var first = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10, Margin = new Microsoft.UI.Xaml.Thickness(28, 18, 28, 10) };
        first.Children.Add(Ui.Text("财务日历", Ui.TitleSize, true));
        first.Children.Add(controls);
        first.Children.Add(note);

        var page = new Microsoft.UI.Xaml.Controls.Grid();
        page.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        page.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Ui.Star(1) });
        body.Margin = new Microsoft.UI.Xaml.Thickness(28, 0, 28, 24);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(scroll, 1);
        page.Children.Add(first);
        page.Children.Add(scroll);
        // Awaited so the grid and detail panel are filled before the page is returned.
        await Show();
        return page;
    }

    // --- a day cell: solar day + lunar festival/term/day, with amounts and event dots when there is activity ---

    private static Microsoft.UI.Xaml.Controls.Border Cell(DateTime d, bool inMonth, JsonNode? info, string currency)
    {
        // Short keeps amounts narrow: 12345 becomes 1.2万 (one decimal of 1.2345), while 9876
        // becomes 9,876.
        var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 1 };
        string Short(decimal m) => m >= 10_000
            ? (m / 10_000).ToString("0.#", CultureInfo.InvariantCulture) + "万"
            : m.ToString("#,##0", CultureInfo.InvariantCulture);
        // A null color from LunarLabel means a plain lunar day, drawn in the secondary text brush.
        var (lunarLabel, lunarColor) = LunarLabel(d);
        var header = Ui.Row(new Microsoft.UI.Xaml.GridLength[] { Ui.Star(1), Microsoft.UI.Xaml.GridLength.Auto },
            Ui.Text(lunarLabel, 11, false, lunarColor is { } lc ? Ui.Solid(lc) : Ui.Res("TextFillColorSecondaryBrush")),
            Ui.Text(d.Day.ToString(CultureInfo.InvariantCulture), 15, true,
                d == DateTime.Today ? Ui.Res("AccentTextFillColorPrimaryBrush") : null));
        stack.Children.Add(header);

        if (info is not null)
        {
            var income = Ui.Num(info["income"]);
            var expense = Ui.Num(info["expense"]);
            if (income != 0) stack.Children.Add(Ui.Right(Ui.Text("+" + Short(income), 11, false, Ui.Solid(Ui.Green))));
            if (expense != 0) stack.Children.Add(Ui.Right(Ui.Text("−" + Short(expense), 11, false, Ui.Solid(Ui.Red))));
            var dots = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 3,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            };
            // Dot colors come from EventLabel, so they match the tone of each event's line in the
            // detail panel.
            foreach (var e in info["events"]?.AsArray() ?? [])
            {
                var (_, color) = EventLabel(e);
                dots.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = Ui.Solid(color) });
            }
            if (dots.Children.Count > 0) stack.Children.Add(dots);
        }

        // Brush and thickness here are the unselected look that Restyle later overrides for the
        // selected cell; days outside the month are dimmed to 0.4 opacity.
        var border = new Microsoft.UI.Xaml.Controls.Border
        {
            Child = stack,
            Padding = new Microsoft.UI.Xaml.Thickness(6, 4, 6, 4),
            MinHeight = 64,
            Background = d == DateTime.Today ? Ui.Res("SubtleFillColorSecondaryBrush")
                : Ui.Solid(Microsoft.UI.Colors.Transparent),
            BorderBrush = Ui.Res("CardStrokeColorDefaultBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0.5),
            Opacity = inMonth ? 1 : 0.4,
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(border,
            $"{d:yyyy年M月d日} {Week(d)}\n农历{LunarFull(d)}");
        return border;
    }

    // --- presentation -------------------------------------------------

    private static (string Label, Windows.UI.Color Tone) EventLabel(JsonNode? e) => Ui.Str(e!["type"]) switch
    {
        "plan" => (e["overdue"]?.GetValue<bool>() == true ? "计划（已到期）" : "计划", Ui.Orange),
        "card_statement" => ("账单日", Purple),
        "card_due" => ("还款日", Purple),
        "loan" => (e["paid"]?.GetValue<bool>() == true ? "借贷（已还）" : "借贷", Teal),
        _ => ("", Ui.Accent),
    };

    /// <summary>
    /// DayOfWeek counts Sunday as 0, which is why the string starts with 日.
    /// </summary>
    private static string Week(DateTime d) => "星期" + "日一二三四五六"[(int)d.DayOfWeek];

    // Lunar year/month/day via .NET's lunisolar calendar; from the leap month on, month numbers
    // shift down by one so the leap month shares the number of the month before it.
    internal static (int Month, bool Leap, int Day, int Year)? LunarDate(DateTime d)
    {
        // Dates outside the calendar's supported range give null, which callers turn into empty
        // lunar text.
        if (d < Lunar.MinSupportedDateTime || d > Lunar.MaxSupportedDateTime) return null;
        var year = Lunar.GetYear(d);
        var month = Lunar.GetMonth(d);
        var day = Lunar.GetDayOfMonth(d);
        // GetLeapMonth gives the leap month's position among the year's 13 months, or 0 when there
        // is none. Example: with leap 5, GetMonth 5 is the leap fourth month and yields (4, true),
        // while GetMonth 6 becomes 5.
        var leap = Lunar.GetLeapMonth(year);
        var isLeap = leap > 0 && month == leap;
        if (leap > 0 && month >= leap) month--;
        return (month, isLeap, day, year);
    }

    private static string LunarFull(DateTime d)
    {
        // Unsupported dates give empty text.
        if (LunarDate(d) is not var (month, leap, day, year)) return "";
        const string Gan = "甲乙丙丁戊己庚辛壬癸";
        const string Zhi = "子丑寅卯辰巳午未申酉戌亥";
        const string Animal = "鼠牛虎兔龙蛇马羊猴鸡狗猪";
        // Sexagenary index counted from year 4, with +60 keeping the remainder non-negative.
        // Example: 2024 gives 40, so stem 40 % 10 = 0 and branch 40 % 12 = 4, which reads 甲辰 and
        // 龙.
        var sixty = ((year - 4) % 60 + 60) % 60;
        return $"{Gan[sixty % 10]}{Zhi[sixty % 12]}年({Animal[sixty % 12]}){(leap ? "闰" : "")}{MonthNames[month - 1]}{DayNames[day - 1]}";
    }

    private static (string Label, Windows.UI.Color? Color) LunarLabel(DateTime d)
    {
        // Fixed Gregorian holidays by month and day; they show only when no lunar festival falls
        // on the same date.
        var solar = (d.Month, d.Day) switch
        {
            (1, 1) => "元旦", (2, 14) => "情人", (3, 8) => "妇女", (3, 12) => "植树",
            (5, 1) => "劳动", (5, 4) => "青年", (6, 1) => "儿童", (7, 1) => "建党",
            (8, 1) => "建军", (9, 10) => "教师", (10, 1) => "国庆", (12, 25) => "圣诞",
            _ => null,
        };
        var ld = LunarDate(d);
        string? festival = null;
        // Leap months are skipped, so a leap month never shows a lunar festival.
        if (ld is { Leap: false } and var (lm, _, lday, _))
        {
            festival = (lm, lday) switch
            {
                (1, 1) => "春节", (1, 15) => "元宵", (2, 2) => "龙抬头", (5, 5) => "端午",
                (7, 7) => "七夕", (7, 15) => "中元", (8, 15) => "中秋", (9, 9) => "重阳",
                (12, 8) => "腊八", _ => null,
            };
            // New Year's Eve is found by checking that the next day is lunar 1/1, which works
            // whether the last month has 29 or 30 days.
            if (lm == 12 && LunarDate(d.AddDays(1)) is { Month: 1, Leap: false, Day: 1 }) festival = "除夕";
        }
        // Priority order: lunar festival in red, then Gregorian holiday in purple, then solar term
        // in teal, then the plain lunar day with no color.
        if (festival is not null) return (festival, Ui.Red);
        if (solar is not null) return (solar, Purple);
        if (SolarTerm(d) is { } term) return (term, Teal);
        // The first day of a lunar month shows the month name, prefixed 闰 when it is a leap month;
        // other days show the day name, and unsupported dates give an empty label.
        return ld is var (m, _, dy, _)
            ? (dy == 1 ? (ld.Value.Leap ? "闰" : "") + MonthNames[m - 1] : DayNames[dy - 1], null)
            : ("", null);
    }

    /// <summary>节气: the two terms of the month, day = ⌊0.2422·Y + Cₙ⌋ − ⌊L/4⌋
    /// (Y = last two digits of the year, L = Y − 1 for 小寒 to 雨水, else Y); only for 2001–2099.</summary>
    internal static string? SolarTerm(DateTime d)
    {
        // Outside 2001–2099 the two-digit year and the constants don't apply, so no term is
        // reported.
        if (d.Year is < 2001 or > 2099) return null;
        var yr = d.Year % 100;
        // Only the two terms of d's own Gregorian month are tested; March, for instance, tests
        // indices 4 and 5.
        for (var i = (d.Month - 1) * 2; i <= (d.Month - 1) * 2 + 1; i++)
        {
            var shifted = i < 4 ? yr - 1 : yr;
            // Example: 6 Jan 2024, i = 0, Y = 24: ⌊24·0.2422 + 5.4055⌋ = ⌊11.2183⌋ = 11; L = 23
            // gives ⌊23/4⌋ = 5; 11 − 5 = 6, so 小寒 matches day 6.
            if ((int)Math.Floor(yr * 0.2422 + TermC[i]) - (int)Math.Floor(shifted / 4.0) == d.Day)
                return Terms[i];
        }
        return null;
    }
}
