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
    public void A_ledger_with_no_income_assets_or_expense_has_nothing_to_judge()
    {
        var (debt, savings, cover) = Analysis.Diagnose(0m, 0m, 0m, 0m, 0m);

        Assert.Equal((null, -1), (debt.Value, debt.Level));
        Assert.Equal((null, -1), (savings.Value, savings.Level));
        Assert.Equal((null, -1), (cover.Value, cover.Level));
    }
}
