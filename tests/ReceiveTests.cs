/*
 * Builds two inbox entries on the backend, a pawn bought from another player and the refund for
 * this player's cancelled steel listing. It then receives both from the Inbox tab and checks that
 * they reach the map and leave the inbox on both sides.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using TradeNetwork.Example;
using Verse;
using Xunit;

namespace TradeNetwork.Tests
{
    public class ReceiveTests : GameTest
    {
        [Fact]
        public void InboxPawnsAndRewardBundlesArriveByDropPodAndAreMarkedDelivered()
        {
            string pawn = OtherLists(PawnNamed("Bobby"), 100);
            Await<JObject>((ok, fail) => GasApiClient.Buy(pawn, Me, ok, fail));
            string mine = Lists(Me, Host.MakeStack("Steel", 30), 60);
            Await<JObject>((ok, fail) => GasApiClient.Cancel(mine, Me, ok, fail));

            OpenMarket("Inbox");
            Assert.Equal("Trade network rewards", Find.LetterStack.LettersListForReading.Single().label);
            Click("Colonists");
            Click("Receive");
            Click("Rewards");
            Check(0);
            Assert.Equal(2, CartManager.ReceiveCartCount);
            Click("Receive all");
            Assert.True(Until(() => !CartProcessor.IsReceiveProcessing));
            // The extra ticks give the drop pods time to land before the map is counted.
            Host.Ticks(300);

            Assert.Equal(2, map.mapPawns.AllPawnsSpawned.Count(p => p.Name?.ToStringShort == "Bobby"));
            Assert.Equal(125 + 30, Count("Steel"));
            Assert.Empty(InboxOf(Me));
            Assert.True(Until(() => TradeManager.Instance.InboxItems.Count == 0 && !TradeManager.Instance.IsRefreshingInbox));
            // The rewards letter raised on opening is still the only letter.
            Assert.Single(Find.LetterStack.LettersListForReading);
        }
    }
}
