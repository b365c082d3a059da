/*
 * Drives the mod through GameTest's fresh game and backend to cover three things: main buttons
 * gated by research, the refresh of listings and inbox on a new game, each day and on opening the
 * market, and how GasApiClient's private reply handler routes raw replies to its success or error
 * callback. Listings are seeded straight through GasApiClient, as another player or as this
 * player, and the tests then run frames and poll with Until until the mod's own state catches up.
 */
using Newtonsoft.Json.Linq;
using TradeNetwork.Example;
using RimWorld;
using Verse;
using Xunit;

namespace TradeNetwork.Tests
{
    public class MainButtonTests : GameTest
    {
        [Fact]
        public void ButtonsAppearAfterResearchThenOpenTheMarketAndToggleTheTradeWindow()
        {
            var market = DefDatabase<MainButtonDef>.GetNamed("TN_TradeMarket");
            var trade = DefDatabase<MainButtonDef>.GetNamed("TN_TradeWindow");
            // Until the trade network project is finished, both buttons report themselves hidden.
            Assert.False(market.Worker.Visible);
            Assert.False(trade.Worker.Visible);

            Research();
            Assert.True(market.Worker.Visible);
            Assert.True(trade.Worker.Visible);

            market.Worker.Activate();
            // The drawn frame carries the network's title once the market opens; each activation
            // of the trade button then toggles its own window while the market window stays open.
            Assert.Contains("Interstellar Trade Network", Host.Frame());
            trade.Worker.Activate();
            Assert.True(Find.WindowStack.IsOpen<TradeWindow>());
            trade.Worker.Activate();
            Assert.False(Find.WindowStack.IsOpen<TradeWindow>());
            Assert.True(Find.WindowStack.IsOpen<MainTabWindow_PawnMarket>());
        }
    }

    public class RefreshTests : GameTest
    {
        [Fact]
        public void NewGameAndEveryDayLoadTheListings()
        {
            string first = OtherLists(Host.MakeStack("Steel", 10), 20);
            NewGame();
            Assert.True(Until(() => TradeManager.Instance.ListedItems.Exists(i => i.TradeId == first)));

            string second = OtherLists(Host.MakeStack("WoodLog", 10), 10);
            // One tick short of a 60,000-tick day, the second listing has not been fetched yet;
            // the single further tick crosses the day boundary and starts the refresh that Until
            // waits for.
            Host.Ticks(59999);
            Host.Frame();
            Assert.DoesNotContain(TradeManager.Instance.ListedItems, i => i.TradeId == second);
            Host.Ticks(1);
            Assert.True(Until(() => TradeManager.Instance.ListedItems.Exists(i => i.TradeId == second)));
        }

        [Fact]
        public void OpeningTheMarketLoadsTheInboxAndDropsWhatTheServerNoLongerHas()
        {
            string mine = Lists(Me, Host.MakeStack("Steel", 5), 10);
            OpenMarket();
            Assert.Contains(TradeManager.Instance.ListedItems, i => i.TradeId == mine);
            Assert.Empty(TradeManager.Instance.InboxItems);

            // The listing is cancelled behind the mod's back as this same player, so the next
            // refresh finds a CancelRefund entry in the inbox, and both the local listed items and
            // the market cache drop the listing.
            Await<JObject>((ok, fail) => GasApiClient.Cancel(mine, Me, ok, fail));
            Click("↻");
            Assert.True(Until(() => TradeManager.Instance.InboxItems.Count == 1 && !TradeManager.Instance.IsRefreshingList));
            Assert.Equal("CancelRefund", TradeManager.Instance.InboxItems[0].ItemDef);
            Assert.DoesNotContain(TradeManager.Instance.ListedItems, i => i.TradeId == mine);
            Assert.DoesNotContain(mine, TradeManager.Instance.CachedMarketItems.Keys);
        }

        [Fact]
        public void RepliesThatAreEmptyNotJsonOrNotOkReachTheErrorCallback()
        {
            // HandleResponse is private and static, so it is reached by reflection and fed raw
            // reply text along with two callbacks that record which one fired.
            var handle = typeof(GasApiClient).GetMethod("HandleResponse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            string Reply(string raw)
            {
                string got = null;
                handle.Invoke(null, new object[] { raw, (System.Action<JObject>)(j => got = "ok"), (System.Action<string>)(e => got = e) });
                return got;
            }
            Assert.Equal("서버 응답이 비어 있습니다.", Reply("  "));
            Assert.StartsWith("JSON 파싱 실패", Reply("<html>error</html>"));
            // A body with ok set to false passes its error text on, while a body with no ok field
            // fails with the generic message.
            Assert.Equal("sold", Reply("{\"ok\":false,\"error\":\"sold\"}"));
            Assert.Equal("unknown error", Reply("{\"items\":[]}"));
            Assert.Equal("ok", Reply("{\"ok\":true}"));
        }
    }
}
