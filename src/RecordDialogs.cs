/*
 * Builds two modal dialogs, one for recording a loan and one for reconciling an account balance,
 * and sends what the user enters to the engine as named calls with JSON payloads. Both dialogs lay
 * out their fields through Form, which returns a grid and an add closure that appends one label
 * and field row per call, in call order. Each primary-button handler takes a deferral so its
 * awaited engine calls finish before the dialog decides whether to close. Setting e.Cancel keeps
 * the dialog open with a red message. Each public method returns true only when the dialog closed
 * through the primary button.
 */
using System.Text.Json.Nodes;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Windows.Foundation;

namespace Zalvavio;

static class RecordDialogs
{
    /// <summary>
    /// 未隐藏的账户列表，供借贷对话框选择付出或到账账户。
    /// </summary>
    static async Task<List<Option>> Accounts(Engine engine)
    {
        JsonNode? response = await engine.Call("list_accounts", null);
        JsonArray? accounts = response?["accounts"]?.AsArray();
        // Keeps accounts whose hidden flag is missing, null or false, because only an explicit
        // true is filtered out. A missing response or accounts array yields an empty list rather
        // than null.
        return accounts?.Where(a => a?["hidden"]?.GetValue<bool>() != true).Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a!["id"]), Ui.Str(a!["kind"]))).ToList() ?? [];
    }

    /// <summary>
    /// 对话框的双列表单：左列标签，右列控件。
    /// </summary>
    static (Grid, Action<string, FrameworkElement, bool>) Form()
    {
        var form = new Grid { ColumnSpacing = 16, RowSpacing = 12 };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The new row's index is the current row count, so rows appear in the order add is called.
        // Required fields get " *" after the label. An empty label still takes a row.
        void add(string label, FrameworkElement field, bool required)
        {
            int row = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Ui.Right(Ui.Text(label + (required ? " *" : "")));
            l.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(l, row); Grid.SetRow(field, row); Grid.SetColumn(field, 1);
            form.Children.Add(l); form.Children.Add(field);
        }
        return (form, add);
    }

    static bool Amount(TextBox box, out decimal value) => Ui.TryAmount(box.Text, out value);

    /// <summary>
    /// ToString returns Title so a ComboBox shows the name, while the code reads Value (the account
    /// id) and Kind from the selected item.
    /// </summary>
    record Option(string Title, string Value, string Kind)
    {
        public override string ToString() => Title;
    }

    record Choice(string Title, string Value)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// 借入 / 借出：名称、交易对手、金额、付出或到账的账户、日期，以及还款计划（利率、期限、方式），
    /// 还款方式默认为到期一次还本付息。
    /// 之后的记录和修改都在「借贷」页进行。
    /// </summary>
    public static async Task<bool> Loan(Engine engine, XamlRoot xamlRoot, bool borrowed, string? account = null)
    {
        // Drops accounts of kind payable, receivable, securities, fund or asset. Only the
        // remaining kinds can be the account the money moves through.
        List<Option> accounts = (await Accounts(engine)).Where(a => a.Kind is not ("payable" or "receivable" or "securities" or "fund" or "asset")).ToList();
        var name = new TextBox { Width = 300, PlaceholderText = borrowed ? "如 向父母借款、房贷" : "如 借给小王" };
        var counterparty = new TextBox { Width = 300, PlaceholderText = borrowed ? "出借人（可选）" : "借款人（可选）" };
        var principal = new TextBox { Width = 300, PlaceholderText = "0.00", TextAlignment = TextAlignment.Right };
        // Preselects the account passed in, or else the first one. With no eligible accounts
        // SelectedItem is null, and the check before saving rejects it.
        var via = new ComboBox { Width = 300, ItemsSource = accounts, SelectedItem = accounts.FirstOrDefault(a => a.Value == account) ?? accounts.FirstOrDefault() };
        var start = new CalendarDatePicker { Width = 300, Date = DateTimeOffset.Now, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}" };
        // A NumberBox reports NaN when cleared. For the rate that becomes 0 in the payload, while
        // a cleared term is rejected before saving.
        var rate = new NumberBox { Width = 300, Minimum = 0, Maximum = 100, Value = 0, SmallChange = 0.05, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var term = new NumberBox { Width = 300, Minimum = 1, Maximum = 600, Value = 12, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        Choice[] methods = [new Choice("到期一次还本付息", "bullet"), new Choice("等额本息", "equalInstallment"), new Choice("等额本金", "equalPrincipal"), new Choice("先息后本", "interestOnly"), new Choice("自由还款", "flexible")];
        var method = new ComboBox { Width = 300, ItemsSource = methods, SelectedIndex = 0 };
        var note = new TextBox { Width = 300, PlaceholderText = "可选" };
        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));

        var (form, add) = Form();
        add("名称", name, true);
        add(borrowed ? "出借人" : "借款人", counterparty, false);
        add("金额", principal, true);
        add(borrowed ? "到账账户" : "付出账户", via, true);
        add("日期", start, false);
        add("年利率 %", rate, false);
        add("期限（月）", term, true);
        add("还款方式", method, false);
        add("备注", note, false);

        var hint = Ui.Secondary(borrowed ? "记为借入：钱进到账账户，同时多一笔负债；以后在「借贷」页按计划还款。" : "记为借出：钱从付出账户出去，同时多一笔应收；以后在「借贷」页按计划收款。", 12);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.MaxWidth = 400;

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(form);
        content.Children.Add(hint);
        content.Children.Add(message);
        var dialog = new Dialog { XamlRoot = xamlRoot, Title = borrowed ? "借入" : "借出", Content = new ScrollViewer { Content = content, MaxHeight = 540 }, PrimaryButtonText = "确定", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral holds the dialog open across the awaits below. The finally block
            // completes it on every path, including early returns and exceptions.
            var deferral = e.GetDeferral();
            try
            {
                if (string.IsNullOrWhiteSpace(name.Text)) { message.Text = "请输入名称。"; e.Cancel = true; return; }
                // The amount must parse and be strictly positive, so "0" and negative values show
                // the same message.
                if (!Amount(principal, out decimal amount) || amount <= 0) { message.Text = "请输入大于 0 的金额。"; e.Cancel = true; return; }
                if (via.SelectedItem is not Option chosen) { message.Text = "请选择账户。"; e.Cancel = true; return; }
                if (double.IsNaN(term.Value)) { message.Text = "请输入期限。"; e.Cancel = true; return; }
                var payload = new JsonObject
                {
                    ["name"] = name.Text.Trim(),
                    ["direction"] = borrowed ? "borrowed" : "lent",
                    ["principal"] = amount,
                    ["disburse_via"] = chosen.Value,
                    ["term_months"] = (int)term.Value,
                    ["annual_rate_percent"] = double.IsNaN(rate.Value) ? 0 : rate.Value,
                    ["method"] = ((Choice)method.SelectedItem).Value,
                    ["start_date"] = (start.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    ["note"] = note.Text.Trim()
                };
                // 交易对手记为往来单位，尚不存在的先保存。
                if (counterparty.Text.Trim().Length > 0)
                {
                    JsonNode? people = await engine.Call("list_people", null);
                    // Matching is exact string equality on the trimmed name, so a name differing
                    // only in case or inner spacing is saved as a new person.
                    List<string> existing = people?["people"]?.AsArray().Select(p => Ui.Str(p!["name"])).ToList() ?? [];
                    if (!existing.Contains(counterparty.Text.Trim())) await engine.Call("save_person", new JsonObject { ["name"] = counterparty.Text.Trim() });
                    payload["counterparty"] = counterparty.Text.Trim();
                }
                await engine.Call("create_loan", payload);
            }
            catch (Exception caught) { message.Text = caught.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // Cancel, and any attempt left open by e.Cancel and later abandoned, both return false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// 余额调整（对账）：让一个账户的余额等于对账单上的实际余额。
    /// 差额可以记为收支，也可以不计收支。
    /// </summary>
    public static async Task<bool> Reconcile(Engine engine, XamlRoot xamlRoot, string account)
    {
        JsonNode? accounts = await engine.Call("list_accounts", null);
        // The raw account nodes are kept alongside the options so the balance and currency of the
        // selected account can be read again whenever the selection changes.
        List<JsonNode> listed = accounts?["accounts"]?.AsArray().Where(a => a?["hidden"]?.GetValue<bool>() != true).Select(a => a).ToList() ?? [];
        List<Option> options = listed.Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a!["id"]), Ui.Str(a!["kind"]))).ToList();

        var pick = new ComboBox { Width = 300, ItemsSource = options, SelectedItem = options.FirstOrDefault(a => a.Value == account) ?? options.FirstOrDefault() };
        var book = Ui.Text("", 14);
        var actual = new TextBox { Width = 300, PlaceholderText = "对账单上的余额（欠款填负数）", TextAlignment = TextAlignment.Right };
        var difference = Ui.Text("", 14);
        var date = new CalendarDatePicker { Width = 300, Date = DateTimeOffset.Now, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}" };
        var asAdjustment = new RadioButton { Content = "余额调整（不计收支）", GroupName = "reconcile", IsChecked = true };
        var asFlow = new RadioButton { Content = "对账收入 / 支出（计入收支）", GroupName = "reconcile" };
        var explain = Ui.Secondary("", 12);
        explain.TextWrapping = TextWrapping.Wrap;
        explain.MaxWidth = 300;
        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));

        // Reads the balance from the account list fetched when the dialog opened, not as of the
        // chosen date, and shows 0 when nothing is selected. currencyOf falls back to "CNY" the
        // same way.
        decimal bookedNow() => listed.FirstOrDefault(a => Ui.Str(a!["id"]) == (pick.SelectedItem as Option)?.Value) is { } found ? Ui.Num(found!["balance"]) : 0;
        string currencyOf() => listed.FirstOrDefault(a => Ui.Str(a!["id"]) == (pick.SelectedItem as Option)?.Value) is { } found ? Ui.Str(found!["currency"]) : "CNY";
        void refresh()
        {
            book.Text = Ui.Money(bookedNow(), currencyOf());
            if (Amount(actual, out decimal wanted))
            {
                // For example, a booked balance of 1200 and an entered 1000 give a difference of
                // -200 in red. A positive difference is green, and zero uses the theme's primary
                // text brush.
                decimal diff = wanted - bookedNow();
                difference.Text = Ui.Money(diff, currencyOf());
                difference.Foreground = diff < 0 ? Ui.Solid(Ui.Red) : diff > 0 ? Ui.Solid(Ui.Green) : Ui.Res("TextFillColorPrimaryBrush");
            }
            else difference.Text = "—";
            explain.Text = asFlow.IsChecked == true
                ? "记一笔“对账”分类的收入或支出，计入当月收支和报表。适合找不到去向的零钱、忘了记的小额消费。"
                : "只改余额，不算收入也不算支出。适合期初余额、记错的修正。";
        }
        pick.SelectionChanged += (_, _) => refresh();
        actual.TextChanged += (_, _) => refresh();
        // Only Checked is handled. The two buttons share a group, so selecting one unchecks the
        // other and fires Checked on the newly selected one.
        asAdjustment.Checked += (_, _) => refresh();
        asFlow.Checked += (_, _) => refresh();

        var (form, add) = Form();
        add("账户", pick, true);
        add("账本余额", book, false);
        add("实际余额", actual, true);
        add("差额", difference, false);
        add("截至", date, false);
        add("差额记为", new StackPanel { Children = { asAdjustment, asFlow } }, false);
        add("", explain, false);

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(form);
        content.Children.Add(message);
        // One call before showing fills the booked balance, the difference and the explanation for
        // the initial selection.
        refresh();
        var dialog = new Dialog { XamlRoot = xamlRoot, Title = "余额调整（对账）", Content = content, PrimaryButtonText = "记入差额", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                if (pick.SelectedItem is not Option chosen) { message.Text = "请选择账户。"; e.Cancel = true; return; }
                // Unlike the loan amount, any parsed value is accepted here, including zero and
                // negatives for accounts in debt.
                if (!Amount(actual, out decimal wanted)) { message.Text = "请输入实际余额。"; e.Cancel = true; return; }
                JsonNode? entry = await engine.Call("reconcile_account", new JsonObject
                {
                    ["account"] = chosen.Value,
                    ["actual_balance"] = wanted,
                    ["mode"] = asFlow.IsChecked == true ? "income_expense" : "adjustment",
                    ["date"] = (date.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                });
                // 差额为零时没有东西可记，对话框保持打开并说明原因。
                if (entry?["entry"] is null) { message.Text = "截至这一天账本余额已经等于实际余额，不需要调整。"; e.Cancel = true; }
            }
            catch (Exception caught) { message.Text = caught.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // Returns true only after the engine accepted the reconciliation and returned an entry.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
