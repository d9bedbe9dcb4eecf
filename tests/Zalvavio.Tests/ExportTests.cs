namespace Zalvavio.Tests;

// Export.Figure: a report cell's shown text as the CSV export writes it (ReportPages takes every
// cell through it).
public class ExportTests
{
    [Fact]
    public void Figures_lose_currency_and_separators_and_text_stays()
    {
        Assert.Equal("1234.50", Export.Figure("¥1,234.50"));
        Assert.Equal("-1234567.00", Export.Figure("-USD 1,234,567.00"));
        Assert.Equal("+12.5%", Export.Figure("+12.5%"));
        Assert.Equal("42", Export.Figure(" 42 "));
        Assert.Equal("—", Export.Figure("—"));
        Assert.Equal("工资 3,000", Export.Figure("工资 3,000"));
    }
}
