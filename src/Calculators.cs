/*
 * Builds a page of personal-finance calculators: a picker chooses an entry from a static table,
 * each entry's numeric fields become input rows, and the current inputs are sent as a JSON object
 * through engine.Request("calculator", ...). Fill then turns the reply's keys into tiles, a yearly
 * table, a bar chart or notes, depending on the calculator id. Typed values, toggles, the loan
 * kind and the cash-flow list are kept in static fields, so they survive switching calculators and
 * rebuilding the page. Each request takes a ticket from a counter, and only the newest reply is
 * allowed to write results. The "return" calculator adds a separate cash-flow section with its own
 * request and counter.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Zalvavio;

internal static class Calculators {
    /// <summary>
    /// Picker order follows this array, and its first entry is the fallback selection. Ids must
    /// match the cases in Parameters and Fill; "education" has no case of its own and lands in
    /// Fill's default branch. The order of each Fields array fixes the indexes into that
    /// calculator's values array.
    /// </summary>
    private static readonly Calc[] All = [
        new("loan", "房贷 / 贷款月供",
            [Yuan("principal", "贷款金额", 1000000), Rate("rate_percent", "年利率", 3.1),
                Yuan("fund_principal", "贷款金额", 600000), Rate("fund_rate_percent", "年利率", 2.6),
                Whole("years", "年限", "年", 30, 100)]),
        new("prepay", "提前还款对比",
            [Yuan("remaining", "剩余本金", 800000), Rate("rate_percent", "年利率", 3.1),
                Whole("months_left", "剩余期数", "个月", 300, 1200), Yuan("prepayment", "提前还款金额", 200000)],
            "一般来说缩短年限省的利息更多，减少月供压力更小；还要看银行是否收违约金。"),
        new("growth", "复利与定投",
            [Yuan("initial", "初始本金", 10000), Yuan("monthly", "每月定投", 2000), Rate("return_percent", "预期年化收益", 5),
                Whole("years", "投资年限", "年", 10, 80)],
            "按月复利，每月月末投入。收益率只是假设，实际会有波动。"),
        new("return", "收益率（年化、IRR）", [Yuan("start", "投入金额", 100000), Yuan("end", "现在价值", 118000), Whole("days", "持有天数", "天", 730, 36500)]),
        new("retirement", "退休规划",
            [Whole("age", "现在年龄", "岁", 35, 150), Whole("retire_age", "退休年龄", "岁", 60, 150), Whole("life_expectancy", "预计寿命", "岁", 85, 150),
                Yuan("monthly_expense", "退休后每月开销（按今天的钱）", 6000), Rate("inflation_percent", "通胀率", 2.5),
                Rate("return_before_percent", "退休前年化收益", 4), Rate("return_after_percent", "退休后年化收益", 2.5),
                Yuan("savings", "已有养老储蓄", 300000), Yuan("monthly_saving", "现在每月存", 3000)],
            "没有算社保养老金：如果预计能领，可以从每月开销里先减掉。开销随通胀上涨，退休后的储蓄按退休后收益率增长。"),
        new("tax", "个税计算",
            [Yuan("salary", "全年工资（税前）", 240000), Yuan("insurance", "全年五险一金（个人部分）", 26000),
                Yuan("special", "全年专项附加扣除", 36000), Yuan("other", "其他扣除（个人养老金等）", 0), Yuan("bonus", "年终奖", 30000)],
            "按综合所得年度税率表，每年基本减除 6 万元。专项附加扣除：子女教育和 3 岁以下婴幼儿照护每孩每月 2000，赡养老人最多每月 3000，房贷利息每月 1000 或房租每月 800–1500，继续教育每年 3600 或 4800。"),
        new("deposit", "存款与大额存单",
            [Yuan("principal", "存入金额", 200000), Rate("rate_percent", "年利率", 1.75), Whole("months", "存期", "个月", 36, 1200)],
            "定期存款和大额存单到期一次付息，按单利计算；提前支取一般按活期利率计息。大额存单起存 20 万。"),
        new("installment", "分期的真实年化",
            [Yuan("principal", "分期金额", 12000), Whole("periods", "期数", "期", 12, 1200), Rate("fee_percent_per_period", "每期手续费率", 0.6)],
            "手续费按全部金额收，本金却每月在减少，所以真实年化（内部收益率）大约是表面费率的 1.8 倍。消费贷、网贷也可以用：每期还款 = 本金 ÷ 期数 + 每期费用。"),
        new("inflation", "通胀与购买力", [Yuan("amount", "金额", 10000), Rate("rate_percent", "年通胀率", 2.5), new Field("years", "年数", "年", 20)]),
        new("rent_or_buy", "租房还是买房",
            [Yuan("price", "房价", 3_000_000), Rate("down_percent", "首付比例", 30), Rate("loan_rate_percent", "房贷利率", 3.1),
                Whole("loan_years", "贷款年限", "年", 30, 100), Rate("buying_costs_percent", "买房税费", 3),
                Rate("upkeep_percent", "每年维护和物业", 0.8), Rate("appreciation_percent", "房价年涨幅", 1),
                Yuan("monthly_rent", "同类房子月租", 6000), Rate("rent_growth_percent", "租金年涨幅", 2),
                Rate("invest_return_percent", "闲钱年化收益", 3), Whole("years", "比较年数", "年", 10, 100)],
            "两家每月花一样多的钱：买房的付月供和维护，租房的付房租，谁花得少，差额就拿去投资；租房的一开始还把首付和税费拿去投资。不含装修、户口、学区等算不进钱的因素。"),
        new("education", "教育金储备",
            [Whole("years_until", "距离入学", "年", 12, 100), Yuan("annual_cost_today", "每年费用（按今天的钱）", 40000),
                Whole("years_of_study", "就读年数", "年", 4, 100), Rate("inflation_percent", "教育费用年涨幅", 4),
                Rate("return_percent", "储备的年化收益", 3.5), Yuan("savings", "已经存下", 20000)],
            "学费、住宿、生活费都可以算进每年费用；出国读书的费用涨幅一般更高。"),
    ];

    /// <summary>
    /// Remembers the last picked id across Page calls, so a rebuilt page reopens on the same
    /// calculator.
    /// </summary>
    private static string selected = "loan";
    /// <summary>
    /// One array per calculator id, parallel to its Fields. Input boxes write into it in place, so
    /// edits persist across reloads. An entry can hold NaN after a box is cleared.
    /// </summary>
    private static readonly Dictionary<string, double[]> typed = [];
    /// <summary>
    /// Per-calculator switch: equal-principal repayment for loan and prepay, bonus taxed separately
    /// for tax. A missing entry falls back to the default in Toggle.
    /// </summary>
    private static readonly Dictionary<string, bool> toggles = [];
    /// <summary>
    /// Holds one of the Kind values in LoanKinds. It is shared by Inputs, Parameters, Fill and
    /// SaveAsLoan.
    /// </summary>
    private static string loanKind = "commercial";
    /// <summary>
    /// The array order gives the radio button indexes used to read and set the selection.
    /// </summary>
    private static readonly (string Title, string Kind)[] LoanKinds = [
        ("商业贷款", "commercial"), ("公积金贷款", "fund"), ("组合贷款", "combined"),
    ];
    /// <summary>
    /// Example series: 10000 paid in two years ago and again one year ago, with 23000 taken back
    /// today. Every FlowsSection edits this same static list.
    /// </summary>
    private static readonly List<Flow> flows = [
        new(DateTime.Today.AddYears(-2), -10000), new(DateTime.Today.AddYears(-1), -10000), new(DateTime.Today, 23000),
    ];

    // The loan form switches off whole parts rather than clearing the numbers, so switching the
    // kind back restores what was typed. The field keys stay the API's, though the labels change.
    private static Field Yuan(string key, string label, double initial) => new(key, label, "元", initial, 2);
    private static Field Rate(string key, string label, double initial) => new(key, label, "%", initial, 2);
    /// <summary>
    /// A positive max marks a whole-number field. Sent rounds and clamps such fields, and
    /// Parameters sends them as ints. The inflation "years" field uses the plain constructor with
    /// max 0, so it is sent unrounded.
    /// </summary>
    private static Field Whole(string key, string label, string unit, double initial, int max)
        => new(key, label, unit, initial, 0, max);
    /// <summary>
    /// Commercial hides the fund pair, fund hides the commercial pair, and combined shows both. Any
    /// other key, such as years, is always shown.
    /// </summary>
    private static bool LoanShows(Field f) => f.Key switch {
        "principal" or "rate_percent" => loanKind != "fund",
        "fund_principal" or "fund_rate_percent" => loanKind != "commercial",
        _ => true,
    };
    /// <summary>
    /// Only the combined kind renames fields, so that the two amount/rate pairs can be told apart.
    /// Other kinds keep the label from the table.
    /// </summary>
    private static string LoanLabel(Field f) => loanKind is not "combined" ? f.Label : f.Key switch {
        "principal" => "商业贷款金额",
        "rate_percent" => "商业贷款利率",
        "fund_principal" => "公积金贷款金额",
        "fund_rate_percent" => "公积金贷款利率",
        _ => f.Label,
    };

    /// <summary>
    /// The counter asked lives outside Load, so picking another calculator also invalidates replies
    /// still pending for the previous one.
    /// </summary>
    public static UIElement Page(Engine engine) {
        var content = new StackPanel { Spacing = 18 };
        // If the remembered id matches no entry, the first calculator is used. The selection is
        // set before the handler is attached, so the first Load only happens through the explicit
        // call below.
        var picker = new ComboBox { ItemsSource = All, SelectedItem = All.FirstOrDefault(x => x.Id == selected) ?? All[0], MinWidth = 240 };
        int asked = 0;
        // Clears and rebuilds the form and result area. values is the array stored in typed, so
        // edits made here outlive the rebuild.
        void Load(Calc calc) {
            content.Children.Clear();
            var values = Values(calc);
            var results = new StackPanel { Spacing = 14 };
            if (calc.Id == "return") content.Children.Add(Heading("一笔投入的年化收益"));
            // Compute is passed as the change callback, so every input edit, toggle or loan-kind
            // switch triggers a new request.
            content.Children.Add(Capped(Inputs(calc, values, Compute), 560));
            content.Children.Add(results);
            if (calc.Id == "return") content.Children.Add(FlowsSection(engine));
            Compute();

            async void Compute() {
                // Each call takes a new ticket. After the await, a reply is dropped unless no
                // newer call has started. For example, with edits A then B, A's reply is discarded
                // whether it arrives before or after B's.
                int mine = ++asked;
                try {
                    var r = await engine.Request("calculator", Parameters(calc, values));
                    if (mine != asked) return;
                    results.Children.Clear();
                    Fill(engine, results, calc, values, r);
                } catch (Exception ex) {
                    if (mine != asked) return;
                    results.Children.Clear();
                    var error = Ui.Text("出错了：" + ex.Message, foreground: Ui.Solid(Ui.Red));
                    error.TextWrapping = TextWrapping.Wrap;
                    results.Children.Add(error);
                }
            }
        }
        picker.SelectionChanged += (_, _) => {
            // A null selection is ignored.
            if (picker.SelectedItem is not Calc calc) return;
            selected = calc.Id;
            Load(calc);
        };
        var panel = new StackPanel { Spacing = 18 };
        panel.Children.Add(picker);
        panel.Children.Add(content);
        Load((Calc)picker.SelectedItem);
        // Horizontal scrolling is off so content wraps to the window width. Capped stops the
        // column from growing past 820.
        return new ScrollViewer { Content = Capped(panel, 820), Padding = new Thickness(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// The first call seeds the array from each field's Initial value and stores it. Later calls
    /// return that same array.
    /// </summary>
    private static double[] Values(Calc calc) => typed.TryGetValue(calc.Id, out var values) ? values
        : typed[calc.Id] = [.. calc.Fields.Select(f => f.Initial)];
    /// <summary>
    /// With nothing stored, tax defaults to taxing the bonus separately, and loan and prepay
    /// default to equal installments.
    /// </summary>
    private static bool Toggle(Calc calc) => toggles.GetValueOrDefault(calc.Id, calc.Id == "tax");
    /// <summary>
    /// Non-finite input, such as a cleared box, is sent as 0. Whole-number fields are rounded
    /// (banker's rounding, so 2.5 becomes 2) and clamped to 0..Max: a loan years of 30.6 becomes
    /// 31, 150 becomes 100, and -3 becomes 0. Other fields pass through unchanged, negatives
    /// included.
    /// </summary>
    private static double Sent(Field f, double v) {
        if (!double.IsFinite(v)) return 0;
        return f.Max > 0 ? Math.Clamp(Math.Round(v), 0, f.Max) : v;
    }
    /// <summary>
    /// Looks a field up by key and returns its sanitised value. An unknown key yields 0 instead of
    /// throwing.
    /// </summary>
    private static double Value(Calc calc, double[] values, string key) {
        int index = Array.FindIndex(calc.Fields, f => f.Key == key);
        return index >= 0 ? Sent(calc.Fields[index], values[index]) : 0;
    }

    /// <summary>
    /// Every field is sent under its own key, whole-number fields as ints. Some calculators then
    /// get extra or overridden keys.
    /// </summary>
    private static JsonObject Parameters(Calc calc, double[] values) {
        var p = new JsonObject { ["kind"] = calc.Id };
        for (int i = 0; i < calc.Fields.Length; i++) {
            var field = calc.Fields[i];
            double v = Sent(field, values[i]);
            p[field.Key] = field.Max > 0 ? (int)v : v;
        }
        switch (calc.Id) {
            case "loan":
                // The request zeroes the principal of the part that is hidden, so only the shown
                // loan is computed; both rates are still sent.
                if (loanKind == "fund") p["principal"] = 0;
                if (loanKind == "commercial") p["fund_principal"] = 0;
                // Term in months from the clamped years, for example 30 becomes 360.
                p["months"] = (int)Value(calc, values, "years") * 12;
                p["equal_principal"] = Toggle(calc);
                break;
            case "prepay":
                // The prepayment never exceeds the remaining principal: 900000 against 800000
                // remaining is sent as 800000.
                p["prepayment"] = Math.Min(Value(calc, values, "prepayment"), Value(calc, values, "remaining"));
                p["equal_principal"] = Toggle(calc);
                break;
            case "tax":
                p["bonus_separately"] = Toggle(calc);
                break;
        }
        return p;
    }

    /// <summary>
    /// Builds one row per field, plus extra controls for loan, prepay and tax. For loan, the rows
    /// and their headings are kept in loanRows, so a kind switch can update visibility and labels
    /// without rebuilding the form.
    /// </summary>
    private static Border Inputs(Calc calc, double[] values, Action changed) {
        var stack = new StackPanel { Spacing = 10 };
        var loanRows = new List<(Field Field, FrameworkElement Row, TextBlock Head)>();
        if (calc.Id == "loan") {
            var kinds = new RadioButtons {
                MaxColumns = 3,
                SelectedIndex = Math.Max(0, Array.FindIndex(LoanKinds, k => k.Kind == loanKind)),
            };
            foreach (var kind in LoanKinds) kinds.Items.Add(kind.Title);
            kinds.SelectionChanged += (_, _) => {
                // Ignores a cleared selection and reselecting the current kind, which avoids a
                // needless request.
                if (kinds.SelectedIndex < 0 || LoanKinds[kinds.SelectedIndex].Kind == loanKind) return;
                loanKind = LoanKinds[kinds.SelectedIndex].Kind;
                foreach (var (field, row, head) in loanRows) {
                    row.Visibility = LoanShows(field) ? Visibility.Visible : Visibility.Collapsed;
                    head.Text = LoanLabel(field);
                }
                changed();
            };
            var head = Ui.Text("贷款类型");
            head.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(Ui.Row([Ui.Px(110), Ui.Star()], head, kinds));
        }
        for (int i = 0; i < calc.Fields.Length; i++) {
            var field = calc.Fields[i];
            // The index is copied so each handler keeps its own position; the for variable is a
            // single variable shared by all iterations.
            int index = i;
            // A NaN value is shown as an empty box.
            var box = Ui.Number(double.IsNaN(values[i]) ? null : values[i], field.Digits, 130);
            if (field.Max > 0) { box.Minimum = 0; box.Maximum = field.Max; }
            box.ValueChanged += (_, _) => {
                double v = box.Value;
                // Fractional input in a whole-number field is rounded and written back to the box.
                // That write raises ValueChanged again, and the Equals check below keeps the
                // second pass from starting another request.
                if (field.Max > 0 && !double.IsNaN(v) && v != Math.Round(v)) box.Value = v = Math.Round(v);
                // Equals treats NaN as equal to NaN, so clearing an already empty box does not
                // recompute.
                if (values[index].Equals(v)) return;
                values[index] = v;
                changed();
            };
            var head = Ui.Text(calc.Id == "loan" ? LoanLabel(field) : field.Label);
            head.TextWrapping = TextWrapping.Wrap;
            head.VerticalAlignment = VerticalAlignment.Center;
            var unit = Ui.Secondary(field.Unit, 13);
            unit.VerticalAlignment = VerticalAlignment.Center;
            var row = Ui.Row([Ui.Star(), Ui.Px(130), Ui.Px(30)], head, box, unit);
            if (calc.Id == "loan") {
                row.Visibility = LoanShows(field) ? Visibility.Visible : Visibility.Collapsed;
                loanRows.Add((field, row, head));
            }
            stack.Children.Add(row);
        }
        if (calc.Id is "loan" or "prepay") {
            // Index 1 means equal principal, matching the stored toggle.
            var method = new ComboBox { ItemsSource = new[] { "等额本息", "等额本金" }, SelectedIndex = Toggle(calc) ? 1 : 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            method.SelectionChanged += (_, _) => { toggles[calc.Id] = method.SelectedIndex == 1; changed(); };
            var head = Ui.Text("还款方式");
            head.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(Ui.Row([Ui.Star(), Ui.Px(172)], head, method));
        }
        if (calc.Id == "tax") {
            var separately = new CheckBox { Content = "年终奖单独计税", IsChecked = Toggle(calc) };
            // A null IsChecked is stored as false.
            separately.Click += (_, _) => { toggles[calc.Id] = separately.IsChecked ?? false; changed(); };
            stack.Children.Add(separately);
        }
        return Ui.Card(stack);
    }

    /// <summary>
    /// The input is already in percent, formatted with two decimals in the invariant culture: 3.1
    /// gives "3.10%".
    /// </summary>
    private static string Percent(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Rounds to cents for display and turns NaN or infinity into 0.
    /// </summary>
    private static decimal Dec(double value) => double.IsFinite(value) ? (decimal)Math.Round(value, 2) : 0;

    private static TextBlock Heading(string value) { var t = Ui.Text(value, 15, bold: true); t.TextWrapping = TextWrapping.Wrap; return t; }
    private static TextBlock Note(string value) { var t = Ui.Secondary(value); t.TextWrapping = TextWrapping.Wrap; return t; }

    /// <summary>
    /// N reads a reply key as a decimal, M formats it as money, and V reads a sanitised input. note
    /// starts as the calculator's note; some cases replace or extend it, and it is added at the end
    /// only if it is non-empty.
    /// </summary>
    private static void Fill(Engine engine, StackPanel panel, Calc calc, double[] values, JsonNode? r) {
        decimal N(string key) => Ui.Num(r?[key]);
        string M(string key) => Ui.Money(N(key));
        double V(string key) => Value(calc, values, key);
        bool toggled = Toggle(calc);
        string note = calc.Note;
        switch (calc.Id) {
            case "loan":
                // With equal principal, the first payment is labelled as the first month's,
                // because later payments fall.
                var items = new List<(string, string)> {
                    (toggled ? "首月月供" : "每月月供", M("first_payment")),
                    ("总利息", M("total_interest")), ("还款总额", M("total_payment")),
                };
                if (loanKind == "combined") {
                    items.Add(("其中商贷月供", M("commercial_first_payment")));
                    items.Add(("其中公积金月供", M("fund_first_payment")));
                }
                // Last payment and monthly decrease only make sense for equal principal, so they
                // appear only then.
                if (toggled) { items.Add(("末月月供", M("last_payment"))); items.Add(("每月递减", M("monthly_decrease"))); }
                panel.Children.Add(Tiles([.. items]));
                if (loanKind != "commercial") panel.Children.Add(Note("公积金贷款利率：5 年以上首套 2.6%、二套 3.075%（2025 年 5 月起）。额度和年限看当地公积金中心规定，组合贷款按商贷和公积金两笔分别计息，月供相加。"));
                // A missing or empty yearly breakdown skips the table.
                var years = r?["years"]?.AsArray() ?? [];
                if (years.Count > 0) panel.Children.Add(YearTable(years));
                // The save buttons are rebuilt on every reply, so they always carry the latest
                // inputs.
                panel.Children.Add(SaveAsLoan(engine, calc, values, toggled));
                break;
            case "prepay":
                // Months left come from the input and the shortened term from the reply. Math.Max
                // keeps the difference from going negative; 300 left with 240 after gives "60"
                // fewer.
                int left = (int)V("months_left");
                int shorter = (int)Ui.Num(r?["shorter"]?["months"]);
                var keepPayment = Ui.Num(r?["keep"]?["first_payment"]);
                var lowerPayment = Ui.Num(r?["lower"]?["first_payment"]);
                panel.Children.Add(Heading("缩短年限：月供大致不变，提前还清"));
                panel.Children.Add(Tiles(("节省利息", M("saved_by_shorter")), ("剩余期数", $"{shorter} 个月（少 {Math.Max(left - shorter, 0)} 个月）"),
                    ("月供", Ui.Money(Ui.Num(r?["shorter"]?["first_payment"])))));
                panel.Children.Add(Heading("减少月供：期限不变，每月少还"));
                // The monthly saving is the first payment when keeping the term minus the first
                // payment after lowering it.
                panel.Children.Add(Tiles(("节省利息", M("saved_by_lower")), ("新月供", Ui.Money(lowerPayment)), ("每月少还", Ui.Money(keepPayment - lowerPayment))));
                // Replaces the default note, putting the remaining interest without prepayment in
                // front of it.
                note = "不提前还款时，剩余利息共 " + Ui.Money(Ui.Num(r?["keep"]?["total_interest"])) + "。" + calc.Note;
                break;
            case "growth":
                decimal value = N("value"), gain = N("gain");
                panel.Children.Add(Tiles(("期末总额", M("value")), ("累计投入", M("invested")), ("收益", M("gain")),
                    ("收益占比", Percent(value > 0 ? gain / value * 100 : 0))));
                var growth = r?["years"]?.AsArray() ?? [];
                if (growth.Count > 0) panel.Children.Add(GrowthChart(growth));
                break;
            case "return":
                var annualized = r?["annualized"];
                var total = r?["total"];
                // A missing key shows a dash. total is scaled by 100 while annualized is shown as
                // given. The gain is computed locally from the inputs: 118000 - 100000 = 18000.
                panel.Children.Add(Tiles(("年化收益率", annualized is null ? "—" : Percent(Ui.Num(annualized))),
                    ("累计收益率", total is null ? "—" : Percent(Ui.Num(total) * 100)), ("收益", Ui.Money(Dec(V("end") - V("start"))))));
                break;
            case "retirement":
                decimal gap = N("gap");
                // A positive gap leads with the extra monthly saving needed; otherwise a check
                // mark.
                panel.Children.Add(Tiles((gap > 0 ? "每月还要多存" : "目前的储蓄够用", gap > 0 ? M("extra_monthly") : "✓"),
                    ("退休时需要备好", M("needed")), ("按现在的储蓄到时能有", M("projected")),
                    ("缺口", M("gap")), ("退休第一年每月开销", M("monthly_expense_then"))));
                break;
            case "tax":
                panel.Children.Add(Tiles(("全年个税", M("total_tax")), ("税后收入", M("after_tax")),
                    ("平均每月到手", Ui.Money(N("after_tax") / 12)), ("工资部分税率", Percent(N("rate_percent"))),
                    ("实际税负", Percent(N("effective_percent"))), (toggled ? "年终奖个税" : "应纳税所得额", toggled ? M("bonus_tax") : M("taxable"))));
                // Only when there is a bonus does the note compare with the reply's total under
                // the other treatment.
                if (V("bonus") > 0) note += $"\n年终奖改为{(toggled ? "并入综合所得" : "单独计税")}，全年个税是 {Ui.Money(N("other_way_total_tax"))}，{(N("other_way_total_tax") < N("total_tax") ? "更省" : "不更省")}。";
                break;
            case "deposit":
                decimal months = (decimal)V("months");
                // Interest spread over the term: 10500 over 36 months is about 291.67 a month. A
                // zero term shows 0.
                panel.Children.Add(Tiles(("到期利息", M("interest")), ("到期本息", M("total")), ("每月相当于", Ui.Money(months > 0 ? N("interest") / months : 0))));
                break;
            case "installment":
                panel.Children.Add(Tiles(("真实年化利率", Percent(N("apr_percent"))), ("看起来的年费率", Percent(N("nominal_percent"))), ("每期还款", M("period_payment")), ("总手续费", M("total_fee"))));
                break;
            case "inflation":
                decimal amount = Dec(V("amount"));
                // Drop in purchasing power: 10000 now worth 6103 gives 38.97%. A zero amount shows
                // 0.
                panel.Children.Add(Tiles(("到时要花多少才买到今天的东西", M("future_cost")), ("到时这笔钱只相当于今天的", M("purchasing_power")), ("购买力下降", Percent(amount > 0 ? (1 - N("purchasing_power") / amount) * 100 : 0))));
                break;
            case "rent_or_buy":
                // A missing buying_wins is read as false, so the headline then favours renting.
                // The amount shown is the absolute difference in worth.
                bool buyingWins = r?["buying_wins"]?.GetValue<bool>() ?? false;
                panel.Children.Add(Tiles(((buyingWins ? "买房更划算，多出" : "租房更划算，多出"), Ui.Money(Math.Abs(N("buyer_worth") - N("renter_worth")))),("买房到时净资产", M("buyer_worth")), ("租房到时净资产", M("renter_worth")),
                    ("月供", M("monthly_mortgage")), ("到时房子值", M("home_value")), ("还欠银行", M("loan_left"))));
                break;
            // Reached by "education", the only id in the table without its own case.
            default:
                panel.Children.Add(Tiles(("每月需要存", M("monthly_saving")), ("入学时需要备好", M("needed_at_start")), ("学费总额（到时的钱）", M("total_cost")), ("已有储蓄到时能有", M("projected_savings"))));
                break;
        }
        if (note.Length > 0) panel.Children.Add(Note(note));
    }

    /// <summary>
    /// Makes one button for each loan part that is shown, two for combined. Each button opens
    /// Loans.Edit prefilled with that part's principal, rate, method and term. A button is disabled
    /// while its principal or the years is zero.
    /// </summary>
    private static StackPanel SaveAsLoan(Engine engine, Calc calc, double[] values, bool equalPrincipal) {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Read when the reply is rendered; the button handlers below use these captured values.
        var years = (int)Value(calc, values, "years");
        bool split = loanKind == "combined";
        void Save(string title, string name, string principalKey, string rateKey) {
            double principal = Value(calc, values, principalKey);
            var button = new Button { Content = title, IsEnabled = principal > 0 && years > 0 };
            button.Click += async (_, _) => await Loans.Edit(engine, button.XamlRoot, null, new JsonObject {
                ["name"] = name,
                ["principal"] = principal,
                ["annual_rate_percent"] = Value(calc, values, rateKey),
                ["method_code"] = equalPrincipal ? "equalPrincipal" : "equalInstallment",
                ["term_months"] = years * 12,
                ["term_unit"] = "year",
            });
            buttons.Children.Add(button);
        }
        if (loanKind is not "fund") Save(split ? "商贷存为借贷…" : "存为借贷…", split ? "商业房贷" : "房贷", "principal", "rate_percent");
        if (loanKind is not "commercial") Save(split ? "公积金贷款存为借贷…" : "存为借贷…", "公积金贷款", "fund_principal", "fund_rate_percent");
        return buttons;
    }

    /// <summary>
    /// Right-aligned table cell; header cells use the secondary text style.
    /// </summary>
    internal static TextBlock Cell(string s, bool head = false) => Ui.Right(head ? Ui.Secondary(s) : Ui.Text(s, 13));

    /// <summary>
    /// The first tile is the headline: larger bold text and a tinted background. Tiles flow into as
    /// many equal columns as the width allows, and the layout is redone when the grid is resized.
    /// </summary>
    private static Grid Tiles(params (string Label, string Value)[] items) {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        var tiles = new List<Border>();
        for (int i = 0; i < items.Length; i++) {
            bool headline = i == 0;
            var label = Ui.Secondary(items[i].Label);
            label.TextWrapping = TextWrapping.Wrap;
            // Each figure keeps one line; at the narrowest width it shrinks with a forced scale
            // instead of wrapping, so every row stays the same height.
            var body = Ui.Text(items[i].Value, headline ? 20 : 17, bold: headline);
            body.TextTrimming = TextTrimming.None;
            var fit = new Viewbox { Child = body, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, Height = headline ? 28 : 24 };
            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(label);
            content.Children.Add(fit);
            var tile = Ui.Card(content, 12);
            if (headline) {
                var c = Ui.Accent;
                // Alpha 31 of 255 tints the accent colour to about 12% when the warm theme is off.
                tile.Background = Ui.Warm ? Ui.Solid(Ui.BrandSoft) : Ui.Solid(Color.FromArgb(31, c.R, c.G, c.B));
            }
            tiles.Add(tile);
            grid.Children.Add(tile);
        }
        int columns = 0;
        void Fit(double width) {
            // Each column needs about 160 plus 12 spacing, so width + 12 is divided by 172: 700
            // gives 4 columns, 340 gives 2, and anything under 160 still gives 1.
            int wanted = Math.Max(1, (int)((width + 12) / 172));
            // SizeChanged fires often, so the grid is only rebuilt when the column count changes.
            if (wanted == columns) return;
            columns = wanted;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (int i = 0; i < wanted; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star() });
            // Rows are the ceiling of tiles over columns: 6 tiles in 4 columns need 2 rows.
            for (int r = 0; r < (tiles.Count + wanted - 1) / wanted; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < tiles.Count; i++) {
                Grid.SetColumn(tiles[i], i % wanted);
                Grid.SetRow(tiles[i], i / wanted);
            }
        }
        // Lays out for an assumed width of 340 until the first SizeChanged reports the real one.
        Fit(340);
        grid.SizeChanged += (_, e) => Fit(e.NewSize.Width);
        return grid;
    }

    /// <summary>
    /// One row per year holding payment, principal, interest and remaining balance, with odd rows
    /// striped. The 520 minimum width scrolls sideways in narrow windows, and vertical scrolling is
    /// left to the page.
    /// </summary>
    private static Border YearTable(JsonArray years) {
        var cols = new[] { Ui.Px(36), Ui.Star(), Ui.Star(), Ui.Star(), Ui.Star() };
        var grid = new StackPanel { MinWidth = 520 };
        var head = Ui.Row(cols, Ui.Secondary("年"), Cell("", true), Cell("", true), Cell("", true), Cell("", true));
        head.Padding = new Thickness(6, 4, 6, 6);
        grid.Children.Add(head);
        var stripe = Ui.Warm ? Ui.Solid(Ui.WarmBand) : Ui.Res("SubtleFillColorSecondaryBrush");
        for (int i = 0; i < years.Count; i++) {
            var y = years[i];
            var row = Ui.Row(cols,
                Ui.Text(Ui.Num(y?["year"]).ToString("0", System.Globalization.CultureInfo.InvariantCulture), 13),
                Cell(Ui.Money(Ui.Num(y?["payment"]))), Cell(Ui.Money(Ui.Num(y?["principal"]))),
                Cell(Ui.Money(Ui.Num(y?["interest"]))), Cell(Ui.Money(Ui.Num(y?["remaining"]))));
            row.Padding = new Thickness(6, 4, 6, 4);
            row.CornerRadius = new CornerRadius(4);
            if (i % 2 == 1) row.Background = stripe;
            grid.Children.Add(row);
        }
        var scroll = new ScrollViewer { Content = grid, Padding = new Thickness(0, 0, 0, 12) };
        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.VerticalScrollMode = ScrollMode.Disabled;
        return Ui.Card(scroll);
    }

    /// <summary>
    /// Bar heights scale against the largest value, with a floor of 1 so an all-zero series cannot
    /// divide by zero. Each column stacks two bottom-aligned bars: the translucent total behind and
    /// the solid invested amount in front. With a max of 300000, a value of 150000 is 70 of 140
    /// pixels tall.
    /// </summary>
    private static Border GrowthChart(JsonArray years) {
        double max = Math.Max(1, years.Max(y => (double)Ui.Num(y?["value"])));
        var c = Ui.Accent;
        // Alpha 89 of 255 makes the total bar about 35% opaque.
        var total = Color.FromArgb(89, c.R, c.G, c.B);
        // Year labels are drawn only up to 15 bars; longer series get a range in the legend
        // instead.
        bool labels = years.Count <= 15;
        var bars = new Grid { Height = 140, ColumnSpacing = years.Count > 40 ? 1 : 4 };
        var ruler = new Grid { ColumnSpacing = bars.ColumnSpacing };
        for (int i = 0; i < years.Count; i++) {
            var y = years[i];
            decimal invested = Ui.Num(y?["invested"]), value = Ui.Num(y?["value"]);
            string year = Ui.Num(y?["year"]).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // The transparent background makes the whole column hit-testable, so the tooltip
            // appears even above the bars.
            var stack = new Grid { MaxWidth = 28, Background = Ui.Solid(Microsoft.UI.Colors.Transparent) };
            stack.Children.Add(new Border {
                Height = Math.Clamp(140 * (double)value / max, 0, 140), VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(3), Background = Ui.Solid(total),
            });
            stack.Children.Add(new Border {
                Height = Math.Clamp(140 * (double)invested / max, 0, 140), VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(3), Background = Ui.Solid(c),
            });
            ToolTipService.SetToolTip(stack, $"第 {year} 年：投入 {Ui.Money(invested)}，总额 {Ui.Money(value)}");
            bars.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star() });
            Grid.SetColumn(stack, i);
            bars.Children.Add(stack);
            if (labels) {
                var t = Ui.Secondary(year, 10); t.HorizontalAlignment = HorizontalAlignment.Center;
                ruler.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star() });
                Grid.SetColumn(t, i);
                ruler.Children.Add(t);
            }
        }
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        legend.Children.Add(Ui.Text("■ 累计投入", 12, foreground: Ui.Solid(c)));
        legend.Children.Add(Ui.Text("■ 总额", 12, foreground: Ui.Solid(total)));
        if (!labels) legend.Children.Add(Ui.Secondary($"第 1 年 → 第 {years.Count} 年", 12));
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(bars);
        if (labels) content.Children.Add(ruler);
        content.Children.Add(legend);
        return Ui.Card(content);
    }

    /// <summary>
    /// An editable list of dated cash flows with its own ticket counter, which the return
    /// calculator shows below its main form. Every edit changes a Flow in the static list, then
    /// recomputes and, for structural changes, rebuilds the rows.
    /// </summary>
    private static StackPanel FlowsSection(Engine engine) {
        var list = new StackPanel { Spacing = 8 };
        var results = new StackPanel();
        int asked = 0;

        async void Compute() {
            int mine = ++asked;
            try {
                var points = new JsonArray();
                // Non-finite amounts, such as a cleared box, are left out of both the request and
                // the net sum.
                double net = 0;
                foreach (var flow in flows) {
                    if (!double.IsFinite(flow.Amount)) continue;
                    net += flow.Amount;
                    points.Add(new JsonObject { ["date"] = Periods.Day(flow.Date), ["amount"] = flow.Amount });
                }
                var r = await engine.Request("calculator", new JsonObject { ["kind"] = "return", ["flows"] = points });
                if (mine != asked) return;
                results.Children.Clear();
                // A missing xirr key shows an explanatory message instead of a percentage. The net
                // gain is the local sum: -10000 - 10000 + 23000 = 3000 for the example flows.
                results.Children.Add(Tiles(("XIRR 年化", r?["xirr"] is { } x ? Percent(Ui.Num(x)) : "算不出（需要有投入也有取回）"),
                    ("净收益", Ui.Money(Dec(net)))));
            } catch (Exception ex) {
                // Same stale-reply rule as the main Compute.
                if (mine != asked) return;
                results.Children.Clear();
                var error = Ui.Text("出错了：" + ex.Message, foreground: Ui.Solid(Ui.Red));
                error.TextWrapping = TextWrapping.Wrap;
                results.Children.Add(error);
            }
        }

        // Rebuilds every row from the list. Row handlers hold the Flow object itself, so edits
        // land in the shared list.
        void Show() {
            list.Children.Clear();
            foreach (var flow in flows) {
                var date = new CalendarDatePicker {
                    Date = flow.Date, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // A cleared date is ignored, and the flow keeps its previous date.
                date.DateChanged += (_, _) => { if (date.Date is { } picked) { flow.Date = picked.Date; Compute(); } };
                var amount = Ui.Number(double.IsNaN(flow.Amount) ? null : flow.Amount, 2, 104);
                amount.ValueChanged += (_, _) => { flow.Amount = amount.Value; Compute(); };
                // Removing is disabled at two flows or fewer. Enabled states are only refreshed
                // when Show runs again.
                var remove = new HyperlinkButton { Content = "移除", IsEnabled = flows.Count > 2 };
                // Show runs after the removal so the remaining rows and their enabled states are
                // redrawn.
                remove.Click += (_, _) => { flows.Remove(flow); Show(); Compute(); };
                list.Children.Add(Ui.Row([Ui.Star(), Ui.Px(104), GridLength.Auto], date, amount, remove));
            }
        }
        var add = new HyperlinkButton { Content = "添加一笔" };
        // A new flow starts today with amount 0, which counts toward neither inflows nor outflows.
        add.Click += (_, _) => { flows.Add(new Flow(DateTime.Today, 0)); Show(); Compute(); };
        var box = new StackPanel { Spacing = 8 };
        box.Children.Add(list);
        box.Children.Add(add);

        var section = new StackPanel { Spacing = 14 };
        section.Children.Add(Heading("多笔进出的内部收益率（XIRR）"));
        section.Children.Add(Note("投入记负数，取回（或现在的市值）记正数。适合定投、分批买卖。"));
        section.Children.Add(Capped(Ui.Card(box, 12), 560));
        section.Children.Add(results);
        Show();
        Compute();
        return section;
    }

    /// <summary>
    /// A single star column with a MaxWidth lets the child fill the available width up to max, then
    /// stop growing.
    /// </summary>
    private static Grid Capped(FrameworkElement child, double max) {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(), MaxWidth = max });
        grid.Children.Add(child);
        return grid;
    }

    /// <summary>
    /// Max &gt; 0 marks a whole-number field, bounding both the box and the sent value. Digits sets
    /// the decimals shown in the box.
    /// </summary>
    private record Field(string Key, string Label, string Unit, double Initial, int Digits = 2, int Max = 0);
    /// <summary>
    /// ToString returns the title so the picker ComboBox displays it.
    /// </summary>
    private record Calc(string Id, string Title, Field[] Fields, string Note = "") {
        public override string ToString() => Title;
    }
    /// <summary>
    /// A mutable class rather than a record, so row handlers can change a list entry in place.
    /// </summary>
    private sealed class Flow(DateTime date, double amount) { public DateTime Date = date; public double Amount = amount; }
}
