/*
 * Builds a credit card's bills dialog: a settings summary or a setup hint, a table of bills
 * fetched through list_credit_bills, then the card's installment plans fetched through
 * card_installments. Every link or menu item only records a choice in a local variable and hides
 * the dialog. After ShowAsync returns, the recorded choices are checked in a fixed order, and the
 * first one set opens its follow-up dialog. That follow-up's result becomes the return value;
 * closing without a choice returns false.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace Zalvavio;

/// <summary>信用卡账本：这张卡的账单表，以及由账单留下的分期（方案见 Installments）。</summary>
internal static class CreditBills
{
    /// <summary>账单表的列宽：账单、到期、账单金额、最低还款、已还、未还、状态、还款入口。</summary>
    private static readonly GridLength[] BillColumns =
        [Ui.Px(64), Ui.Px(88), Ui.Px(90), Ui.Px(80), Ui.Px(80), Ui.Px(90), Ui.Px(64), Ui.Px(48)];

    /// <summary>
    /// Passing all as true asks for up to 600 bills instead of 12 and leaves out the show-all link.
    /// </summary>
    public static async Task<bool> Show(Engine engine, XamlRoot root, JsonNode account, bool all = false)
    {
        // These flags are read only after ShowAsync returns, so the follow-up dialog opens only
        // once this one has closed.
        var editSettings = false;
        var showAll = false;
        var dialog = new Dialog { XamlRoot = root, Title = $"「{Ui.Str(account["name"])}」的账单", CloseButtonText = "关闭" };
        // Raises the dialog's maximum width to 760 so the bill table fits; its eight fixed columns
        // add up to 604 pixels.
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        var box = new StackPanel { Spacing = 12 };
        var currency = Ui.Str(account["currency"]);

        var config = account["credit"];
        (decimal Amount, string? Account)? repay = null;
        // With no credit settings there is no bill table, only a hint and a primary button that
        // marks the settings editor to open.
        if (config == null)
        {
            var hint = Ui.Secondary("这张卡还没设置账单日和还款日。设置后就能按期看账单、最低还款和还款状态，财务日历和概况也会提醒还款。", 13);
            hint.TextWrapping = TextWrapping.Wrap;
            box.Children.Add(hint);
            dialog.PrimaryButtonText = "设置账单信息…";
            dialog.PrimaryButtonClick += (_, _) => editSettings = true;
        }
        else
        {
            // The due-month wording compares the two days: statement day 5 with due day 25 reads
            // as this month, while statement day 20 with due day 8 reads as next month; equal days
            // also count as next month.
            var (statementDay, dueDay) = ((int)Ui.Num(config["statement_day"]!), (int)Ui.Num(config["due_day"]!));
            var facts = new List<string>
            {
                $"每月 {statementDay} 日出账，{(dueDay > statementDay ? "当月" : "次月")} {dueDay} 日到期",
            };
            // A balance owed on the card is negative, so available credit is limit plus balance: a
            // 10000 limit with a balance of -3200 gives 6800. A positive balance is shown as an
            // overpayment.
            var balance = Ui.Num(account["balance"]);
            if (Ui.Num(config["limit"]) > 0)
                facts.Add($"额度 {Ui.Money(Ui.Num(config["limit"]), currency)}，可用 {Ui.Money(Ui.Num(config["limit"]) + balance, currency)}");
            if (balance > 0) facts.Add($"溢缴款 {Ui.Money(balance, currency)}");
            // minimum_rate is a fraction: 0.1 shows as 10% and 0.025 as 2.5%.
            facts.Add($"最低还款 {Ui.Num(config["minimum_rate"]) * 100:0.#}%");
            var repayFrom = config["repay_account"] is { } id ? Ui.Str(id) : null;
            if (repayFrom != null) facts.Add($"默认从「{repayFrom}」还款");

            var settings = new HyperlinkButton { Content = "账单设置…", Padding = new Thickness(4, 0, 4, 0) };
            // This link is not a dialog button, so it hides the dialog itself after setting the
            // flag.
            settings.Click += (_, _) => { editSettings = true; dialog.Hide(); };
            var settingsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { Ui.Secondary(string.Join(" · ", facts), 13), settings },
            };
            box.Children.Add(settingsRow);

            // A missing response or a missing bills array both give an empty table.
            var bills = (await engine.Call("list_credit_bills", new JsonObject
            {
                ["account"] = Ui.Str(account["id"]), ["count"] = all ? 600 : 12,
            }))?["bills"]?.AsArray() ?? [];
            var table = new StackPanel { Spacing = 0 };
            var head = Ui.Row(BillColumns,
                Ui.Secondary("账单"), Ui.Secondary("到期日"), Ui.Right(Ui.Secondary("账单金额")),
                Ui.Right(Ui.Secondary("最低还款")), Ui.Right(Ui.Secondary("已还")), Ui.Right(Ui.Secondary("未还")),
                Ui.Secondary("状态"), new Microsoft.UI.Xaml.Controls.Border());
            head.Padding = new Thickness(0, 0, 0, 6);
            table.Children.Add(head);
            foreach (var bill in bills.Select(x => x!))
            {
                var status = Ui.Str(bill["status"]);
                var remaining = Ui.Num(bill["remaining"]);
                // Statuses not listed here, including 未出账, are drawn without a color.
                var color = status switch { "逾期" => Ui.Red, "未还" or "部分还款" => Ui.Orange, "已还清" => Ui.Green, _ => (Windows.UI.Color?)null };
                UIElement action = new Microsoft.UI.Xaml.Controls.Border();
                // The repay link appears only when money is still owed on a bill that has been
                // issued; the current open period gets an empty cell instead.
                if (remaining > 0 && status != "未出账")
                {
                    var link = new HyperlinkButton { Content = "还款", Padding = new Thickness(4, 0, 4, 0) };
                    link.Click += (_, _) => { repay = (remaining, repayFrom); dialog.Hide(); };
                    action = link;
                }
                // A date in yyyy-MM-dd form is cut to yyyy-MM, shorter strings are shown whole,
                // and the open period reads 本期.
                var statementOn = Ui.Str(bill["statement_date"]);
                var row = Ui.Row(BillColumns,
                    DataPages.Cell(status == "未出账" ? "本期" : statementOn.Length >= 7 ? statementOn[..7] : statementOn),
                    DataPages.Cell(Ui.Str(bill["due_date"])),
                    DataPages.Cell(Amount(bill["statement_balance"]), null, true),
                    DataPages.Cell(Amount(bill["minimum_payment"]), null, true),
                    DataPages.Cell(Amount(bill["paid"]), Ui.Green, true),
                    DataPages.Cell(Amount(bill["remaining"]), remaining > 0 ? Ui.Red : null, true),
                    DataPages.Cell(status, color), action);
                row.MinHeight = 32;
                table.Children.Add(row);
            }
            if (bills.Count == 0) table.Children.Add(Ui.Secondary("还没有账单。", 13));
            // The show-all link appears only when a full page of 12 bills came back, since older
            // bills may exist; clicking it reopens this dialog with all set to true.
            if (!all && bills.Count >= 12)
            {
                var link = new HyperlinkButton { Content = "显示全部账单", Padding = new Thickness(0, 6, 0, 0) };
                link.Click += (_, _) => { showAll = true; dialog.Hide(); };
                table.Children.Add(link);
            }
            // Only horizontal scrolling is enabled here, so vertical scrolling is left to the
            // dialog's outer scroll area.
            box.Children.Add(Ui.Card(Ui.WheelGoesUp(new ScrollViewer { Content = table, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Disabled })));
        }

        // 分期方案和办理入口
        var cardId = Ui.Str(account["id"]);
        // Plans are loaded whether or not bill settings exist, so a card without them can still
        // list and open installments.
        var response = await engine.Request("card_installments", new JsonObject { ["account"] = cardId });
        var plans = response?["plans"]?.AsArray() ?? [];
        var planList = plans.Select(x => x!).ToList();
        var newKind = (string?)null;
        string? openPlan = null;
        var plansBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var plansTitle = Ui.Text("分期", 15, true);
        plansTitle.VerticalAlignment = VerticalAlignment.Center;
        plansBar.Children.Add(plansTitle);
        var flyout = new MenuFlyout();
        // Adds one menu item for each kind in Installments.Kinds; choosing one records the kind
        // and closes the dialog.
        foreach (var (kind, name) in Installments.Kinds)
        {
            var item = new MenuFlyoutItem { Text = $"{name}…" };
            item.Click += (_, _) => { newKind = kind; dialog.Hide(); };
            flyout.Items.Add(item);
        }
        plansBar.Children.Add(new DropDownButton { Content = "新建分期", Flyout = flyout });
        // The summary line appears only when open plans exist, and it mentions unbilled principal
        // only when some remains.
        if (Ui.Num(response?["open"]) > 0)
        {
            var summary = $"进行中 {Ui.Num(response?["open"]):0} 笔，待还 {Ui.Money(Ui.Num(response?["remaining"]), currency)}";
            if (Ui.Num(response?["unbilled"]) > 0) summary += $"，其中本金 {Ui.Money(Ui.Num(response?["unbilled"]), currency)} 还没进账单";
            var bar = Ui.Secondary(summary);
            bar.VerticalAlignment = VerticalAlignment.Center;
            plansBar.Children.Add(bar);
        }
        box.Children.Add(plansBar);
        if (planList.Count == 0)
        {
            var none = Ui.Secondary("这张卡没有分期。消费分期、账单分期、现金分期都在这里办理：每期本金和手续费自动进对应的账单。", 13);
            none.TextWrapping = TextWrapping.Wrap;
            box.Children.Add(none);
        }
        foreach (var plan in planList)
        {
            // posted is the number of periods already billed; the progress bar's maximum stays at
            // least 1, so a zero-period plan still gets a valid bar.
            var (periods, posted) = ((int)Ui.Num(plan["periods"]), (int)Ui.Num(plan["posted"]));
            var finished = plan["finished"]?.GetValue<bool>() ?? false;
            var description = new StackPanel { Spacing = 2 };
            description.Children.Add(Ui.Text(Ui.Str(plan["title"]), 14));
            description.Children.Add(Ui.Secondary($"{Ui.Str(plan["type"])} · {Ui.Str(plan["created_on"])} · {Ui.Money(Ui.Num(plan["amount"]), currency)} 分 {periods} 期，每期 {Ui.Money(Ui.Num(plan["per_period"]), currency)}"
                + (Ui.Num(plan["fee"]) > 0 ? $"，手续费 {Ui.Money(Ui.Num(plan["fee"]), currency)}" : ""), 12));
            var progress = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            // A finished plan that has a settled_on date is labelled as settled early; otherwise
            // it is labelled settled. An unfinished plan shows the amount still to pay.
            progress.Children.Add(Ui.Right(Ui.Text(finished
                ? (Ui.Str(plan["settled_on"]).Length > 0 ? "已提前结清" : "已结清")
                : $"待还 {Ui.Money(Ui.Num(plan["remaining"]), currency)}")));
            progress.Children.Add(new ProgressBar { Maximum = Math.Max(periods, 1), Value = posted, Width = 140 });
            progress.Children.Add(Ui.Right(Ui.Secondary($"已入账 {posted} / {periods} 期", 12)));
            var detailsButton = new HyperlinkButton { Content = "详情…", VerticalAlignment = VerticalAlignment.Center };
            var planId = Ui.Str(plan["id"]);
            detailsButton.Click += (_, _) => { openPlan = planId; dialog.Hide(); };
            box.Children.Add(Ui.Card(Ui.Row([Ui.Star(), GridLength.Auto, GridLength.Auto], description, progress, detailsButton)));
        }
        dialog.Content = Ui.DialogScroll(box, root);
        await dialog.ShowAsync();
        // If more than one choice is set, the first one in this order wins: repay, settings, show
        // all, new plan, then plan details.
        if (repay is var (amount, repayAccount))
            return await EntryDialog.Show(engine, root, null, "repay", Ui.Str(account["id"]),
                amount, repayAccount) != default(EntryResult);
        if (editSettings) return await AccountDialog.Show(engine, root, account);
        if (showAll) return await Show(engine, root, account, true);
        if (newKind != null) return await Installments.Edit(engine, root, cardId, newKind, null, null);
        if (openPlan != null) return await Installments.Detail(engine, root, cardId, openPlan);
        return false;
    }

    /// <summary>账单表的金额格。</summary>
    private static string Amount(JsonNode? n) => n == null ? "" : Ui.Num(n).ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
}
