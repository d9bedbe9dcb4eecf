/*
 * Turns the ledger's totals into three health readings and builds the diagnosis and planning
 * pages. Diagnose only does arithmetic and has no UI. Diagnosis passes it the ledger_overview
 * figures, then shows each reading as a card and again in the status bar. Planning reads the
 * unarchived savings goals and the plans, keeps the active plans due within three months, and
 * totals them per currency.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

/// <summary>
/// 财务诊断与财务规划两页。
/// </summary>
internal static class Analysis
{
    /// <summary>
    /// One health figure with its one-line reading. Value is null where the figure has no base;
    /// Level 0 is sound, 1 worth watching, 2 a problem, -1 nothing to judge yet.
    /// </summary>
    public record Reading(decimal? Value, string Text, int Level);

    /// <summary>
    /// The debt-to-asset ratio, this month's savings rate, and how many months of this month's
    /// expense the net worth covers. Liabilities are the positive total owed, as ledger_overview
    /// gives them.
    /// </summary>
    public static (Reading Debt, Reading Savings, Reading Cover) Diagnose(
        decimal assets, decimal liabilities, decimal netWorth, decimal income, decimal expense)
    {
        // Thresholds are inclusive. For example, liabilities 4000 against assets 10000 gives 0.4,
        // which is level 1; exactly 0.3 would still be level 0. With no assets there is no ratio,
        // and any debt counts as level 2.
        var debt = assets <= 0
            ? liabilities > 0 ? new Reading(null, "没有资产，负债只能靠以后的收入来还。", 2)
                : new Reading(null, "还没有记下资产和负债。", -1)
            : (liabilities / assets) switch
            {
                <= 0.3m and var r => new Reading(r, "负债不重，在稳妥的范围内。", 0),
                <= 0.6m and var r => new Reading(r, "负债偏高，留意每月的还款压力。", 1),
                var r => new Reading(r, "负债过重，先把负债降下来。", 2),
            };
        // Income 5000 and expense 4000 give 0.2, level 1. Expense 6000 gives -0.2, level 2. With
        // no income the rate has no base, so Value stays null.
        var savings = income <= 0
            ? expense > 0 ? new Reading(null, "本月还没有收入，开支都在动用积蓄。", 2)
                : new Reading(null, "本月还没有收支记录。", -1)
            : ((income - expense) / income) switch
            {
                >= 0.3m and var r => new Reading(r, "能存下三成以上的收入，储蓄习惯很好。", 0),
                >= 0.1m and var r => new Reading(r, "有结余，还可以再多存一点。", 1),
                >= 0m and var r => new Reading(r, "结余很少，开支快赶上收入了。", 1),
                var r => new Reading(r, "本月入不敷出，开支超过了收入。", 2),
            };
        // Net worth 30000 over a monthly expense of 5000 gives 6, level 0. A net worth of zero or
        // below reads as 0 months at level 2 rather than a negative count.
        var cover = expense <= 0
            ? new Reading(null, "本月还没有支出，算不出能撑多久。", -1)
            : netWorth <= 0 ? new Reading(0m, "净资产不足以应付开支，没有应急的余地。", 2)
            : (netWorth / expense) switch
            {
                >= 6m and var m => new Reading(m, "够撑半年以上，能从容应对意外。", 0),
                >= 3m and var m => new Reading(m, "够撑三到六个月，最好攒到六个月。", 1),
                var m => new Reading(m, "撑不到三个月，先攒一笔应急金。", 2),
            };
        return (debt, savings, cover);
    }

    /// <summary>标题在上，内容在下面滚动。</summary>
    static UIElement Page(string title, UIElement body) => MainWindow.Titled(title,
        new ScrollViewer { Content = body, Padding = new Thickness(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

    /// <summary>
    /// Uses the invariant culture with one decimal, so 3 becomes "3.0 个月" on any system locale.
    /// </summary>
    static string Months(decimal m) => m.ToString("0.0", CultureInfo.InvariantCulture) + " 个月";

    // ---- 财务诊断 ----

    /// <summary>财务诊断：从账面和本月收支看三项指标，各带一句解读。</summary>
    public static async Task<UIElement> Diagnosis(Engine engine, DataPages.StatusSetter status)
    {
        // A null reply becomes an empty object, so the lookups below read missing keys instead of
        // dereferencing null.
        var o = await engine.Call("ledger_overview") ?? new JsonObject();
        var month = o["this_month"];
        var (debt, savings, cover) = Diagnose(Ui.Num(o["assets"]), Ui.Num(o["liabilities"]), Ui.Num(o["net_worth"]),
            Ui.Num(month?["income"]), Ui.Num(month?["expense"]));

        // Level -1, or any other value, falls to the muted colour.
        static Windows.UI.Color Tone(Reading r) => r.Level switch { 0 => Ui.Green, 1 => Ui.Orange, 2 => Ui.Red, _ => Ui.Muted };
        // A reading without a value shows a dash in both the card and the status bar.
        static string Shown(Reading r, Func<decimal, string> format) => r.Value is { } v ? format(v) : "—";
        static Border Card(string title, Reading r, Func<decimal, string> format)
        {
            var box = new StackPanel { Spacing = 8 };
            box.Children.Add(Ui.Secondary(title));
            box.Children.Add(Ui.Text(Shown(r, format), 26, true, Ui.Solid(Tone(r))));
            var reading = Ui.Text(r.Text, 14);
            reading.TextWrapping = TextWrapping.Wrap;
            box.Children.Add(reading);
            return Ui.Card(box);
        }

        var page = Ui.Staggered(new StackPanel { Spacing = 16 });
        var basis = Ui.Secondary($"按今天（{Ui.Str(o["today"])}）的账面和本月的收支计算：资产负债率 = 负债 ÷ 资产，储蓄率 = 本月结余 ÷ 本月收入，应急月数 = 净资产 ÷ 本月支出。", 13);
        basis.TextWrapping = TextWrapping.Wrap;
        page.Children.Add(basis);
        page.Children.Add(Ui.CardRow(
            Card("资产负债率", debt, v => Ui.Pct(v)),
            Card("本月储蓄率", savings, v => Ui.Pct(v)),
            Card("净资产够用", cover, Months)));
        // The status bar repeats the three figures, and only level 2 is coloured red.
        status(("资产负债率", Shown(debt, v => Ui.Pct(v)), debt.Level == 2 ? Ui.Red : null),
            ("储蓄率", Shown(savings, v => Ui.Pct(v)), savings.Level == 2 ? Ui.Red : null),
            ("应急", Shown(cover, Months), cover.Level == 2 ? Ui.Red : null));
        return Page("财务诊断", page);
    }

    // ---- 财务规划 ----

    /// <summary>财务规划：存钱目标的进度，和未来三个月到期的计划。</summary>
    public static async Task<UIElement> Planning(Engine engine, DataPages.StatusSetter status)
    {
        var goals = (await engine.Call("list_savings_goals", new JsonObject { ["archived"] = false }))?["goals"]?.AsArray()
            .Select(g => g!).ToList() ?? [];
        // The string comparison against next_date orders correctly only when both dates share a
        // fixed-width year-month-day form. It has no lower bound, so overdue plans are kept too.
        var horizon = Periods.Day(DateTime.Today.AddMonths(3));
        // Only active plans whose next date falls within the coming three months.
        var plans = (await engine.Call("list_plans"))?["plans"]?.AsArray().Select(p => p!)
            .Where(p => p["active"]?.GetValue<bool>() == true && string.CompareOrdinal(Ui.Str(p["next_date"]), horizon) <= 0)
            .OrderBy(p => Ui.Str(p["next_date"])).ToList() ?? [];

        var page = Ui.Staggered(new StackPanel { Spacing = 16 });

        var saving = new StackPanel { Spacing = 10 };
        saving.Children.Add(Ui.Text("存钱目标", 16, true));
        foreach (var g in goals)
        {
            var line = $"已存 {Ui.Money(Ui.Num(g["saved"]))} / 目标 {Ui.Money(Ui.Num(g["target"]))}";
            // A completed goal shows 已完成 in place of the next deposit. The next deposit appears
            // only when next_due is non-empty.
            if (g["complete"]?.GetValue<bool>() == true) line += " · 已完成";
            else if (Ui.Str(g["next_due"]) is { Length: > 0 } next) line += $" · 下次 {next} 存 {Ui.Money(Ui.Num(g["next_amount"]))}";
            var item = new StackPanel { Spacing = 4 };
            item.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto], Ui.Text(Ui.Str(g["name"])), Ui.Right(Ui.Secondary(Ui.Pct(Ui.Num(g["progress"])), 13))));
            item.Children.Add(Ui.Bar((double)Ui.Num(g["progress"]), Ui.Brand));
            item.Children.Add(Ui.Secondary(line, 12));
            saving.Children.Add(item);
        }
        var saved = goals.Sum(g => Ui.Num(g["saved"]));
        var target = goals.Sum(g => Ui.Num(g["target"]));
        saving.Children.Add(goals.Count == 0
            ? Ui.Secondary("还没有存钱计划。在左边的「存钱计划」里新建一个。")
            : Ui.Text($"合计：已存 {Ui.Money(saved)} / 目标 {Ui.Money(target)}", 14, true));
        page.Children.Add(Ui.Card(saving));

        var coming = new StackPanel { Spacing = 8 };
        coming.Children.Add(Ui.Text("三个月内到期的计划", 16, true));
        foreach (var p in plans)
        {
            var t = p["template"]!;
            var kind = Ui.Str(t["kind"]);
            var amount = Ui.Num(t["amount"]);
            // Expense amounts are shown negated, in the plan's own currency.
            coming.Children.Add(Ui.Row([Ui.Px(100), Ui.Star(), Ui.Px(150)],
                Ui.Secondary(Ui.Str(p["next_date"])), Ui.Text(Ui.Str(p["name"])),
                Ui.Right(Ui.Text(Ui.Money(kind == "expense" ? -amount : amount, Ui.Str(t["currency"])), 14, color: Ui.Solid(Ui.KindColor(kind))))));
        }
        // Totals are kept per currency, so a foreign plan is not added to a yuan one.
        string Total(string kind) => string.Join(" + ", plans.Where(p => Ui.Str(p["template"]?["kind"]) == kind)
            .GroupBy(p => Ui.Str(p["template"]?["currency"]))
            .Select(c => Ui.Money(c.Sum(p => Ui.Num(p["template"]?["amount"])), c.Key is { Length: > 0 } k ? k : null))) is { Length: > 0 } s ? s : Ui.Money(0);
        // Total joins one sum per currency. For example, expense plans of 100 and 50 in one
        // currency and 20 in another give two amounts joined by " + ". With no plans of that kind
        // it shows zero money, and an empty currency code is passed as null.
        coming.Children.Add(plans.Count == 0
            ? Ui.Secondary("未来三个月没有到期的计划。")
            : Ui.Text($"合计（每个计划按下次的金额）：计划收入 {Total("income")}，计划支出 {Total("expense")}", 14, true));
        page.Children.Add(Ui.Card(coming));

        status(("存钱目标", goals.Count.ToString(CultureInfo.InvariantCulture), null), ("已存", Ui.Money(saved), Ui.Green),
            ("三个月内计划", plans.Count.ToString(CultureInfo.InvariantCulture), null));
        return Page("财务规划", page);
    }
}
