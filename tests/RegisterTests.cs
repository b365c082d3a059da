/*
 * Exercises listing colonists and item stacks on the trade server through the market window,
 * checking what the server list holds, what stays on the map and which colonists get mood
 * memories. Each test drives the UI by clicking labels and typing into numbered fields, then
 * asserts on the listed JSON entries and the map state. The last test stops the backend midway to
 * check that failed listings give their things back.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TradeNetwork.Example;
using Verse;
using Xunit;

namespace TradeNetwork.Tests
{
    public class RegisterTests : GameTest
    {
        [Fact]
        public void ListingColonistsSendsThemToTheServerTakesThemOffTheMapAndSaddensKinAndFriends()
        {
            Pawn ann = PawnNamed("Annie"), bob = PawnNamed("Bobby"), cid = PawnNamed("Cid"), pete = PawnNamed("Pete");
            // Cid holds a 25 opinion of Annie, so once Annie is listed the asserts expect Cid to
            // get the friend memory, Bobby the kin memory, and Pete, with no tie set here, no
            // memory at all.
            cid.relations.opinions[ann] = 25;
            OpenMarket("Profile");
            Click("Colonists");
            Check(0);
            Click("List colonists");

            // Both conditions are waited on together, the pawn leaving the map and the listing
            // count reaching one, so the reads below see a finished registration.
            Assert.True(Until(() => !ann.Spawned && TradeManager.Instance.ListedItems.Count == 1));
            var listing = List().Single();
            Assert.Equal(Me, (string)listing["sellerId"]);
            Assert.Equal("Annie", (string)listing["itemData"]["name"]["nick"]);
            Assert.NotEqual("", (string)listing["portrait"]);
            Assert.Equal("TN_Sold_Kin", bob.needs.mood.thoughts.memories.Memories.Single().def.defName);
            Assert.Equal("TN_Sold_Friend", cid.needs.mood.thoughts.memories.Memories.Single().def.defName);
            Assert.Empty(pete.needs.mood.thoughts.memories.Memories);
        }

        [Fact]
        public void AColonistAlreadyListedIsLeftOutWithAWarning()
        {
            // Bobby is already listed by the other player, so listing colonists is expected to
            // warn by his name, leave him spawned and keep the server list at that one existing
            // entry.
            OtherLists(PawnNamed("Bobby"), 100);
            OpenMarket("Profile");
            Click("Colonists");
            Check(1);
            Click("List colonists");
            Host.Wait(300);
            Assert.Contains(Messages.Live, m => m.text.Contains("Bobby"));
            Assert.True(PawnNamed("Bobby").Spawned);
            Assert.Single(List());
        }

        [Fact]
        public void ListingItemsTakesTheCountFromTheStacksAndListsOneEntry()
        {
            OpenMarket("Profile");
            ListSteel(100);
            // Listing 100 of the 125 steel on the map leaves 25 before the server confirms, and
            // the second check shows the count stays at 25 once the listing arrives.
            Assert.Equal(25, Count("Steel"));
            Assert.True(Until(() => List().Count == 1));
            var listing = List().Single();
            Assert.Equal("Steel", (string)listing["itemDef"]);
            Assert.Equal(100, (int)listing["itemData"]["stackCount"]);
            Assert.Equal(25, Count("Steel"));
        }

        [Fact]
        public void ThingsStayOffTheMapWhileTheirListingIsPendingAndComeBackWhenItFails()
        {
            OpenMarket("Profile");
            Thing wood = map.listerThings.AllThings.First(t => t.def.defName == "WoodLog");
            bool? listed = null;
            TradeManager.Instance.RegisterItem(wood, 10, Me, (ok, _) => listed = ok);
            // The wood leaves the map as soon as RegisterItem is called, before the callback
            // fires; on success it is destroyed rather than spawned again.
            Assert.False(wood.Spawned);
            Assert.True(Until(() => listed == true) && wood.Destroyed);

            // With the backend stopped, the parka's callback gets false and the parka is spawned
            // again, and steel listed through the UI returns to the full 125 with a failure label
            // in the frame.
            backend.Stop();
            Thing parka = map.listerThings.AllThings.First(t => t.def.defName == "Apparel_Parka");
            TradeManager.Instance.RegisterItem(parka, 10, Me, (ok, _) => listed = ok);
            Assert.True(Until(() => listed == false) && parka.Spawned);
            ListSteel(100);
            Assert.True(Until(() => Count("Steel") == 125 && Host.Frame().Contains("label: Listing failed:")));
        }

        void ListSteel(int count)
        {
            string frame = Click("Items");
            // The regex finds the text field that follows the "Steel x75" row's label, a second
            // label and the minus button, and takes its number for Type; if the row layout changes
            // the match is empty and int.Parse throws.
            int field = int.Parse(Regex.Match(frame, @"label: Steel x75\s+label: \S+\s+button: -\s+text #(\d+)").Groups[1].Value);
            Type(field, count.ToString());
            Click("List items");
        }
    }
}
