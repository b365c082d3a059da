/*
 * Checks that ThingSerializer rebuilds pawns, stacks and bundles in a fresh game, that listed
 * portraits decode to the sent bytes, and that the trade window buys, withdraws and receives.
 * Values are read from the JSON Serialize produces or from things Deserialize rebuilds after
 * NewGame, and a private factory on the market window is reached by reflection.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using RimWorld;
using TradeNetwork.Example;
using Verse;
using Xunit;

namespace TradeNetwork.Tests
{
    public class SerializerTests : GameTest
    {
        [Fact]
        public void APawnAndAStackComeBackOnAnotherMapWithTheirFields()
        {
            Pawn ann = PawnNamed("Annie");
            Thing parka = map.listerThings.AllThings.Single(t => t.def.defName == "Apparel_Parka");
            // A non-default hit point value shows HitPoints is carried in the data and not rebuilt
            // from the def.
            parka.HitPoints = 40;
            JObject pawnData = ThingSerializer.Serialize(ann), parkaData = ThingSerializer.Serialize(parka);
            Assert.Contains("<def>Human</def>", (string)pawnData["xml"]);
            // Starting a new game before deserializing shows the JSON alone rebuilds the pawn and
            // parka.
            NewGame();

            var back = (Pawn)ThingSerializer.Deserialize(pawnData);
            Assert.Equal("Ann 'Annie' Smith", back.Name.ToStringFull);
            Assert.Equal(Gender.Female, back.gender);
            Assert.Equal(30, back.ageTracker.AgeBiologicalYears);
            Assert.Equal(12, back.skills.GetSkill(DefDatabase<SkillDef>.GetNamed("Medicine")).Level);
            Assert.Equal("Kind", back.story.traits.allTraits.Single().def.defName);

            Thing parkaBack = ThingSerializer.Deserialize(parkaData);
            Assert.Equal("Cloth", parkaBack.Stuff.defName);
            Assert.True(parkaBack.TryGetQuality(out QualityCategory q) && q == QualityCategory.Good);
            Assert.Equal(40, parkaBack.HitPoints);
            // An unknown defName yields null instead of throwing.
            Assert.Null(ThingSerializer.Deserialize(new JObject { ["defName"] = "NoSuchThing" }));
        }

        [Fact]
        public void ABundleRebuildsEachChild()
        {
            var bundle = new JObject { ["type"] = "Bundle", ["items"] = new JArray(
                ThingSerializer.Serialize(Host.MakeStack("Steel", 60)), ThingSerializer.Serialize(Host.MakeStack("WoodLog", 7))) };
            var things = ThingSerializer.DeserializeBundle(bundle);
            // Children come back in array order with their stack counts.
            Assert.Equal(new[] { "Steel x60", "WoodLog x7" }, things.Select(t => $"{t.def.defName} x{t.stackCount}"));
        }

        [Fact]
        public void AListedPortraitIsDecodedByBothWindows()
        {
            Pawn bob = PawnNamed("Bobby");
            string sent = ThingSerializer.GetPawnPortraitBase64(bob);
            string tradeId = OtherLists(bob, 100);
            var market = OpenMarket();
            // The cached portrait bytes must equal the Base64 decoding of the string
            // GetPawnPortraitBase64 produced, so the listing carries the portrait unchanged.
            Assert.Equal(System.Convert.FromBase64String(sent), PortraitCache.Get(tradeId).pixels);

            var item = TradeManager.Instance.ListedItems.Single();
            // CreatePawnListingData is private, so it is invoked by reflection with the listed
            // item's fields in its parameter order; if the method is renamed GetMethod returns
            // null and the call throws.
            var card = (PawnListingData)typeof(MainTabWindow_PawnMarket).GetMethod("CreatePawnListingData", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(market, new object[] { item.TradeId, item.Label, item.ItemData, item.Price, item.SellerId, item.Portrait });
            Assert.Equal(PortraitCache.Get(tradeId).pixels, card.portraitTex.pixels);
        }
    }

    public class TradeWindowTests : GameTest
    {
        [Fact]
        public void BuysFromTheMarketThenWithdrawsOwnListingAndReceivesEverything()
        {
            // The other player lists 40 steel for 90, and this player lists 30 wood for 30.
            string theirs = OtherLists(Host.MakeStack("Steel", 40), 90);
            Lists(Me, Host.MakeStack("WoodLog", 30), 30);
            Research();
            DefDatabase<MainButtonDef>.GetNamed("TN_TradeWindow").Worker.Activate();
            Assert.True(Until(() => Host.Frame().Contains("내 매물 (1건)")));

            Click("장바구니 담기");
            Assert.True(CartManager.IsInBuyCart(theirs));
            Click("구매 실행 (1건 / 90☿)");
            Assert.True(Until(() => !CartProcessor.IsBuyProcessing && !TradeManager.Instance.IsRefreshingList));
            // Buying the 90 listing leaves 1910 silver on the map.
            Assert.Equal(1910, Count("Silver"));

            Click("회수");
            Click("회수 1건 실행");
            Assert.True(Until(() => Messages.Live.Any(m => m.text == "수령 완료: 2건")));
            // Ticks run after the message so received things have time to reach the map; steel
            // rises by the 40 bought and wood by the 30 withdrawn, and both inbox and list end
            // empty.
            Host.Ticks(300);
            Assert.Equal(125 + 40, Count("Steel"));
            Assert.Equal(75 + 30, Count("WoodLog"));
            Assert.Empty(InboxOf(Me));
            Assert.Empty(List());
        }
    }
}
