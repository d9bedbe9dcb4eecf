using System.Text.Json.Nodes;

namespace Zalvavio.Tests;

// A futures position's gain as the position row and the settle dialog compute it:
// Pnl(position, Reference(position), price).
public class MarginFuturesTests
{
    [Fact]
    public void A_short_position_gains_as_the_price_falls_from_the_last_settlement()
    {
        var settled = JsonNode.Parse("""{"direction":"short","lots":2,"multiplier":10,"open_price":110,"settle_price":100}""")!;
        var fresh = JsonNode.Parse("""{"direction":"short","lots":2,"multiplier":10,"open_price":110}""")!;

        Assert.Equal(100m, MarginFutures.Pnl(settled, MarginFutures.Reference(settled), 95m));
        Assert.Equal(300m, MarginFutures.Pnl(fresh, MarginFutures.Reference(fresh), 95m));
    }
}
