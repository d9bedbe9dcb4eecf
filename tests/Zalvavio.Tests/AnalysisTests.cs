namespace Zalvavio.Tests;

// Analysis.Diagnose: the diagnosis page's arithmetic on what ledger_overview returns.
public class AnalysisTests
{
    [Fact]
    public void Ratios_come_from_the_ledger_figures()
    {
        // Assets, liabilities, net worth, this month's income and expense.
        var (debt, savings, cover) = Analysis.Diagnose(100000m, 30000m, 70000m, 10000m, 6000m);

        Assert.Equal((0.3m, 0), (debt.Value, debt.Level));
        Assert.Equal((0.4m, 0), (savings.Value, savings.Level));
        Assert.Equal(70000m / 6000m, cover.Value);
        Assert.Equal(0, cover.Level);
    }

    [Fact]
    public void No_income_gives_no_savings_rate()
    {
        var (_, spending, _) = Analysis.Diagnose(5000m, 0m, 5000m, 0m, 800m);
        var (_, quiet, _) = Analysis.Diagnose(5000m, 0m, 5000m, 0m, 0m);

        Assert.Equal((null, 2), (spending.Value, spending.Level));
        Assert.Equal((null, -1), (quiet.Value, quiet.Level));
    }

    [Fact]
    public void No_assets_gives_no_debt_ratio_and_no_cover()
    {
        var (debt, _, cover) = Analysis.Diagnose(0m, 20000m, -20000m, 8000m, 9000m);
        var (empty, _, none) = Analysis.Diagnose(0m, 0m, 0m, 0m, 0m);

        Assert.Equal((null, 2), (debt.Value, debt.Level));
        Assert.Equal((0m, 2), (cover.Value, cover.Level));
        Assert.Equal((null, -1), (empty.Value, empty.Level));
        Assert.Equal((null, -1), (none.Value, none.Level));
    }

    [Fact]
    public void Spending_more_than_income_is_a_negative_rate()
    {
        var (debt, savings, cover) = Analysis.Diagnose(10000m, 7000m, 3000m, 4000m, 5000m);

        Assert.Equal((0.7m, 2), (debt.Value, debt.Level));
        Assert.Equal((-0.25m, 2), (savings.Value, savings.Level));
        Assert.Equal((0.6m, 2), (cover.Value, cover.Level));
    }
}
