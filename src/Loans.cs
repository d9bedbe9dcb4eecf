/*
 * Builds the loans page and its dialogs on top of an engine that answers named calls with JSON.
 * Page fetches list_loans, using the static showClosed flag, then sums active balances and this
 * month's due payments into three metrics and renders one card per loan through Row, grouped into
 * borrowed and lent. A card's button, menu and double tap lead to Repay, Detail, Edit, closing or
 * reopening, and deleting, and each of these sends engine calls. When one of them returns true,
 * the caller's changed callback is awaited so the page can be rebuilt. Edit also asks
 * loan_schedule for a live preview while fields change, and action errors go to Fail.
 */
namespace Zalvavio;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Globalization;
using System.Text.Json.Nodes;
using Windows.UI;
using static MasterData;
using static Periods;

/// <summary>
/// Loans: ordinary and interest-bearing borrowings (debts owed) and loans
/// (money lent out). Each loan balance is its own account of kind payable or
/// receivable, so the balances and net worth follow on their own. A plan
/// describes each due date.
/// </summary>
static class Loans
{
    /// <summary>
    /// Pairs the text a user sees with the code sent to the engine. Because ToString returns Title,
    /// a ComboBox fed Options displays the titles, and handlers cast SelectedItem back to Option to
    /// read Value.
    /// </summary>
    private record Option(string Title, string Value)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Method codes sent as "method". Edit matches a loan's method_code against Value and falls
    /// back to the first entry when nothing matches; "flexible" hides both term and frequency, and
    /// "bullet" hides frequency only.
    /// </summary>
    private static readonly Option[] Methods =
    [
        new("等额本息", "equalInstallment"),
        new("等额本金", "equalPrincipal"),
        new("先息后本", "interestOnly"),
        new("到期一次还本付息", "bullet"),
        new("自由还款", "flexible"),
    ];

    /// <summary>
    /// "year" makes TermMonths multiply the number box by 12, and the value is also sent as
    /// term_unit so that a later edit can show the term in years again.
    /// </summary>
    private static readonly Option[] Units =
    [
        new("月", "month"),
        new("年", "year"),
    ];

    /// <summary>
    /// Edit selects the yearly entry only when the stored frequency is exactly "yearly"; any other
    /// or missing value shows monthly.
    /// </summary>
    private static readonly Option[] Frequencies =
    [
        new("每月", "monthly"),
        new("每年", "yearly"),
    ];

    // Accounts that may fund a loan: anything holding cash you can hand over.
    private static readonly string[] CashKinds =
        ["cash", "debitCard", "creditCard", "deposit", "stored", "moneyFund"];

    /// <summary>Whether closed loans show too. Kept between visits.</summary>
    private static bool showClosed;

    /// <summary>
    /// A right-aligned cell for the plan table; head switches it to the secondary text style.
    /// </summary>
    static TextBlock Num(string s, bool head = false) =>
        Ui.Right(head ? Ui.Secondary(s) : Ui.Text(s));

    /// <summary>A value ready to type into an amount box, without a comma or
    /// a currency sign. Empty when there is nothing there.</summary>
    internal static string RawMoney(JsonNode? n) =>
        n is null ? "" : Ui.Num(n).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The reading of a repayment amount box; negative when it will
    /// not read, so the caller can say so.</summary>
    internal static decimal Amount(TextBox t) =>
        Ui.TryAmount(t.Text, out var n) ? n : -1m;
    /// <summary>
    /// Rebuilds the whole page on each call and expects changed to call it again. Because the
    /// checkbox state lives in the static showClosed, a rebuild keeps it.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine, Func<Task> changed)
    {
        Button add = new() { Content = "新建借贷", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        // Edit with no existing loan creates one; changed is awaited only when the dialog saved,
        // so a cancelled dialog causes no reload.
        add.Click += async (_, _) =>
        {
            try
            {
                if (await Edit(engine, add.XamlRoot, null)) await changed();
            }
            catch (Exception e)
            {
                await Fail(add.XamlRoot, e);
            }
        };
        CheckBox closed = new() { Content = "显示已结清", IsChecked = showClosed };
        closed.Click += async (_, _) =>
        {
            // The flag is set before changed runs, so the rebuild asks list_loans with the new
            // include_closed value.
            showClosed = closed.IsChecked == true;
            await changed();
        };
        StackPanel panel = Ui.Staggered(new StackPanel { Spacing = 18 });
        try
        {
            // A reply without a "loans" array gives an empty list. The non-null Select turns the
            // array's nullable items into plain nodes for the filters below.
            List<JsonNode> loans = (await engine.Call("list_loans",
                    new JsonObject { ["include_closed"] = showClosed }))?["loans"]?.AsArray()
                .Select(l => l!).ToList() ?? [];
            // A loan whose closed field is missing or false counts as active.
            List<JsonNode> active = loans.Where(l => l["closed"]?.GetValue<bool>() != true).ToList();
            // The two groups are taken from every listed loan, so closed loans get rows when they
            // are shown. The metrics above, by contrast, use only active loans.
            List<JsonNode> borrowed = loans.Where(l => Ui.Str(l["direction"]) == "borrowed").ToList();
            List<JsonNode> lent = loans.Where(l => Ui.Str(l["direction"]) == "lent").ToList();
            DateTime today = DateTime.Today;
            // A due date counts when it falls in today's calendar year and month, whether earlier
            // or later in the month. A missing or unparsable next_due_date drops the loan from
            // this count.
            List<JsonNode> dueThisMonth = active.Where(l =>
                DateTime.TryParse(Ui.Str(l["next_due_date"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime due)
                && due.Year == today.Year && due.Month == today.Month).ToList();

            // The first two metrics sum outstanding over active loans of each direction. The third
            // sums next_payment over the loans due this month, and its note gives their count; for
            // example, two loans with next payments of 1,000 and 500 show 1,500 and a count of 2.
            panel.Children.Add(Ui.CardRow(
                Ui.MetricColored("借入未还", active.Where(l => Ui.Str(l["direction"]) == "borrowed").Sum(l => Ui.Num(l["outstanding"])), Ui.Red),
                Ui.MetricColored("借出未收", active.Where(l => Ui.Str(l["direction"]) == "lent").Sum(l => Ui.Num(l["outstanding"])), Ui.Green),
                Ui.MetricColored("本月到期", dueThisMonth.Sum(l => Ui.Num(l["next_payment"])), Ui.Orange,
                    note: $"{dueThisMonth.Count} 笔")));

            StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Spacing = 16 };
            toolbar.Children.Add(add);
            toolbar.Children.Add(closed);
            panel.Children.Add(toolbar);

            // The empty-state card appears only when the list is empty; the toolbar stays so a
            // first loan can still be added.
            if (loans.Count == 0)
                panel.Children.Add(Ui.Card(Ui.Secondary(
                    "还没有借贷。点「新建借贷」记下房贷、信用借款或借给别人的钱，这里会显示还款进度和下一期。", 13), 16));

            // Borrowed comes before lent, and a section is added only when its group has at least
            // one loan.
            foreach ((string title, List<JsonNode> group) in
                     new[] { ("借入", borrowed), ("借出", lent) }.Where(g => g.Item2.Count > 0))
            {
                StackPanel section = new() { Spacing = 8 };
                section.Children.Add(Ui.Text(title, 16, true));
                foreach (JsonNode l in group) section.Children.Add(Row(engine, l, changed));
                panel.Children.Add(section);
            }
        }
        catch (Exception e)
        {
            // A failed call or parse ends the build here. Whatever was already added, such as the
            // metrics and toolbar, stays above the message.
            panel.Children.Add(Ui.Text("出错了：" + e.Message, 14, false, Ui.Solid(Ui.Red)));
        }
        // Disabling the horizontal scroll bar keeps the content at the viewer's width, so cards
        // and wrapped text fit the window.
        return new ScrollViewer
        {
            Content = panel,
            Padding = new Thickness(28, 0, 28, 28),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>One loan: who, terms, what is outstanding, and the actions.</summary>
    static Border Row(Engine engine, JsonNode l, Func<Task> changed)
    {
        bool borrowed = Ui.Str(l["direction"]) == "borrowed";
        // A missing closed field reads as open.
        bool closed = l["closed"]?.GetValue<bool>() ?? false;
        decimal principal = Ui.Num(l["principal"]);
        decimal outstanding = Ui.Num(l["outstanding"]);

        StackPanel text = new() { Spacing = 4 };
        var title = Ui.Text(Ui.Str(l["name"]) + (closed ? "（已结清）" : ""), 15, true);
        title.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(title);
        string party = l["counterparty"] is null ? "" : Ui.Str(l["counterparty"]) + " · ";
        var meta = Ui.Secondary($"{party}{Ui.Str(l["method"])} · 年利率 {Ui.Num(l["annual_rate_percent"]):0.##}% · {Ui.Str(l["term"])} · 本金 {Ui.Money(principal)}");
        meta.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(meta);
        // Shows repaid progress as (principal − outstanding) / principal. For example, a principal
        // of 10,000 with 2,500 outstanding fills 0.75 of the bar. A closed loan shows a full bar,
        // and a zero principal shows an empty one instead of dividing by zero.
        text.Children.Add(Ui.Bar(closed ? 1 : principal > 0 ? (double)((principal - outstanding) / principal) : 0,
            borrowed ? Ui.Orange : Ui.Green));

        StackPanel right = new() { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(Ui.Right(Ui.Secondary(borrowed ? "剩余应还" : "剩余应收")));
        right.Children.Add(Ui.Right(Ui.Text(Ui.Money(outstanding), 18, true)));
        // The next-installment line appears only for an open loan that has a next due date.
        if (l["next_due_date"] is not null && !closed)
            right.Children.Add(Ui.Right(Ui.Secondary(
                $"第 {Ui.Num(l["next_period"])} 期 {Ui.Str(l["next_due_date"])} · {Ui.Money(Ui.Num(l["next_payment"]))}")));

        Border card = Ui.Hover(Ui.Card(new Grid()));
        Button action = new() { Content = borrowed ? "还款" : "收款", VerticalAlignment = VerticalAlignment.Center };
        // Closed loans cannot take a repayment from the card; Detail disables its repay button the
        // same way.
        action.IsEnabled = !closed;
        action.Click += async (_, _) =>
        {
            try
            {
                if (await Repay(engine, l, action.XamlRoot)) await changed();
            }
            catch (Exception e)
            {
                await Fail(card.XamlRoot, e);
            }
        };

        // The "more" button opens a menu holding the less frequent actions.
        MenuFlyout menu = new();
        // Wraps each menu action the same way: run gets the card's XamlRoot at click time, a true
        // result triggers changed, and any exception goes to Fail instead of escaping the event
        // handler.
        void MenuItem(string text, Func<XamlRoot, Task<bool>> run)
        {
            MenuFlyoutItem item = new() { Text = text };
            item.Click += async (_, _) =>
            {
                try
                {
                    if (await run(card.XamlRoot)) await changed();
                }
                catch (Exception e)
                {
                    await Fail(card.XamlRoot, e);
                }
            };
            menu.Items.Add(item);
        }
        MenuItem("详情与还款计划…", root => Detail(engine, l, root));
        MenuItem("编辑…", root => Edit(engine, root, existing: l));
        // Sends the opposite of the closed state this row was built with. It always returns true,
        // so the page reloads and the label flips.
        MenuItem(closed ? "重新打开" : "标记结清", async _ =>
        {
            await engine.Call("set_loan_closed",
                new JsonObject { ["loan"] = Ui.Str(l["id"]), ["closed"] = !closed });
            return true;
        });
        menu.Items.Add(new MenuFlyoutSeparator());
        // Returning false when the user declines skips the reload. The confirmation text states
        // that only the loan and its plan go away, while its account and recorded transactions
        // stay.
        MenuItem("删除…", async root =>
        {
            if (!await Confirm(root, "删除借贷", $"删除借贷「{Ui.Str(l["name"])}」？只删除借贷本身和还款计划；对应的账户和已记的流水会保留。"))
                return false;
            await engine.Call("delete_loan", new JsonObject { ["loan"] = Ui.Str(l["id"]) });
            return true;
        });
        Button more = new()
        {
            Content = new SymbolIcon(Symbol.More),
            Flyout = menu,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(more, "详情、编辑、结清、删除");
        // The columns are the stretching text, a fixed 230-pixel amount column, the action button
        // and the more button.
        Grid grid = Ui.Row([Ui.Star(), Ui.Px(230), GridLength.Auto, GridLength.Auto], [text, right, action, more]);
        // A transparent brush rather than none makes the empty parts of the grid take pointer
        // input, so right click and double tap work anywhere on the row.
        grid.Background = Ui.Solid(Colors.Transparent);
        // Right click opens the same menu; double click opens the details.
        grid.ContextFlyout = menu;
        // Detail returns true only when a repayment was saved from it, and only then does the page
        // reload.
        grid.DoubleTapped += async (_, _) =>
        {
            try
            {
                if (await Detail(engine, l, card.XamlRoot)) await changed();
            }
            catch (Exception e)
            {
                await Fail(card.XamlRoot, e);
            }
        };
        card.Child = grid;
        return card;
    }

    /// <summary>New or edit a loan. Creating one can make its balance
    /// account too; a draft seeds the fields of a new loan. True when
    /// saved.</summary>
    public static async Task<bool> Edit(Engine engine, XamlRoot root, JsonNode? existing, JsonNode? draft = null)
    {
        // Hidden accounts are left out. The account and people lists are read once, before the
        // dialog opens, and stay fixed while it is shown.
        List<JsonNode> accounts = ((await engine.Call("list_accounts", null))?["accounts"]?.AsArray() ?? new JsonArray())
            .Where(a => a?["hidden"]?.GetValue<bool>() != true).Select(a => a!).ToList();
        JsonArray peopleArray = (await engine.Call("list_people", null))?["people"]?.AsArray()
                                ?? new JsonArray();
        List<string> people = peopleArray.Select(p => Ui.Str(p!["name"])).ToList();

        // The draft, when there is no loan yet, carries the same keys as one.
        JsonNode? seed = existing ?? draft;

        // Direction can be chosen only for a new loan. Only an existing loan's direction is used
        // for the first selection, so a draft always starts as borrowed.
        Option[] directions = [new("借入", "borrowed"), new("借出", "lent")];
        ComboBox direction = new() { Width = 300, IsEnabled = existing is null };
        direction.ItemsSource = directions;
        direction.SelectedItem = directions.FirstOrDefault(d => d.Value == Ui.Str(existing?["direction"])) ?? directions[0];
        // Name, principal, rate, method and term come from the seed, whether that is an existing
        // loan or a draft. Counterparty, start date, frequency, reminder and note are filled only
        // from an existing loan.
        TextBox name = new() { Width = 300, PlaceholderText = "如：房贷、借呗、借给小王", Text = Ui.Str(seed?["name"]) };
        AutoSuggestBox counterparty = new()
        {
            Width = 300,
            PlaceholderText = "可选；输入新名称会自动添加",
            Text = existing?["counterparty"] is null ? "" : Ui.Str(existing["counterparty"]),
        };
        // Typing suggests the people already kept; a new name is added by
        // the server on save.
        counterparty.TextChanged += (box, e) =>
        {
            // Only typing refreshes suggestions. Picking a suggestion changes the text in code,
            // and that change should not query again.
            if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            string q = box.Text.Trim();
            // Suggestions are names that contain the typed text, ignoring case, capped at 12. An
            // empty box clears them.
            box.ItemsSource = q.Length == 0
                ? null
                : people.Where(p => p.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(12).ToList();
        };
        NumberBox principal = Ui.Number(seed is null ? null : (double)Ui.Num(seed["principal"]), 2, 300);
        NumberBox rate = Ui.Number(seed is null ? null : (double)Ui.Num(seed["annual_rate_percent"]), 2, 300);
        // An unparsable or missing start date falls back to today.
        CalendarDatePicker start = new()
        {
            Width = 300,
            Date = DateTime.TryParse(Ui.Str(existing?["start_date"]), CultureInfo.InvariantCulture, out DateTime s)
                ? s : DateTime.Today,
        };
        ComboBox method = new();
        method.Width = 300;
        method.ItemsSource = Methods;
        method.SelectedItem = Methods.FirstOrDefault(m => m.Value == Ui.Str(seed?["method_code"])) ?? Methods[0];
        // Term: a number plus a unit, stored as whole months.
        int months = seed is null ? 12 : (int)Ui.Num(seed["term_months"]);
        // Years are shown only when the stored unit is year and the months divide evenly. For
        // example, 36 months stored as years shows 3 years, while 30 months shows 30 months; a new
        // loan starts at 12 months.
        bool years = Ui.Str(seed?["term_unit"]) == "year" && months % 12 == 0;
        NumberBox termValue = Ui.Number(years ? months / 12 : months, 0, 120);
        ComboBox termUnit = new();
        termUnit.ItemsSource = Units;
        termUnit.SelectedItem = years ? Units[1] : Units[0];
        termUnit.MinWidth = 80;
        StackPanel term = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        term.Children.Add(termValue);
        term.Children.Add(termUnit);
        ComboBox frequency = new();
        frequency.Width = 300;
        frequency.ItemsSource = Frequencies;
        frequency.SelectedItem = Ui.Str(existing?["frequency"]) == "yearly" ? Frequencies[1] : Frequencies[0];
        // The reminder is limited to 0–30 days, and a new loan starts at 3.
        NumberBox remind = new()
        {
            Width = 140,
            Minimum = 0,
            Maximum = 30,
            Value = existing is null ? 3 : (double)Ui.Num(existing["remind_days_before"]),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
        };
        TextBox note = new() { Width = 300, Text = Ui.Str(existing?["note"]) };
        TextBlock preview = Ui.Secondary("");
        preview.TextWrapping = TextWrapping.Wrap;
        preview.Width = 300;

        // Linked balance account: the default makes one and draws the money
        // in from (or out to) a cash account; you can instead point at an
        // existing account of the right kind.
        ComboBox linked = new() { Width = 300 };
        TextBlock accountHint = Ui.Secondary("");
        accountHint.TextWrapping = TextWrapping.Wrap;
        accountHint.Width = 300;
        // Checked by default, so a new loan normally records the money moving through a cash
        // account.
        CheckBox disburse = new() { IsChecked = true };
        // These are the accounts that can send or receive the loan money, using the same kinds as
        // Repay but without Repay's hidden filter, which was already applied above.
        List<Option> cashAccounts = accounts
            .Where(a => CashKinds.Contains(Ui.Str(a["kind"])))
            .Select(a => new Option(Ui.Str(a["name"]), Ui.Str(a["id"]))).ToList();
        ComboBox cash = new() { Width = 300 };
        cash.ItemsSource = cashAccounts;
        // With no cash account, nothing is selected, and saving then asks the user to pick one or
        // uncheck disbursement.
        cash.SelectedIndex = cashAccounts.Count > 0 ? 0 : -1;
        // Optional: when there is no partial record, the outstanding balance stays all of the principal.
        NumberBox outstanding = Ui.Number(null, 2, 300);
        outstanding.PlaceholderText = "可不填：按全部本金";

        // Ticket counter for preview requests. Each Preview takes the next number, and an answer
        // is used only if no newer request was started after it.
        int asked = 0;

        bool Borrowed() => ((Option)direction.SelectedItem).Value == "borrowed";
        void FillLinked()
        {
            // A borrowed loan can link to payable, credit card or other accounts; a lent loan can
            // link to receivable or other accounts.
            string[] kinds = Borrowed() ? ["payable", "creditCard", "other"] : ["receivable", "other"];
            // The first entry's empty Value means "create a new account with the loan's name".
            // FillMethod and the save handler both test for that empty value.
            List<Option> links = [new Option($"新建同名{(Borrowed() ? "应付款" : "应收款")}账户", "")];
            links.AddRange(accounts
                .Where(a => kinds.Contains(Ui.Str(a["kind"])))
                .Select(a => new Option($"{Ui.Str(a["name"])}（余额 {Ui.Money(Ui.Num(a["balance"]))}）", Ui.Str(a["id"]))));
            linked.ItemsSource = links;
            // Each refill, such as a direction change, resets the choice to creating a new
            // account, because the old choice may be the wrong kind.
            linked.SelectedIndex = 0;
        }
        // 1200 months is the 100-year limit shown in the validation message.
        const int MaxTermMonths = 1200;
        // An empty box gives 0. The cast truncates fractions before scaling, so 2.5 years becomes
        // 2 × 12 = 24 months.
        int TermMonths() => (int)(Ui.Value(termValue) ?? 0) *
                            (((Option)termUnit.SelectedItem).Value == "year" ? 12 : 1);
        void FillMethod()
        {
            // Brings the dependent fields in line with the current method, direction, disbursement
            // box and linked account. It changes no values.
            string m = ((Option)method.SelectedItem).Value;
            term.Visibility = m == "flexible" ? Visibility.Collapsed : Visibility.Visible;
            frequency.Visibility = m == "flexible" || m == "bullet" ? Visibility.Collapsed : Visibility.Visible;
            bool borrowed = Borrowed();
            disburse.Content = borrowed ? "同时记录放款到账" : "同时记录借出付款";
            cash.Visibility = disburse.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // A missing selection counts as "create a new account", the same as the empty value.
            bool own = ((linked.SelectedItem as Option)?.Value ?? "") == "";
            accountHint.Text = !own
                ? "已有账户的余额就是当前未还（未收）金额，例如从财智8导入的贷款账户。"
                : disburse.IsChecked == true
                    ? $"会新建一个同名的{(borrowed ? "应付款" : "应收款")}账户来记录剩余本金。"
                    : $"会新建一个同名账户，期初余额为{(borrowed ? "欠款" : "应收")}本金（适合开始记账前就有的借贷）。已经还了几期的，在下面填现在剩余的本金，到期的各期算已还。";
            // The remaining-principal box is for a loan that existed before record keeping began:
            // a new account with no disbursement recorded.
            outstanding.Visibility = own && disburse.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
        }
        async Task Preview()
        {
            int mine = ++asked;
            string m = ((Option)method.SelectedItem).Value;
            if (m == "flexible")
            {
                preview.Text = "自由还款没有固定计划，按实际还款记录。";
                return;
            }
            // No request is sent without a positive principal and a term of 1–1200 months; the
            // preview is simply cleared.
            if (Ui.Value(principal) is not > 0 || TermMonths() is < 1 or > MaxTermMonths)
            {
                preview.Text = "";
                return;
            }
            try
            {
                // Asks for a schedule from the unsaved form values. An empty rate is sent as 0,
                // and a missing start date as today.
                JsonNode? result = await engine.Call("loan_schedule", new JsonObject
                {
                    ["principal"] = Ui.Value(principal)!.Value,
                    ["annual_rate_percent"] = Ui.Value(rate) ?? 0,
                    ["start_date"] = Day(start.Date?.Date ?? DateTimeOffset.Now.Date),
                    ["term_months"] = TermMonths(),
                    ["method"] = m,
                    ["frequency"] = ((Option)frequency.SelectedItem).Value,
                });
                if (mine != asked) return;          // a newer answer is on its way
                JsonArray installments = result?["installments"]?.AsArray() ?? new JsonArray();
                if (installments.Count == 0) { preview.Text = ""; return; }
                JsonNode first = installments[0]!, last = installments[^1]!;
                // A single installment, as with a bullet loan, shows only the final payment and
                // its date. Otherwise the preview gives the count, the frequency, the first
                // payment, the last due date and the total interest.
                preview.Text = installments.Count == 1
                    ? $"到期应还 {Ui.Money(Ui.Num(first["payment"]))}（{Ui.Str(last["due_date"])}）"
                    : $"共 {installments.Count} 期，{((Option)frequency.SelectedItem).Title}还一次 · 首期应还 {Ui.Money(Ui.Num(first["payment"]))} · 最后一期 {Ui.Str(last["due_date"])}"
                      + " · 利息合计 " + Ui.Money(Ui.Num(result?["total_interest"]));
            }
            catch
            {
                // A failed preview clears the text only if it is still the newest request, so it
                // cannot wipe a newer preview.
                if (mine == asked) preview.Text = "";
            }
        }
        // This is async void because event handlers cannot await. FillMethod runs first so
        // visibility updates at once, and Preview catches its own errors.
        async void Refresh()
        {
            FillMethod();
            await Preview();
        }
        // The linked list is refilled first, because its kinds depend on the direction and the
        // refresh reads the new selection.
        direction.SelectionChanged += (_, _) => { FillLinked(); Refresh(); };
        foreach (ComboBox c in new[] { method, termUnit, frequency, linked })
            c.SelectionChanged += (_, _) => Refresh();
        foreach (NumberBox n in new[] { principal, rate, termValue })
            n.ValueChanged += (_, _) => Refresh();
        start.DateChanged += (_, _) => Refresh();
        // The disbursement box affects only visibility and the hint, not the schedule, so no new
        // preview is requested.
        disburse.Click += (_, _) => FillMethod();
        // The initial fill runs before the dialog opens, so it shows with the account list, hint
        // and preview already set.
        FillLinked();
        Refresh();

        TextBlock message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;

        Grid form = Ui.Form(out var add, labelWidth: 100);
        add("类型", direction);
        add("名称 *", name);
        add("对方", counterparty);
        add("本金 *", principal);
        add("年利率（%）", rate);
        add("借款日期", start);
        add("还款方式", method);
        add("期限 *", term);
        add("还款周期", frequency);
        add("", preview);
        add("提前提醒（天）", remind);
        add("备注", note);
        // The account and disbursement rows appear only when creating a loan; an update sends none
        // of them.
        if (existing is null)
        {
            add("借贷账户", linked);
            add("", accountHint);
            add("", disburse);
            add("", cash);
            add("现在剩余本金", outstanding);
        }

        StackPanel panel = new() { Spacing = 10 };
        panel.Children.Add(Ui.DialogScroll(form, root));
        panel.Children.Add(message);
        Dialog dialog = new() { XamlRoot = root, Title = existing is null ? "新建借贷" : "编辑借贷" };
        dialog.Content = panel;
        dialog.PrimaryButtonText = "保存";
        dialog.CloseButtonText = "取消";
        dialog.DefaultButton = ContentDialogButton.Primary;
        // The deferral keeps the dialog waiting while the checks and engine call run. Setting
        // e.Cancel keeps it open and shows the message instead of closing.
        dialog.PrimaryButtonClick += async (d, e) =>
        {
            ContentDialogButtonClickDeferral deferral = e.GetDeferral();
            try
            {
                string m = ((Option)method.SelectedItem).Value;
                // Checks run in order, and the first failure stops the save with its own message.
                if (name.Text.Trim().Length == 0) { message.Text = "请填写名称。"; e.Cancel = true; return; }
                if (Ui.Value(principal) is not > 0) { message.Text = "本金要大于 0。"; e.Cancel = true; return; }
                // An empty rate box gives null; the comparison is then false, so the check passes
                // and the rate is sent as 0.
                if (Ui.Value(rate) < 0) { message.Text = "年利率不能为负。"; e.Cancel = true; return; }
                int termMonths = TermMonths();
                // Flexible loans skip the term check, because their term field is hidden.
                if (m != "flexible" && termMonths is < 1 or > MaxTermMonths)
                {
                    message.Text = $"期限要在 1 到 {MaxTermMonths} 个月（100 年）之间。";
                    e.Cancel = true;
                    return;
                }
                // Recording disbursement needs a cash account to move the money to or from.
                if (existing is null && disburse.IsChecked == true && cash.SelectedItem is null)
                {
                    message.Text = "请选择到账（付款）的账户，或取消勾选。";
                    e.Cancel = true;
                    return;
                }
                // The remaining principal is checked only when its box is shown and filled. For
                // example, with a principal of 10,000, 12,000 or −1 is rejected.
                if (outstanding.Visibility == Visibility.Visible
                    && Ui.Value(outstanding) is { } left && (left < 0 || left > Ui.Value(principal)))
                {
                    message.Text = "现在剩余本金要在 0 到本金之间。";
                    e.Cancel = true;
                    return;
                }
                // These are the fields that create and update share; the branches below add what
                // differs.
                JsonObject request = new()
                {
                    ["name"] = name.Text.Trim(),
                    ["counterparty"] = counterparty.Text.Trim(),
                    ["principal"] = Ui.Value(principal)!.Value,
                    ["annual_rate_percent"] = Ui.Value(rate) ?? 0,
                    ["start_date"] = Day(start.Date?.Date ?? DateTimeOffset.Now.Date),
                    ["method"] = m,
                    ["frequency"] = ((Option)frequency.SelectedItem).Value,
                    ["term_unit"] = ((Option)termUnit.SelectedItem).Value,
                    // Only an explicit 0 turns the reminder off; a cleared box
                    // keeps the 3-day default.
                    ["remind_days_before"] = double.IsNaN(remind.Value) ? 3 : (int)remind.Value,
                    ["note"] = note.Text.Trim(),
                };
                // Flexible loans get no term here, and for an update that leaves the term out of
                // the request.
                if (m != "flexible") request["term_months"] = TermMonths();
                if (existing is null)
                {
                    request["direction"] = ((Option)direction.SelectedItem).Value;
                    if (request["term_months"] is null) request["term_months"] = 12;  // free repayment: no period, kept for the record
                    // An account is sent only when an existing one was chosen; without it the
                    // request carries no account, which goes with the new-account choice.
                    if ((linked.SelectedItem as Option)?.Value is { Length: > 0 } account)
                        request["account"] = account;               // existing balance account
                    // The cash selection cannot be null here, because the earlier check cancels
                    // the save in that case.
                    if (disburse.IsChecked == true)
                        request["disburse_via"] = ((Option)cash.SelectedItem).Value;    // 付款时带过去的账户
                    // A loan entered with its current remaining principal goes out as
                    // create_old_loan instead of create_loan, and the handler returns before the
                    // normal creation.
                    if (outstanding.Visibility == Visibility.Visible && Ui.Value(outstanding) is { } rest)
                    {
                        request["outstanding_now"] = rest;
                        await engine.Request("create_old_loan", request);
                        return;
                    }
                    await engine.Call("create_loan", request);
                }
                else
                {
                    // An update sends the loan id with the shared fields; direction, account and
                    // disbursement are not sent.
                    request["loan"] = Ui.Str(existing["id"]);
                    await engine.Call("update_loan", request);
                }
            }
            catch (Exception ex)
            {
                // The engine's message is shown in the dialog, which stays open so the user can
                // correct the input.
                message.Text = ex.Message;
                e.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        // A save that failed validation or errored keeps the dialog open, so a Primary result
        // means the request went through.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Loan details: figures and repayment plan. Returns true if repaid from here.</summary>
    static async Task<bool> Detail(Engine engine, JsonNode l, XamlRoot root)
    {
        bool borrowed = Ui.Str(l["direction"]) == "borrowed";
        // The figures come from the loan node the page already listed; only the plan is fetched
        // again.
        decimal principal = Ui.Num(l["principal"]);
        decimal outstanding = Ui.Num(l["outstanding"]);

        StackPanel panel = new() { Spacing = 14, Width = 640 };
        string party = l["counterparty"] is null ? "" : Ui.Str(l["counterparty"]) + " · ";
        var meta = Ui.Secondary($"{party}{Ui.Str(l["method"])} · 年利率 {Ui.Num(l["annual_rate_percent"]):0.##}% · {Ui.Str(l["term"])} · {Ui.Str(l["start_date"])} 起 · 账户 {Ui.Str(l["account"])}");
        meta.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(meta);
        // Repaid principal is clamped at zero. For example, a principal of 10,000 with 4,000
        // outstanding shows 6,000 repaid.
        panel.Children.Add(Ui.CardRow(
            Ui.Metric("本金", principal),
            Ui.Metric(borrowed ? "剩余应还" : "剩余应收", outstanding),
            Ui.Metric("已还本金", Math.Max(0, principal - outstanding)),
            Ui.Metric(borrowed ? "已付利息" : "已收利息", Ui.Num(l["interest_paid"]))));

        // The plan is asked for by loan id, so the engine uses the saved terms rather than any
        // form values.
        JsonNode? result = await engine.Call("loan_schedule", new JsonObject { ["loan"] = Ui.Str(l["id"]) });
        JsonArray installments = result?["installments"]?.AsArray() ?? new JsonArray();
        // An empty plan is reported as a flexible loan with no fixed schedule.
        if (installments.Count == 0)
            panel.Children.Add(Ui.Secondary("自由还款没有固定计划，按实际还款记录。", 13));
        else
        {
            panel.Children.Add(Ui.Text($"还款计划（共 {installments.Count} 期，利息合计 {Ui.Money(Ui.Num(result?["total_interest"]))}）", 14, true));
            GridLength[] cols = [Ui.Px(40), Ui.Px(92), Ui.Star(), Ui.Star(), Ui.Star(), Ui.Star(), Ui.Px(48)];
            StackPanel rows = new() { Spacing = 6 };
            rows.Children.Add(Ui.Row(cols, [Num("", true), Num("", true), Num("", true), Num("", true), Num("", true), Num("", true), Num("", true)]));
            // The closed state here is read from the schedule reply, not from the listed loan
            // node.
            bool closed = result?["closed"]?.GetValue<bool>() ?? false;
            // When the reply has no next_period, every row counts as earlier than the next one, so
            // the whole plan shows as repaid.
            int next = result?["next_period"] is { } np ? (int)Ui.Num(np) : int.MaxValue;
            string today = Day(DateTime.Today);
            foreach (JsonNode? i in installments)
            {
                int period = (int)Ui.Num(i!["period"]);
                string due = Ui.Str(i["due_date"]);
                // Compares the due-date text with Day(today) ordinally. This orders them only when
                // both strings share the same fixed-width date form.
                bool overdue = string.CompareOrdinal(due, today) < 0;
                // For example, with next = 4, periods 1–3 show as repaid and period 4 shows as
                // next, in red as overdue if its due date has passed. Periods 5 and later show as
                // pending, and a closed loan shows every row as repaid.
                TextBlock progress = Ui.Right(closed || period < next ? Ui.Text("已还", 12, false, Ui.Solid(Ui.Green))
                    : period == next ? Ui.Text(overdue ? "逾期" : "下一期", 12, false, Ui.Solid(overdue ? Ui.Red : Ui.Orange))
                    : Ui.Secondary("待还"));
                rows.Children.Add(Ui.Row(cols,
                [
                    Num(period.ToString(CultureInfo.InvariantCulture)),
                    Num(due),
                    Num(Ui.Money(Ui.Num(i["payment"]))),
                    Num(Ui.Money(Ui.Num(i["principal"]))),
                    Num(Ui.Money(Ui.Num(i["interest"]))),
                    Num(Ui.Money(Ui.Num(i["remaining"]))),
                    progress,
                ]));
            }
            // The table's height follows the window, leaving room for the figures above, but never
            // drops below 160 pixels.
            panel.Children.Add(new ScrollViewer
            {
                Content = rows,
                MaxHeight = Math.Max(160, root.Size.Height - 390),
                Padding = new Thickness(0, 0, 14, 0),
            });
        }
        ContentDialogResult answer = await new Dialog
        {
            XamlRoot = root,
            Title = Ui.Str(l["name"]),
            Content = panel,
            CloseButtonText = "关闭",
            PrimaryButtonText = borrowed ? "还款" : "收款",
            IsPrimaryButtonEnabled = l["closed"]?.GetValue<bool>() != true,
            // The plan table is wider than the usual dialog; the card grows instead of the table clipping.
            Resources = { ["ContentDialogMaxWidth"] = 720.0 },
        }.ShowAsync();
        // The repayment dialog opens only after this one closes with the repay button, and the
        // result is true only if that repayment was saved.
        return answer == ContentDialogResult.Primary && await Repay(engine, l, root);
    }

    /// <summary>Record a repayment or a receipt with the amounts typed here.</summary>
    static async Task<bool> Repay(Engine engine, JsonNode l, XamlRoot root)
    {
        // Accounts are fetched again each time, so their names and visibility are current.
        bool borrowed = Ui.Str(l["direction"]) == "borrowed";
        JsonNode? result = await engine.Call("list_accounts", null);
        // Loans are paid from (or received into) a working account: a cash
        // form of account, where a credit card counts.
        List<Option> pickable = result?["accounts"]?.AsArray()?
            .Where(a => a!["hidden"]?.GetValue<bool>() != true && CashKinds.Contains(Ui.Str(a["kind"])))
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["id"]))).ToList() ?? [];
        // The boxes start with the next installment's principal and interest, and stay empty when
        // the loan has none.
        TextBox principal = new() { Header = "本金", Text = RawMoney(l["next_principal"]), Width = 200 };
        TextBox interest = new() { Header = "利息", Text = RawMoney(l["next_interest"]), Width = 200 };
        HyperlinkButton full = new() { Content = "全部结清" };
        // Fills the principal with the whole outstanding balance and leaves the interest as typed.
        full.Click += (_, _) =>
        {
            principal.Text = RawMoney(l["outstanding"]);
        };
        ComboBox account = new() { Header = borrowed ? "付款账户" : "收款账户" };
        account.ItemsSource = pickable;
        account.SelectedIndex = pickable.Count > 0 ? 0 : -1;
        account.Width = 220;
        CalendarDatePicker date = new()
        {
            Header = "日期",
            Date = DateTimeOffset.Now,
            DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
            Width = 200,
        };
        TextBox note = new() { Header = "备注", PlaceholderText = "可选", Width = 412, HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock error = Ui.Text("", 13, false, Ui.Solid(Ui.Red));

        StackPanel amounts = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        amounts.Children.Add(principal);
        amounts.Children.Add(interest);
        StackPanel pick = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        pick.Children.Add(account);
        pick.Children.Add(date);
        TextBlock info = Ui.Secondary($"{Ui.Str(l["name"])} · 剩余{(borrowed ? "应还" : "应收")} {Ui.Money(Ui.Num(l["outstanding"]))}", 13);
        info.VerticalAlignment = VerticalAlignment.Center;
        StackPanel panel = new() { Spacing = 14 };
        panel.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto], [info, full]));
        panel.Children.Add(amounts);
        panel.Children.Add(pick);
        panel.Children.Add(note);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Secondary(
            $"本金在资金账户和借贷账户之间转移，利息记为{(borrowed ? "利息支出" : "利息收入")}。还清后自动标记结清。"));

        Dialog dialog = new() { XamlRoot = root, Title = borrowed ? "还款" : "收款" };
        dialog.Content = panel;
        dialog.PrimaryButtonText = "保存";
        dialog.CloseButtonText = "取消";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            ContentDialogButtonClickDeferral deferral = e.GetDeferral();
            try
            {
                // A blank box counts as 0, and unreadable text becomes −1 through Amount, which
                // the check below rejects. For example, principal 1,000 with blank interest
                // passes, while both blank add up to 0 and are refused.
                decimal p = string.IsNullOrWhiteSpace(principal.Text) ? 0 : Amount(principal);
                decimal i = string.IsNullOrWhiteSpace(interest.Text) ? 0 : Amount(interest);
                if (p < 0 || i < 0 || p + i <= 0)
                {
                    error.Text = "请填写本金或利息（不能为负）。";
                    e.Cancel = true;
                    return;
                }
                // Without a working account, the principal transfer and the interest entry have
                // nowhere to post.
                if (account.SelectedItem is not Option chosen)
                {
                    error.Text = "请选择账户。";
                    e.Cancel = true;
                    return;
                }
                // Sends one call for the principal, the interest, the chosen account and the date,
                // which falls back to today when none is picked.
                await engine.Call("repay_loan", new JsonObject
                {
                    ["loan"] = Ui.Str(l["id"]),
                    ["principal"] = p,
                    ["interest"] = i,
                    ["cash_account"] = chosen.Value,
                    ["date"] = Day(date.Date?.Date ?? DateTimeOffset.Now.Date),
                    ["note"] = note.Text.Trim(),
                });
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                e.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        // A failed save keeps the dialog open, so a Primary result means repay_loan succeeded.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
