/*
 * Exercises the market window and the cart logic behind it: another player's listings appear on
 * the Recruits and Gear tabs, buy and withdraw carts are filled by clicks and checkboxes and then
 * processed against the backend, and TradeItem builds labels and summaries from its def name and
 * JSON data. Outcomes are checked in three places: the map's things, the backend's own list and
 * inbox read through GasApiClient, and the messages the mod posts.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using TradeNetwork.Example;
using Verse;
using Xunit;

namespace TradeNetwork.Tests
{
    public class MarketTests : GameTest
    {
        [Fact]
        public void AnotherPlayersListingsShowAsRecruitCardsAndGearRows()
        {
            OtherLists(PawnNamed("Bobby"), 1200);
            OtherLists(Host.MakeStack("Steel", 40), 90);
            OpenMarket();
            string recruits = Click("Recruits");
            Assert.Contains("Bob \"Bobby\" Smith", recruits);
            Assert.Contains("button: Buy", recruits);
            string gear = Click("Gear");
            // A gear row draws the def label, stack count and seller in that order, and the pawn's
            // nickname must not appear anywhere above the buy cart section.
            Assert.Matches(@"label: Steel\s+label: 40\s+label: " + Other, gear);
            Assert.DoesNotContain("Bobby", gear.Split(new[] { "Buy cart" }, System.StringSplitOptions.None)[0]);
        }

        [Fact]
        public void BuyCartAddsRemovesAndBuysThenSilverIsTakenAndGoodsWaitInTheInbox()
        {
            string pawn = OtherLists(PawnNamed("Bobby"), 1200);
            string steel = OtherLists(Host.MakeStack("Steel", 40), 90);
            OpenMarket("Recruits");
            Click("Buy");
            Assert.True(CartManager.IsInBuyCart(pawn));
            // The close icon on the cart entry takes the pawn back out, and it is then bought
            // again for the real purchase.
            Click("CloseXSmall");
            Assert.Empty(CartManager.BuyCart);
            Click("Buy");
            Click("Gear");
            // Checking box 7 adds the steel listing, so with the pawn already in the cart the
            // total is 1200 + 90 = 1290.
            Check(7);
            Assert.Equal(1290, CartManager.BuyCartTotalPrice);

            Click("Buy all");
            Assert.True(Until(() => !CartProcessor.IsBuyProcessing));
            // The map starts with 2000 silver, so 710 is left after paying; both purchases now
            // wait in this player's backend inbox and the public list is empty.
            Assert.Equal(2000 - 1290, Count("Silver"));
            Assert.Empty(CartManager.BuyCart);
            Assert.Equal(new[] { pawn, steel }, InboxOf(Me).Select(e => (string)e["tradeId"]).OrderBy(x => x));
            Assert.Empty(List());
            Assert.Contains(Messages.Live, m => m.text == "Bought 2, failed 0.");
        }

        [Fact]
        public void ABuyWithTooLittleSilverOrOnASoldListingFailsAndTakesNothing()
        {
            string dear = OtherLists(Host.MakeStack("Steel", 40), 2500);
            string sold = OtherLists(Host.MakeStack("WoodLog", 10), 10);
            OpenMarket("Gear");
            Check(7);
            Check(7);
            // A third player buys the wood first, so that listing is already sold when the cart is
            // processed.
            Await<JObject>((ok, fail) => GasApiClient.Buy(sold, "THIRD_PLAYER", ok, fail));

            Click("Buy all");
            Assert.True(Until(() => !CartProcessor.IsBuyProcessing));
            // Neither buy takes silver, since 2500 is more than the 2000 on the map and the wood
            // is gone, and the pending spend drops back to zero.
            Assert.Equal(2000, Count("Silver"));
            Assert.Equal(0, TradeManager.Instance.PendingSilverSpend);
            Assert.Empty(InboxOf(Me));
            Assert.Contains(Messages.Live, m => m.text == "Bought 0, failed 2.");
            // After the run the over-priced listing has left the cart, while the sold one is still
            // in it.
            Assert.False(CartManager.IsInBuyCart(dear));
            Assert.True(CartManager.IsInBuyCart(sold));
        }

        [Fact]
        public void WithdrawingOwnListingsSendsTheRefundToTheInbox()
        {
            string mine = Lists(Me, Host.MakeStack("Steel", 30), 60);
            OpenMarket("My listings");
            Check(0);
            Click("Withdraw all");
            // Withdrawing cancels the listing on the backend, and the refund reaches the local
            // inbox as a CancelRefund entry that summarises the withdrawn stack.
            Assert.True(Until(() => !CartProcessor.IsCancelProcessing && TradeManager.Instance.InboxItems.Count == 1));
            Assert.Empty(List());
            var refund = TradeManager.Instance.InboxItems[0];
            Assert.Equal("CancelRefund", refund.ItemDef);
            Assert.Equal("steel x30", refund.ContentSummary);
            Assert.Empty(CartManager.CancelCart);
        }

        [Fact]
        public void LabelsAndSummariesFollowTheKindOfEntry()
        {
            TradeItem Item(string def, string json) => new TradeItem { ItemDef = def, ItemData = json == null ? null : JObject.Parse(json) };
            Assert.Equal("[Request] Need steel", Item("TradeRequest", "{title:'Need steel'}").Label);
            // The summary "steel x75, wood x1000" is cut to its first 20 characters and given an
            // ellipsis, which is why 1000 shows as 100.
            Assert.Equal("[Reward] steel x75, wood x100...", Item("ItemReward", "{type:'Bundle',items:[{defName:'Steel',stackCount:75},{defName:'WoodLog',stackCount:1000}]}").Label);
            // An entry with no stackCount shows as x1, and one whose stackCount is not a number is
            // left out.
            Assert.Equal("steel x75, Gold x1", Item("FulfilledItems", "{type:'Bundle',items:[{defName:'Steel',stackCount:75},{defName:'Gold'},{defName:'Steel',stackCount:'many'}]}").ContentSummary);
            // Pawn labels take pawnStatus in brackets, falling back to Colonist when it is absent,
            // followed by the nick of a triple name or the whole of a single name.
            Assert.Equal("[Prisoner] Pete", Item("Human", "{type:'Pawn',pawnStatus:'Prisoner',name:{type:'Triple',first:'P',nick:'Pete'}}").Label);
            Assert.Equal("[Colonist] Rex", Item("Human", "{type:'Pawn',name:{type:'Single',name:'Rex'}}").Label);
            Assert.Equal("Steel", Item("Steel", "{defName:'Steel'}").Label);
            // Without data an unknown def name is shown as it is; a null body summarises as
            // Unknown contents and an empty object as Nothing.
            Assert.Equal("NoSuchDef", Item("NoSuchDef", null).Label);
            Assert.Equal("Unknown contents", Item("Steel", null).ContentSummary);
            Assert.Equal("Nothing", Item("Steel", "{}").ContentSummary);
        }

        [Fact]
        public void CartsKeepOneEntryPerTradeIdAndEachCartApart()
        {
            CartManager.AddToBuyCart(new TradeItem { TradeId = "a", Price = 10 });
            // A second add with the same trade id is ignored and the first price is kept, so the
            // total is 10 + 5 = 15.
            CartManager.AddToBuyCart(new TradeItem { TradeId = "a", Price = 99 });
            CartManager.AddToBuyCart(new TradeItem { TradeId = "b", Price = 5 });
            CartManager.AddToReceiveCart(new TradeItem { TradeId = "a" });
            Assert.Equal(15, CartManager.BuyCartTotalPrice);
            CartManager.RemoveFromBuyCart("a");
            // Removing from the cancel cart leaves the receive cart's entry with the same id in
            // place.
            CartManager.RemoveFromCancelCart("a");
            Assert.Equal("b", CartManager.BuyCart.Single().TradeId);
            Assert.True(CartManager.IsInReceiveCart("a"));
        }
    }
}
