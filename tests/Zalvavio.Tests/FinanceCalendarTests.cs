namespace Zalvavio.Tests;

// The finance calendar's day labels, against a published almanac for 2024 and 2025 (2025 has a leap sixth
// month: 闰六月初一 is July 25, 七月初一 August 23).
public class FinanceCalendarTests
{
    [Fact]
    public void Lunar_dates_number_the_leap_month_after_the_month_it_repeats()
    {
        Assert.Equal((6, false, 1, 2025), FinanceCalendar.LunarDate(new(2025, 6, 25)));
        Assert.Equal((6, true, 1, 2025), FinanceCalendar.LunarDate(new(2025, 7, 25)));
        Assert.Equal((7, false, 1, 2025), FinanceCalendar.LunarDate(new(2025, 8, 23)));
        Assert.Equal((8, false, 15, 2025), FinanceCalendar.LunarDate(new(2025, 10, 6)));   // 中秋
    }

    [Fact]
    public void Solar_terms_fall_on_their_almanac_days_within_this_century()
    {
        // 小寒 to 雨水 count leap days up to the year before: it shows in a leap year.
        Assert.Equal("小寒", FinanceCalendar.SolarTerm(new(2024, 1, 6)));
        Assert.Equal("立春", FinanceCalendar.SolarTerm(new(2024, 2, 4)));
        Assert.Equal("立春", FinanceCalendar.SolarTerm(new(2025, 2, 3)));
        Assert.Equal("清明", FinanceCalendar.SolarTerm(new(2025, 4, 4)));
        Assert.Equal("冬至", FinanceCalendar.SolarTerm(new(2025, 12, 21)));
        Assert.Null(FinanceCalendar.SolarTerm(new(2025, 2, 4)));
        Assert.Null(FinanceCalendar.SolarTerm(new(2100, 2, 4)));
    }
}
