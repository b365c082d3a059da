/*
 * Covers trade requests: posting one from the Requests tab, fulfilling another player's request,
 * showing a reward's detail window, and giving items back when fulfilling fails. Requests from
 * another player are created directly through GasApiClient and Await, and results are read from
 * the server list, the inboxes and live messages.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using TradeNetwork.Example;
using Verse;
using Xunit;

namespace TradeNetwork.Tests
{
    public class RequestTests : GameTest
    {
        [Fact]
        public void ANewRequestIsPostedAndItsRewardsLeaveTheMap()
        {
            OpenMarket("Requests");
            // The new request asks for 60 steel and offers 30 of the 75 wood as its reward; the
            // second Plus click adds the reward row.
            Click("New request");
            Type(0, "Need steel");
            Click("Plus");
            Click("Steel");
            Type(2, "60");
            Click("Plus", 1);
            Click("Wood x75 (보유: 75)");
            Type(3, "30");
            Click("Submit");
            Assert.True(Until(() => Messages.Live.Any(m => m.text == "The request was posted.")));

            // Posting takes the 30 reward logs off the map at once, leaving 45 of 75.
            Assert.Equal(45, Count("WoodLog"));
            var request = List().Single();
            Assert.Equal("TradeRequest", (string)request["itemDef"]);
            Assert.Equal("Need steel", (string)request["itemData"]["title"]);
            Assert.Equal(60, (int)request["itemData"]["reqData"][0]["count"]);
            Assert.Equal(30, (int)request["itemData"]["rewardData"][0]["stackCount"]);
        }

        /// <summary>
        /// Posts a request from the given player for 100 steel with five herbal medicine as the
        /// reward, and returns the string passed to the success callback, which the tests use as
        /// the request id.
        /// </summary>
        static string RequestsSteel(string player) => Await<string>((ok, fail) => GasApiClient.RegisterRequest(player, "Steel wanted", "",
            new JArray(new JObject { ["defName"] = "Steel", ["label"] = "steel", ["count"] = 100 }), "Item", 0,
            new JArray(ThingSerializer.Serialize(Host.MakeStack("MedicineHerbal", 5))), ok, fail));

        [Fact]
        public void FulfillingTakesTheItemsAndSendsTheRequesterItsItemsAndTheFulfillerTheReward()
        {
            RequestsSteel(Other);
            OpenMarket("Requests");
            Click("Fulfil");
            Click("Fulfil");
            Assert.True(Until(() => Messages.Live.Any(m => m.text.StartsWith("The request was fulfilled"))));

            // Fulfilling the 100-steel request takes 100 of the 125 steel; the requester's inbox
            // gets one FulfilledItems entry whose stacks sum to 100, and this player's inbox gets
            // the medicine reward.
            Assert.Equal(25, Count("Steel"));
            Assert.Empty(List());
            var fulfilled = InboxOf(Other).Single();
            Assert.Equal("FulfilledItems", (string)fulfilled["itemDef"]);
            Assert.Equal(100, fulfilled["itemData"]["items"].Sum(i => (int)i["stackCount"]));
            var reward = InboxOf(Me).Single();
            Assert.Equal("ItemReward", (string)reward["itemDef"]);
            Assert.Equal("MedicineHerbal", (string)reward["itemData"]["items"][0]["defName"]);
        }

        [Fact]
        public void TheRewardDetailShowsLabelContentsAndNote()
        {
            string request = RequestsSteel(Me);
            // Another player fulfils this player's own request with 10 steel and the note "Enjoy",
            // so the reward detail should show the label, a contents line and the quoted note in
            // that order.
            Await<JObject>((ok, fail) => GasApiClient.FulfillRequest(request, Other,
                new JArray(ThingSerializer.Serialize(Host.MakeStack("Steel", 10))), "Enjoy", ok, fail));
            OpenMarket("Inbox");
            Click("Rewards");
            Click("Detail");
            string detail = Host.Frame();
            // The frame is cut at the detail window's header so the match cannot hit text drawn
            // before that window.
            detail = detail.Substring(detail.IndexOf("== Window_RewardDetail =="));
            // Carriage returns are stripped so the multi-line expectation matches either newline
            // style.
            Assert.Contains("steel x10\nlabel: Contents\nlabel:   steel x10\nlabel: \"Enjoy\"", detail.Replace("\r", ""));
        }

        [Fact]
        public void AFailedFulfilGivesTheItemsBack()
        {
            string request = RequestsSteel(Other);
            OpenMarket("Requests");
            // The request is cancelled after the tab has opened, so the window still offers it
            // while the server refuses the fulfil; the steel must end at its full 125 and no
            // reward may arrive.
            Await<JObject>((ok, fail) => GasApiClient.Cancel(request, Other, ok, fail));
            Click("Fulfil");
            Click("Fulfil");
            Assert.True(Until(() => Messages.Live.Any(m => m.text.StartsWith("Fulfilling failed"))));
            Assert.Equal(125, Count("Steel"));
            Assert.Empty(InboxOf(Me));
        }
    }
}
