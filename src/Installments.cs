/*
 * Builds the dialogs for credit-card installment plans: one to create or edit a plan, and one to
 * view a plan's schedule and act on it. All data goes through engine requests: list_accounts,
 * installment_options, installment_preview and save_installment for the form, and
 * installment_detail with settle, reopen and delete calls for the detail view. In Edit, Fill
 * reloads options from the engine whenever the card, kind or date changes, and Preview recomputes
 * the schedule whenever an amount or fee setting moves. The local closures share a loading flag
 * that keeps handlers from calling back into Fill while values are being set. Detail loops: it
 * shows the plan, runs the chosen action after the dialog closes, and shows fresh data again until
 * it is closed with no action or the plan is deleted.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

// Credit card installments: turn a purchase, an open month's balance, or a
// cash amount into N monthly slices. Every slice lands on the card; a cash
// loan also transfers to the named account.

internal static class Installments
{
    /// <summary>
    /// Each pair holds the value sent to the engine and the label shown in the kind list. Edit
    /// looks up the incoming kind by value here. An unknown kind gives index -1, which leaves
    /// nothing selected, and KindOf then falls back to "purchase".
    /// </summary>
    public static readonly (string Kind, string Label)[] Kinds =
    [
        ("purchase", "消费分期"), ("bill", "账单分期"), ("cash", "现金分期"),
    ];

    /// <summary>
    /// These are the installment counts offered. Edit's default SelectedIndex of 3 picks 12, and
    /// Periods() parses the number back out of the "N 期" text built from these.
    /// </summary>
    private static readonly int[] PeriodChoices = [3, 6, 9, 12, 18, 24, 36];

    /// <summary>
    /// A ComboBox item that pairs the shown title with the value sent to the engine. ToString
    /// returns the title, so the combo box displays the title rather than the record's default
    /// text.
    /// </summary>
    private sealed record Choice(string Title, string Value)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Display pattern for the CalendarDatePicker controls: the full year, then a two-digit month
    /// and a two-digit day.
    /// </summary>
    const string DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}";

    /// <summary>
    /// Fetches every account and keeps the credit cards that are not archived. A missing "archived"
    /// flag counts as not archived, and a missing account list gives an empty result.
    /// </summary>
    static async Task<List<JsonNode>> Cards(Engine engine)
    {
        var accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray() ?? [];
        return accounts.Where(a => Ui.Str(a!["kind"]) == "creditCard"
                                   && a!["archived"]?.GetValue<bool>() != true).ToList()!;
    }

    /// <summary>
    /// Lists the unarchived accounts of the four kinds a cash loan can be paid into. The pattern on
    /// kind is tested first, and then the archived check is applied to it.
    /// </summary>
    static async Task<List<JsonNode>> CashAccounts(Engine engine)
    {
        var accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray() ?? [];
        return accounts.Where(a => Ui.Str(a!["kind"]) is "cash" or "debitCard"
                                     or "deposit" or "stored"
                                   && a!["archived"]?.GetValue<bool>() != true).ToList()!;
    }

    /// <summary>
    /// Accepts only exact yyyy-MM-dd text and throws FormatException otherwise. The DateTime has an
    /// unspecified kind, so the DateTimeOffset takes the local offset.
    /// </summary>
    static DateTimeOffset Parse(string day) =>
        new(DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// Two decimals with thousands separators under the invariant culture, so 12345.6 becomes
    /// "12,345.60".
    /// </summary>
    static string Amount(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Passes only the date part to Periods.Day, so the time of day held in a picker value never
    /// reaches the engine.
    /// </summary>
    static string Day(DateTimeOffset d) => Periods.Day(d.Date);

    // MARK: - Make a new one

    public static async Task<bool> Edit(Engine engine, XamlRoot root, string cardId, string kind,
                                        string? source = null, JsonNode? editing = null)
    {
        // Edit returns true only when save_installment completes. With no credit cards it shows a
        // notice and returns false before building any form.
        var cards = await Cards(engine);
        if (cards.Count == 0)
        {
            await new Dialog { XamlRoot = root, Title = "信用卡分期",
                               Content = "还没有信用卡账户。先在账户中心新增一张信用卡，并设置账单日。",
                               CloseButtonText = "好" }.ShowAsync();
            return false;
        }
        // An unknown cardId falls back to the first card, so the form always starts with a card
        // selected.
        var card = cards.FirstOrDefault(c => Ui.Str(c!["id"]) == cardId) ?? cards[0];
        // Only new plans are checked against the count limit, because an edited plan already
        // exists. When the engine reports no limit, the check passes. When it does report one, for
        // example a limit of 3 with 3 running, License.Gate decides, and a false answer ends Edit
        // before the form is shown.
        if (editing is null)
        {
            var options = await engine.Request("installment_options",
                new JsonObject { ["account"] = Ui.Str(card!["id"]), ["kind"] = kind });
            if (options?["limit"] is { } cap
                && Ui.Num(options["running"]) >= Ui.Num(cap)
                && !await License.Gate(root, "cardInstallments"))
            {
                return false;
            }
        }

        var panel = new StackPanel { Spacing = 10 };

        // Card and kind are locked while editing. The starting card's position in the list sets
        // the initial selection.
        var cardBox = new ComboBox { ItemsSource = cards.Select(c => new Choice(Ui.Str(c!["name"]),
                                         Ui.Str(c!["id"]))).ToList(), Width = 300,
                                     IsEnabled = editing is null };
        cardBox.SelectedIndex = cards.IndexOf(card!);
        var kindBox = new ComboBox { ItemsSource = Kinds.Select(k => new Choice(k.Label, k.Kind)).ToList(),
                                      Width = 300, IsEnabled = editing is null };
        kindBox.SelectedIndex = Array.FindIndex(Kinds, k => k.Kind == kind);
        // While editing, only a cash plan keeps this box enabled, so its destination account can
        // still change. The save request then picks up the new account as cash_to.
        var sourceBox = new ComboBox { Width = 300, PlaceholderText = "请选择",
                                        IsEnabled = editing is null || kind == "cash" };
        var name = new TextBox { Width = 300 };
        var amount = Ui.Number(null, 2, 300);
        var periods = new ComboBox { ItemsSource = PeriodChoices.Select(p => $"{p} 期").ToList(),
                                     SelectedIndex = 3, Width = 300 };
        var feeWay = new ComboBox { ItemsSource = new[] { "按每期费率", "按总额" },
                                    SelectedIndex = 0, Width = 300 };
        // The rate is a percentage charged per period and starts at 0.6. The fee total starts at 0
        // and is used only when the fee mode is "按总额".
        var rate = Ui.Number(0.6, 3, 300);
        var total = Ui.Number(0, 2, 300);
        var date = new CalendarDatePicker { Date = DateTimeOffset.Now, DateFormat = DateFormat, Width = 300 };
        var firstDue = new CalendarDatePicker { DateFormat = DateFormat, Width = 300 };
        var note = new TextBox { Width = 300, PlaceholderText = "可选" };
        var feeFirst = new ComboBox { ItemsSource = new[] { "每期平摊", "首期一次入账" },
                                      SelectedIndex = 0, Width = 300 };
        var remainder = new ComboBox { ItemsSource = new[] { "放在末期", "放在首期" },
                                       SelectedIndex = 0, Width = 300 };
        // Hidden until a preview reports periods that are already posted and a fee above zero.
        // While it is hidden, the save request treats past fees as booked.
        var past = new CheckBox { Content = "补记已入账各期的手续费", IsChecked = true,
                                  Visibility = Visibility.Collapsed };
        var preview = Ui.Secondary("", 13);
        preview.TextWrapping = TextWrapping.Wrap;
        var footer = Ui.Secondary("", 12);
        footer.TextWrapping = TextWrapping.Wrap;
        footer.Width = 400;
        footer.HorizontalAlignment = HorizontalAlignment.Left;
        var error = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        error.TextWrapping = TextWrapping.Wrap;
        error.Width = 400;
        error.HorizontalAlignment = HorizontalAlignment.Left;

        var form = Ui.Form(out var row, 110);
        row("信用卡", cardBox);
        row("类型", kindBox);
        row("哪一笔", sourceBox);
        row("名称", name);
        row("分期金额", amount);
        row("期数", periods);
        row("手续费", feeWay);
        row("每期费率（%）", rate);
        row("手续费合计", total);
        row("办理日期", date);
        row("首期入账账单", firstDue);
        row("备注", note);
        row("手续费入账", feeFirst);
        row("除不尽的零头", remainder);
        panel.Children.Add(form);
        panel.Children.Add(past);
        panel.Children.Add(preview);
        panel.Children.Add(footer);
        panel.Children.Add(error);

        // A source only suggests a name — once somebody types one, the
        // chosen source no longer fills the name in.
        bool nameTyped = editing is not null, dueTyped = editing is not null;
        // Text that code sets while the box is unfocused does not count as typed. Those fills
        // therefore leave nameTyped false, and later suggestions can still replace the name.
        name.TextChanged += (_, _) =>
        {
            if (name.FocusState != FocusState.Unfocused) nameTyped = true;
        };

        // Load this card's purchases and open-month bills for whichever way of
        // choosing is selected.
        var purchases = new List<JsonNode>();
        var bills = new List<JsonNode>();
        // loading is true while Fill or the edit setup is setting controls. Handlers check it so
        // they do not start another Fill or preview in the middle. settingDue marks firstDue
        // changes that Fill makes itself.
        bool loading = false, settingDue = false;

        // Fill asks installment_options for the current card, kind and date, plus any original
        // source. With fill set, it rebuilds the source list and its selection. With fill cleared,
        // it only refreshes the purchase and bill lists and the suggested first due date. Errors
        // are shown in the error text.
        async Task Fill(bool fill)
        {
            loading = true;
            try
            {
                var request = new JsonObject
                {
                    ["account"] = CardId(),
                    ["kind"] = KindOf(),
                };
                if (date.Date is { } day) request["date"] = Day(day);
                // The source comes from the caller, or from the stored plan when editing. Either
                // way it is sent so the engine can take it into account.
                var picked = source ?? Ui.Str(editing?["source"]);
                if (!string.IsNullOrEmpty(picked)) request["source"] = picked;
                // Only a refill keeps the selection: a new list (kind or card changed) may still
                // hold the old kind's purchase or account id.
                if (!fill && KindOf() == "bill" && (sourceBox.SelectedItem as Choice)?.Value is { } billDate)
                    request["bill_date"] = billDate;
                var opts = await engine.Request("installment_options", request);
                // Both lists are replaced on every call, and a missing list becomes empty. The
                // source selection handler looks up amounts and names in these lists.
                purchases = opts?["purchases"]?.AsArray().Select(x => x!).ToList() ?? [];
                bills = opts?["bills"]?.AsArray().Select(x => x!).ToList() ?? [];
                var ourCurrency = Currency();
                if (fill)
                {
                    // Purchase titles drop the first five characters of the yyyy-MM-dd date, so
                    // they show month and day. Bill titles keep the first seven characters, the
                    // year and month. The cash list comes from a separate account query rather
                    // than from the options.
                    var items = KindOf() switch
                    {
                        "purchase" => purchases.Select(t =>
                            new Choice($"{Ui.Str(t["date"])[5..]}  {Ui.Str(t["label"])}  "
                                       + Ui.Money(Ui.Num(t["amount"]), ourCurrency), Ui.Str(t["id"]))).ToList(),
                        "bill" => bills.Select(b =>
                            new Choice($"{Ui.Str(b["statement_date"])[..7]} 账单 · 未还 "
                                       + Ui.Money(Ui.Num(b["remaining"]), ourCurrency),
                                       Ui.Str(b["statement_date"]))).ToList(),
                        _ => (await CashAccounts(engine))
                            .Select(a => new Choice(Ui.Str(a["name"]), Ui.Str(a["id"]))).ToList(),
                    };
                    // Replacing the items and setting the index fires SelectionChanged while
                    // loading is still true. The handler therefore returns early, so a suggested
                    // bill does not fill in the amount or name at this point.
                    sourceBox.ItemsSource = items;
                    // Editing brings its own source; anything else came in
                    // already chosen or takes the suggested one.
                    var want = KindOf() switch
                    {
                        "purchase" => source ?? Ui.Str(editing?["source"]),
                        "bill" => editing is not null ? Ui.Str(editing["bill_date"]) : Ui.Str(opts?["bill_date"]),
                        _ => editing is not null ? Ui.Str(editing["cash_to"]) : Ui.Str(opts?["cash_to"]),
                    };
                    // If the wanted value is not in the list, FindIndex gives -1 and nothing is
                    // selected. For a new plan, saving then stops until the user picks a source.
                    sourceBox.SelectedIndex = items.FindIndex(i => i.Value == want);
                    // A cash loan is named after itself until somebody names it;
                    // everything else follows whatever it is buying or closing.
                    if (!nameTyped && KindOf() == "cash") name.Text = "现金分期";
                }
                // The engine's suggested first due date is applied only until the user has picked
                // one. settingDue wraps the assignment so the firstDue handler does not mistake it
                // for a user choice.
                if (!dueTyped)
                {
                    var due = Ui.Str(opts?["first_due"]);
                    if (!string.IsNullOrEmpty(due)) { settingDue = true; firstDue.Date = Parse(due); settingDue = false; }
                }
            }
            catch (Exception x)
            {
                error.Text = x.Message;
            }
            finally
            {
                loading = false;
            }
            // UpdateFooter and Preview run after the finally block, so loading is already false
            // and Preview is not skipped, even after an error.
            UpdateFooter();
            await Preview();
        }

        // Falls back to "purchase" when nothing is selected, which can happen when the incoming
        // kind was not found in Kinds.
        string KindOf() => (kindBox.SelectedItem as Choice)?.Value ?? "purchase";

        // Preview does nothing during loading. It clears when the amount is zero or less, or when
        // there is no first due date. Otherwise it sends the schedule inputs to
        // installment_preview and writes one summary joined with "；". A failure puts the error
        // message in place of the summary.
        async Task Preview()
        {
            if (loading) return;
            var amt = Ui.Value(amount) ?? 0m;
            if (amt <= 0 || firstDue.Date is not { } firstDay)
            {
                preview.Text = "";
                past.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                var result = await engine.Request("installment_preview", new JsonObject
                {
                    ["account"] = CardId(),
                    ["amount"] = amt,
                    ["periods"] = Periods(),
                    ["fee"] = Fee(),
                    ["first_due"] = Day(firstDay),
                    ["created_on"] = date.Date is { } createdOn ? Day(createdOn) : null,
                    ["fee_all_in_first"] = feeFirst.SelectedIndex == 1,
                    ["remainder_in_first"] = remainder.SelectedIndex == 1,
                });
                var c = Currency();
                var lines = new List<string>
                {
                    $"首期：本金 {Ui.Money(Ui.Num(result?["first_principal"]), c)}"
                    + $" + 手续费 {Ui.Money(Ui.Num(result?["first_fee"]), c)}",
                };
                // The line for later periods is added only when there is more than one period. The
                // APR line appears only when the engine returns one.
                if (Periods() > 1) lines.Add($"之后每期 {Ui.Money(Ui.Num(result?["regular"]), c)}");
                lines.Add($"手续费合计 {Ui.Money(Ui.Num(result?["fee"]), c)}");
                if (result?["apr"] is { } apr)
                    lines.Add($"折合年化利率 {Ui.Num(apr):0.00}%");
                lines.Add($"最后一期入账 {Ui.Str(result?["last_post"])}");
                preview.Text = string.Join("；", lines) + "。";
                // past_periods is the number of periods already posted by the first due date. The
                // catch-up checkbox shows only when that number is above zero and there is a fee
                // to book.
                var missed = (int)Ui.Num(result?["past_periods"]);
                past.Visibility = missed > 0 && Fee() > 0 ? Visibility.Visible : Visibility.Collapsed;
                past.Content = $"补记已入账各期的手续费（已入账 {missed} 期）";
            }
            catch (Exception x)
            {
                preview.Text = x.Message;
            }
        }

        // Takes the number before the space, so "12 期" gives 12. The cast assumes a string item is
        // selected, which every period list provides.
        int Periods() => int.Parse(((string)periods.SelectedItem!).Split(' ')[0],
                                   CultureInfo.InvariantCulture);
        // In total mode, the entered total is used and clamped at zero. In rate mode, the
        // per-period fee is rounded to cents, with halves away from zero, before it is multiplied.
        // For example, 1234 at 0.6% gives 7.404, which rounds to 7.40, and 7.40 × 12 periods gives
        // 88.80.
        decimal Fee()
        {
            var amt = Ui.Value(amount) ?? 0m;
            if (feeWay.SelectedIndex != 0) return Math.Max(Ui.Value(total) ?? 0m, 0m);
            return Math.Round(amt * (Ui.Value(rate) ?? 0m) / 100m, 2, MidpointRounding.AwayFromZero) * Periods();
        }
        // Falls back to the starting card if the box has no selection.
        string CardId() => (cardBox.SelectedItem as Choice)?.Value ?? Ui.Str(card!["id"]);
        // Gives an empty string when the selected card is not found or has no currency.
        string Currency() => Ui.Str(cards.FirstOrDefault(c => Ui.Str(c!["id"]) == CardId())?["currency"]);
        // Shows the rate field or the total field to match the fee mode, and shows a footer
        // explaining how the chosen kind is booked.
        void UpdateFooter()
        {
            sourceBox.Visibility = Visibility.Visible;
            rate.Visibility = feeWay.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            total.Visibility = feeWay.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            footer.Text = KindOf() switch
            {
                "bill" => "账单分期后，这期账单的应还减去分期金额，之后每期把本金和手续费记进"
                          + "对应账单；手续费记成「分期手续费」支出。",
                "cash" => "现金分期会记一笔从信用卡转到到账账户的转账，之后每期把本金和手续费"
                          + "记进对应账单；手续费记成「分期手续费」支出。",
                _ => "这笔消费已经记在卡上，不会重复记。办理后它不再全额算进当期账单，改成每期"
                     + "把本金和手续费记进对应账单；手续费记成「分期手续费」支出。",
            };
        }
        // Ignored during loading and while editing, so stored amounts and names are never
        // overwritten. A purchase copies in its amount and label. A bill copies in its unpaid
        // remainder, and its "yyyy-MM" becomes a name such as "yyyy 年 MM 月账单分期". It then refills
        // without rebuilding the list, so the engine can suggest the first due date for that bill.
        sourceBox.SelectionChanged += async (_, _) =>
        {
            if (loading || editing is not null || sourceBox.SelectedItem is not Choice chosen) return;
            if (KindOf() == "purchase"
                && purchases.FirstOrDefault(t => Ui.Str(t["id"]) == chosen.Value) is { } pick)
            {
                amount.Value = (double)Ui.Num(pick["amount"]);
                if (!nameTyped) name.Text = Ui.Str(pick["label"]);
            }
            if (KindOf() == "bill"
                && bills.FirstOrDefault(b => Ui.Str(b["statement_date"]) == chosen.Value) is { } one)
            {
                // What is still owed is what gets split.
                amount.Value = (double)Ui.Num(one["remaining"]);
                if (!nameTyped)
                    name.Text = Ui.Str(one["statement_date"])[..7].Replace("-", " 年 ") + " 月账单分期";
                if (!dueTyped) await Fill(false);
            }
            await Preview();
        };
        // Changing the card rebuilds the source list. Changing the kind also clears a name that
        // the user did not type, because it belonged to the old kind's source.
        cardBox.SelectionChanged += async (_, _) => { if (!loading) await Fill(true); };
        kindBox.SelectionChanged += async (_, _) =>
        {
            if (loading) return;
            if (!nameTyped) name.Text = "";
            await Fill(true);
        };
        // A new transaction date can move the suggested first due date, so Fill refreshes it
        // without rebuilding the list.
        date.DateChanged += async (_, _) => { if (!loading) await Fill(false); };
        // A change the user makes, even while a refill waits, marks the first due date as chosen.
        // The date Fill sets does not count; an edit starts with dueTyped set anyway.
        firstDue.DateChanged += async (_, _) => { if (!settingDue) { dueTyped = true; await Preview(); } };
        // The remaining inputs change only the computed schedule, so they only re-run Preview.
        amount.ValueChanged += async (_, _) => await Preview();
        rate.ValueChanged += async (_, _) => await Preview();
        total.ValueChanged += async (_, _) => await Preview();
        periods.SelectionChanged += async (_, _) => await Preview();
        feeWay.SelectionChanged += async (_, _) => { UpdateFooter(); await Preview(); };
        feeFirst.SelectionChanged += async (_, _) => await Preview();
        remainder.SelectionChanged += async (_, _) => await Preview();

        // Loads the stored plan into the form. The fee mode is forced to "按总额" because the stored
        // fee is a total, and the rate mode would recompute it from the rate instead.
        if (editing is not null)
        {
            // Setting the stored values under loading keeps the date handlers from calling Fill.
            loading = true;
            name.Text = Ui.Str(editing["title"]);
            amount.Value = (double)Ui.Num(editing["amount"]);
            // An odd count may not be on the list — it gets added so
            // SelectedItem lands.
            var period = (int)Ui.Num(editing["periods"]);
            if (!PeriodChoices.Contains(period))
                periods.ItemsSource = PeriodChoices.Append(period).Order()
                                                   .Select(p => $"{p} 期").ToList();
            // SelectedItem matches by string equality, so the text built here finds its list
            // entry.
            periods.SelectedItem = $"{period} 期";
            feeWay.SelectedIndex = 1;
            total.Value = (double)Ui.Num(editing["fee"]);
            date.Date = Parse(Ui.Str(editing["created_on"]));
            firstDue.Date = Parse(Ui.Str(editing["first_due"]));
            note.Text = Ui.Str(editing["note"]);
            feeFirst.SelectedIndex = editing["fee_all_in_first"]?.GetValue<bool>() == true ? 1 : 0;
            remainder.SelectedIndex = editing["remainder_in_first"]?.GetValue<bool>() == true ? 1 : 0;
            past.IsChecked = editing["book_past_fees"]?.GetValue<bool>() ?? true;
            loading = false;
        }
        // Runs before the dialog appears, so the source list, suggested first due date and preview
        // are ready when it opens.
        await Fill(true);

        var dialog = new Dialog { XamlRoot = root };
        dialog.Title = editing is null ? "办理信用卡分期" : "修改分期";
        dialog.Content = Ui.DialogScroll(panel, root);
        dialog.PrimaryButtonText = editing is null ? "办理分期" : "保存";
        dialog.CloseButtonText = "取消";
        dialog.DefaultButton = ContentDialogButton.Primary;
        var saved = false;
        // The deferral keeps the dialog open while the save request is awaited. Every failed
        // check, and any error from the engine, sets Cancel so the dialog stays open with the
        // error shown. The checks run in order: amount, then name, then source (new plans only),
        // then first due date.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                error.Text = "";
                var n = Ui.Value(amount) ?? 0;
                if (n <= 0) { error.Text = "请填分期金额。"; args.Cancel = true; return; }
                if (name.Text.Trim().Length == 0)
                { error.Text = "请填名称。"; args.Cancel = true; return; }
                if (editing is null && sourceBox.SelectedItem is null)
                {
                    error.Text = KindOf() switch
                    {
                        "bill" => "请选择要分期的那期账单。",
                        "cash" => "请选择到账账户。",
                        _ => "请选择要分期的那笔消费。",
                    };
                    args.Cancel = true;
                    return;
                }
                if (firstDue.Date is not { } firstDay)
                { error.Text = "请选择首期入账账单的日期。"; args.Cancel = true; return; }
                var request = new JsonObject
                {
                    ["account"] = CardId(),
                    ["kind"] = KindOf(),
                    ["title"] = name.Text.Trim(),
                    ["amount"] = n,
                    ["periods"] = Periods(),
                    ["fee"] = Fee(),
                    ["created_on"] = date.Date is { } createdOn ? Day(createdOn) : Day(DateTimeOffset.Now),
                    ["first_due"] = Day(firstDay),
                    ["note"] = note.Text.Trim(),
                    ["fee_all_in_first"] = feeFirst.SelectedIndex == 1,
                    ["remainder_in_first"] = remainder.SelectedIndex == 1,
                    ["book_past_fees"] = past.IsChecked == true || past.Visibility == Visibility.Collapsed,
                };
                if (editing is not null) request["id"] = Ui.Str(editing["id"]);
                // The selected source is sent under the key that matches the kind: the purchase
                // id, the bill's statement date, or the receiving account.
                switch (KindOf())
                {
                    case "purchase":
                        if ((sourceBox.SelectedItem as Choice)?.Value is { } src)
                            request["source"] = src;
                        break;
                    case "bill":
                        if ((sourceBox.SelectedItem as Choice)?.Value is { } bill)
                            request["bill_date"] = bill;
                        break;
                    default:
                        if ((sourceBox.SelectedItem as Choice)?.Value is { } cash)
                            request["cash_to"] = cash;
                        break;
                }
                await engine.Request("save_installment", request);
                saved = true;
            }
            catch (Exception x)
            {
                error.Text = x.Message;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        // saved is set only after save_installment returns without throwing, so cancelling or
        // closing the dialog gives false.
        if (saved) return true;
        return false;
    }

    // MARK: - One installment's detail

    public static async Task<bool> Detail(Engine engine, XamlRoot root, string cardId, string id)
    {
        // Detail returns whether anything changed. Each pass fetches the plan again, so the dialog
        // always shows its state after the last action. A failed fetch or a null result ends the
        // loop.
        var changed = false;
        for (;;)
        {
        JsonNode? result;
        try
        {
            result = await engine.Request("installment_detail",
                                          new JsonObject { ["id"] = id });
        }
        catch (Exception x)
        {
            await MasterData.Fail(root, x);
            return changed;
        }
        if (result is null) return changed;
        var cards = await Cards(engine);
        var currency = Ui.Str(cards.FirstOrDefault(c => Ui.Str(c!["id"]) == cardId)?["currency"]);

        var dialog = new Dialog { XamlRoot = root,
                                  Title = Ui.Str(result!["title"]), CloseButtonText = "关闭" };
        dialog.Resources["ContentDialogMaxWidth"] = 680d;
        // The buttons only record the chosen action and hide the dialog. The action runs after
        // ShowAsync returns, which lets Edit open its own dialog once this one is closed.
        var next = "";
        var settleOn = DateTimeOffset.Now;
        var chargeFees = true;
        var panel = new StackPanel { Spacing = 12, Width = 560 };

        panel.Children.Add(Ui.Secondary(
            $"{Ui.Str(result["type"])} · {Ui.Str(result["created_on"])} 办理 · {Ui.Num(result["periods"]):0} 期"
            + (string.IsNullOrEmpty(Ui.Str(result["note"])) ? "" : " · " + Ui.Str(result["note"])), 13));
        // A settled plan shows a banner with the settlement date, in orange.
        if (Ui.Str(result["settled_on"]) is { Length: > 0 } settledAt)
            panel.Children.Add(Ui.Text($"{settledAt} 提前结清：剩余本金记进下一期账单",
                                        13, false, Ui.Solid(Ui.Orange)));

        var tableRows = result["rows"]?.AsArray().Select(r => r!).ToList() ?? [];
        // The posted metric counts the posted rows and adds up their principal plus fee. Unposted
        // amounts come from the engine's "remaining" value.
        var posted = tableRows.Where(r => r!["posted"]?.GetValue<bool>() == true).ToList();
        panel.Children.Add(Ui.CardRow(
            Ui.MetricColored("分期金额", Ui.Num(result["amount"]), Ui.Accent),
            Ui.MetricColored("手续费合计", Ui.Num(result["fee"]), Ui.Orange),
            Ui.MetricColored($"已入账 {posted.Count}/{tableRows.Count} 期",
                             posted.Sum(r => Ui.Num(r!["principal"]) + Ui.Num(r!["fee"])), Ui.Green),
            Ui.MetricColored("待入账", Ui.Num(result["remaining"]), Ui.Red)));

        // Every slice can be checked against the bill it belongs to; it
        // makes the ones still to post stand out as well.
        GridLength[] cols =
        [
            Ui.Px(48), Ui.Px(100), Ui.Star(1), Ui.Star(1), Ui.Star(1), Ui.Px(70),
        ];
        var table = new StackPanel { Spacing = 2 };
        table.Children.Add(DataPages.Header(cols, "期数", "入账账单", ">本金", ">手续费", ">合计", "状态"));
        var rowNumber = 0;
        foreach (var r in tableRows)
        {
            bool isPosted = r!["posted"]?.GetValue<bool>() == true;
            var line = Ui.Row(cols,
                DataPages.Cell($"{Ui.Num(r["period"]):0}"),
                DataPages.Cell(Ui.Str(r["date"])),
                DataPages.Cell(Amount(Ui.Num(r["principal"])), null, true),
                DataPages.Cell(Amount(Ui.Num(r["fee"])), null, true),
                DataPages.Cell(Amount(Ui.Num(r["principal"]) + Ui.Num(r["fee"])), null, true),
                DataPages.Cell(isPosted ? "已入账" : "待入账",
                               isPosted ? Ui.Green : Ui.Muted));
            DataPages.Stripe(line, rowNumber++);
            line.MinHeight = 30;
            line.Padding = new Thickness(16, 0, 16, 0);
            line.Margin = new Thickness(0, 1, 0, 1);
            table.Children.Add(line);
        }
        panel.Children.Add(Ui.Card(table, 4));

        dialog.Content = Ui.DialogScroll(panel, root);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A settled plan offers only reopening. An unsettled, unfinished plan offers early
        // settlement. A finished plan that was never settled gets neither. Editing depends on the
        // engine's editable flag, while deleting is always offered.
        if (Ui.Str(result["settled_on"]).Length > 0)
        {
            var reopen = new Button { Content = "撤销提前结清" };
            reopen.Click += (_, _) => { next = "reopen"; dialog.Hide(); };
            actions.Children.Add(reopen);
        }
        else if (result["finished"]?.GetValue<bool>() != true)
        {
            var when = new CalendarDatePicker { Date = DateTimeOffset.Now, DateFormat = DateFormat,
                                                Header = "结清日期", Width = 240 };
            var charge = new CheckBox { Content = "剩余手续费照收", IsChecked = true };
            var footer = Ui.Secondary("剩余本金记进下一期账单。有的银行提前结清仍收剩余手续费，有的免收。", 12);
            footer.TextWrapping = TextWrapping.Wrap;
            var settle = new Button { Content = "提前结清",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Right };
            var sheet = new StackPanel { Spacing = 10, Width = 260 };
            foreach (UIElement view in new UIElement[] { when, charge, footer, settle })
                sheet.Children.Add(view);
            var flyout = new Flyout { Content = sheet };
            settle.Click += (_, _) =>
            {
                // Captures the chosen date, or now if the picker was cleared, and the fee choice
                // before both views close.
                settleOn = when.Date ?? DateTimeOffset.Now;
                chargeFees = charge.IsChecked == true;
                next = "settle";
                flyout.Hide();
                dialog.Hide();
            };
            actions.Children.Add(new Button { Content = "提前结清…", Flyout = flyout });
        }
        if (result["editable"]?.GetValue<bool>() == true)
        {
            var change = new Button { Content = "修改…" };
            change.Click += (_, _) => { next = "edit"; dialog.Hide(); };
            actions.Children.Add(change);
        }
        var deleteText = Ui.Text("会一并删除它的分期手续费记录；原来的消费、账单和现金转账保留，重新全额计入账单。",
                                 13, false, null);
        deleteText.TextWrapping = TextWrapping.Wrap;
        var undo = new Button { Content = "删除分期", HorizontalAlignment = HorizontalAlignment.Right };
        var sheetPanel = new StackPanel { Spacing = 10, Width = 260 };
        sheetPanel.Children.Add(deleteText);
        sheetPanel.Children.Add(undo);
        var deleteFlyout = new Flyout { Content = sheetPanel };
        undo.Click += (_, _) => { next = "delete"; deleteFlyout.Hide(); dialog.Hide(); };
        actions.Children.Add(new Button { Content = "删除…", Flyout = deleteFlyout });
        // Index 1 places the actions right after the summary line, above the settlement banner if
        // there is one.
        panel.Children.Insert(1, actions);

        await dialog.ShowAsync();
        try
        {
            // Reopen, settle and a saved edit mark a change and show the plan again. A cancelled
            // edit also shows it again, with no change recorded. Delete returns at once, since the
            // plan is gone. Closing with no action ends the loop. A failed request is reported,
            // and the loop then shows the plan again.
            switch (next)
            {
                case "reopen":
                    await engine.Request("reopen_installment", new JsonObject { ["id"] = id });
                    changed = true;
                    break;
                case "edit":
                {
                    if (await Edit(engine, root, cardId, Ui.Str(result["kind"]),
                                   editing: result)) changed = true;
                    break;
                }
                case "delete":
                    await engine.Request("delete_installment", new JsonObject { ["id"] = id });
                    return true;
                case "settle":
                    await engine.Request("settle_installment", new JsonObject
                    {
                        ["id"] = id, ["date"] = Day(settleOn), ["charge_fees"] = chargeFees,
                    });
                    changed = true;
                    break;
                default:
                    return changed;
            }
        }
        catch (Exception x)
        {
            await MasterData.Fail(root, x);
        }
        }
    }
}
