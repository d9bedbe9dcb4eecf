namespace Zalvavio.Tests;

// The licence state as License.cs loads it through the engine stand-in, which only has the basic
// tier. No test here reaches the licence server.
public sealed class LicenseTests
{
    [Fact]
    public async Task Load_gives_the_basic_tier_and_a_recheck_without_a_code_leaves_it_alone()
    {
        using var engine = new Engine();
        await License.Load(engine);
        Assert.Equal("基础版", License.TierTitle);
        Assert.All(new[] { "attachments", "quoteRefresh", "advancedReports", "brokerStatementImport", "financialCalculators",
            "marginTrading", "futures", "cardInstallments", "aiInterface", "screenBillScan", "longbridgeSync", "batchEdit" },
            feature => Assert.False(License.Allows(feature)));
        // Only a loaded state can say today's quotes are spent.
        Assert.False(License.QuotesLeft);
        Assert.False(await License.Recheck(false));
        Assert.False(await License.Recheck(force: true));
        Assert.Equal("基础版", License.TierTitle);
        Assert.False(License.QuotesLeft);
    }
}
