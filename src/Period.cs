using System;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Zalvavio;

/// <summary>
/// Time-period presets — a title shown on the chip and a key the whale's
/// <c>summary</c> command understands. A month starts on day <see cref="MonthStart"/> (set from budget.json's
/// `budgetStartDay`; default 1 = calendar month), so "this month" is e.g. May 5 – Jun 4 when that's 5.
/// </summary>
internal static class Periods
{
    public record Period(string Title, string Key)
    {
        /// <summary>
        /// Shows the title when a control displays the record.
        /// </summary>
        public override string ToString() => Title;
    }

    public static readonly Period[] All =
    [
        new("本月", "month"),
        new("上月", "lastMonth"),
        new("今年", "year"),
        new("去年", "lastYear"),
        new("近 12 个月", "last12"),
        new("全部", "all"),
        new("自定义", "custom"),
    ];

    /// <summary>Day of month a period starts; from budget.json's `budgetStartDay`.</summary>
    public static int MonthStart { get; set; } = 1;

    /// <summary>The month-period start (MonthStart-th) on/before <paramref name="day"/> — the first day of its month-period.</summary>
    public static DateTime MonthOf(DateTime day)
    {
        // MonthStart must be 1–28, or this constructor throws for a month too short to have that
        // day (e.g. 31 in April).
        var monthStart = new DateTime(day.Year, day.Month, MonthStart);
        // A day before MonthStart belongs to the previous period: with MonthStart 5, May 3 gives
        // Apr 5.
        return day.Day >= MonthStart ? monthStart : monthStart.AddMonths(-1);
    }

    /// <summary>Today's inclusive date range for a preset key; null for a key without one of its own.</summary>
    public static (DateTime From, DateTime To)? Range(string key, DateTime? today = null)
    {
        // Drops the time of day so day counts and Day() see whole dates.
        var t = (today ?? DateTime.Today).Date;
        var month = MonthOf(t);  // this month-period's MonthStart-th (month)
        // "all" and "custom" give null, so Apply adds no dates for them.
        return key switch
        {
            "month" => (month, month.AddMonths(1).AddDays(-1)),
            "lastMonth" => (month.AddMonths(-1), month.AddDays(-1)),
            "year" => (new DateTime(t.Year, 1, 1), new DateTime(t.Year, 12, 31)),
            "lastYear" => (new DateTime(t.Year - 1, 1, 1), new DateTime(t.Year - 1, 12, 31)),
            // last 12 month-periods: starting 11 month-periods ago
            "last12" => (month.AddMonths(-11), month.AddMonths(1).AddDays(-1)),
            _ => null,
        };
    }

    /// <summary>
    /// The window right before <paramref name="range"/> — for comparing against this one.
    /// When the range is aligned to month-periods (or calendar months), the same number of
    /// months immediately before it; otherwise the equal-length window ending the day before
    /// the range starts.
    /// </summary>
    public static (DateTime From, DateTime To)? Previous((DateTime From, DateTime To)? range)
    {
        if (range is not var (from, to)) return null;
        // Both ends must sit on period boundaries, since the day after To is the next period's
        // start.
        bool wholeMonth = (from.Day == MonthStart && to.AddDays(1).Day == MonthStart)
                          || (from.Day == 1 && to.AddDays(1).Day == 1);
        if (wholeMonth)
        {
            // Aligned months → the same number of month-periods immediately before, counted up to
            // the next period's start (a shifted month-period touches two calendar months).
            var next = to.AddDays(1);
            int span = (next.Year - from.Year) * 12 + (next.Month - from.Month);
            // For example, Jan 1–Mar 31 has a span of 3, so the previous window is Oct 1–Dec 31.
            return (from.AddMonths(-span), from.AddDays(-1));
        }
        int days = (to - from).Days + 1;   // any other range → an equal-length window right before
        // For example, Mar 10–16 is 7 days, so the previous window is Mar 3–9.
        return (from.AddDays(-days), from.AddDays(-1));
    }

    /// <summary>A date as the whale's <c>yyyy-MM-dd</c>.</summary>
    public static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Put a range on a command's args (no-op for a null range).</summary>
    public static void Apply(JsonObject args, (DateTime From, DateTime To)? range)
    {
        if (range is not var (from, to)) return;
        args["from"] = Day(from);
        args["to"] = Day(to);
    }
}
