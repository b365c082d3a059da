using Xunit;
namespace TradeNetwork.Tests
{
    public class ProbeTests
    {
        [Fact]
        public void Runs() { TradeNetwork.CartManager.AddToBuyCart(new TradeItem { TradeId = "a" }); Assert.True(CartManager.IsInBuyCart("a")); }
    }
}
