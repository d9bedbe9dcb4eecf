namespace Zalvavio.Tests;

// The licence state as License.cs loads it through the engine stand-in, which only has the basic
// tier. No test here reaches the licence server.
public sealed class LicenseTests
{
    [Fact]
    public async Task Load_takes_the_engine_state_and_a_recheck_without_a_code_leaves_it_alone()
    {
        using var engine = new Engine();
        await License.Load(engine);
        // Without a state the reason reads "需要：。" and quotes are left; the loaded state names
        // the tier and feature, and says today's quotes are spent.
        Assert.Equal("需要专业版：AI 接口。", License.Need("aiInterface"));
        Assert.False(License.QuotesLeft);
        Assert.False(await License.Recheck(false));
        Assert.Equal("需要专业版：AI 接口。", License.Need("aiInterface"));
        Assert.False(License.QuotesLeft);
    }
}
