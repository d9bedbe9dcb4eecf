/*
 * The tests check that Periods.Previous gives the period before a range, under the static
 * MonthStart setting.
 */
namespace Zalvavio.Tests;

public class PeriodsTests
{
    static (DateTime, DateTime) D(string from, string to) => (DateTime.Parse(from), DateTime.Parse(to));

    [Theory]
    [InlineData(1, "month", "2025-04-01", "2025-04-30")]
    [InlineData(1, "lastMonth", "2025-03-01", "2025-03-31")]
    [InlineData(1, "last12", "2023-06-01", "2024-05-31")]
    [InlineData(5, "month", "2025-04-05", "2025-05-04")]
    [InlineData(5, "lastMonth", "2025-03-05", "2025-04-04")]
    [InlineData(5, "last12", "2023-06-05", "2024-06-04")]
    public void PreviousOfAnAlignedRangeHasAsManyMonthPeriods(int monthStart, string key, string from, string to)
    {
        // MonthStart is shared static state, so it is restored to 1 in finally. With MonthStart 5,
        // the month before the current one runs from 2025-04-05 to 2025-05-04.
        Periods.MonthStart = monthStart;
        try
        {
            Assert.Equal(D(from, to), Periods.Previous(Periods.Range(key, new DateTime(2025, 5, 20))));
        }
        finally { Periods.MonthStart = 1; }
    }

    [Fact]
    public void PreviousOfAnUnalignedRangeIsAsLongAndEndsTheDayBefore()
    {
        // A seven-day range that is not month-aligned steps back seven days, to 3 to 9 March. The
        // "all" range has no previous period.
        Assert.Equal(D("2025-03-03", "2025-03-09"), Periods.Previous(D("2025-03-10", "2025-03-16")));
        Assert.Null(Periods.Previous(Periods.Range("all")));
    }
}
