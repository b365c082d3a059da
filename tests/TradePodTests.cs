/*
 * Tests trade pods: one lands on the fueling port of an empty pod launcher, its gizmo registers
 * loaded pawns and then leaves, a pawn the server rejects comes back, and the duplicate checker
 * matches only pawn listings. Pawns are placed straight into the pod's CompTransporter container
 * and the gizmo's action is invoked directly.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using RimWorld;
using TradeNetwork.Example;
using Verse;
using Xunit;

namespace TradeNetwork.Tests
{
    public class TradePodTests : GameTest
    {
        [Fact]
        public void APodLandsAtAnEmptyLauncherAndItsGizmoListsLoadedPawnsSkippingDuplicatesThenLeaves()
        {
            OtherLists(PawnNamed("Bobby"), 100);
            Research();
            DefDatabase<MainButtonDef>.GetNamed("TN_TradeWindow").Worker.Activate();
            Assert.True(Until(() => TradeManager.Instance.ListedItems.Count == 1));
            Click("상품 등록 →");
            Host.Ticks(300);
            var pod = Host.TradePod();
            // The map has a single launcher, so the pod must sit on its fueling port cell; a
            // second call with that launcher taken must show the no-empty-launcher message
            // instead.
            Assert.Equal(FuelingPortUtility.GetFuelingPortCell(map.listerBuildings.allBuildingsColonist.OfType<Building_PodLauncher>().Single()), pod.Position);
            Assert.False(Find.WindowStack.IsOpen<TradeWindow>());
            DefDatabase<MainButtonDef>.GetNamed("TN_TradeWindow").Worker.Activate();
            Click("상품 등록 →");
            Assert.Contains(Messages.Live, m => m.text == "비어있는 발사대가 없습니다.");

            // With nothing loaded the gizmo is disabled with a reason; it is fetched again after
            // loading to read its new state.
            var gizmo = pod.GetGizmos().OfType<Command_Action>().Single();
            Assert.Equal("서버 등록 발사", gizmo.defaultLabel);
            Assert.Equal("적재된 폰이 없습니다.", gizmo.disabledReason);
            Pawn ann = PawnNamed("Annie"), bob = PawnNamed("Bobby");
            var held = pod.GetComp<CompTransporter>().GetDirectlyHeldThings();
            held.TryAdd(ann);
            held.TryAdd(bob);
            gizmo = pod.GetGizmos().OfType<Command_Action>().Single();
            Assert.False(gizmo.disabled);
            gizmo.action();

            // Bobby matches the pawn the other player listed, so he is skipped and stays spawned
            // while Annie is registered and destroyed, and the list holds the other listing
            // followed by this one.
            Assert.True(bob.Spawned);
            Assert.True(Until(() => Messages.Live.Any(m => m.text == "[거래망] Annie 서버 등록 완료.")) && ann.Destroyed);
            Assert.Contains(Messages.Live, m => m.text.StartsWith("[거래망] Bobby: 동일한 폰"));
            Assert.Equal(new[] { Other, Me }, List().Select(l => (string)l["sellerId"]));
            // The pod leaves as a Skyfaller_TradePodLeaving, and after 300 ticks neither a
            // skyfaller nor the pod remains.
            Assert.Contains(map.listerThings.AllThings, t => t is Skyfaller_TradePodLeaving);
            Host.Ticks(300);
            Assert.DoesNotContain(map.listerThings.AllThings, t => t is Skyfaller || t.def.defName == "TradeNetworkPod");
        }

        [Fact]
        public void APawnTheServerDoesNotListComesBackBesideTheLauncher()
        {
            Research();
            DefDatabase<MainButtonDef>.GetNamed("TN_TradeWindow").Worker.Activate();
            Click("상품 등록 →");
            Host.Ticks(300);
            Pawn ann = PawnNamed("Annie");
            Host.TradePod().GetComp<CompTransporter>().GetDirectlyHeldThings().TryAdd(ann);
            // Stopping the backend before the action makes registration fail, and Annie must be
            // spawned again with a failure message.
            backend.Stop();
            Host.TradePod().GetGizmos().OfType<Command_Action>().Single().action();
            Assert.True(Until(() => Messages.Live.Any(m => m.text.StartsWith("[거래망] Annie 등록 실패")) && ann.Spawned));
        }

        [Fact]
        public void DuplicatesMatchOnDefNickAgeAndTraitsInAnyOrderAmongPawnListingsOnly()
        {
            JObject O(string json) => JObject.Parse(json);
            // The first two entries lack ItemData or a Pawn type, so only the third can match.
            var listed = new[]
            {
                new TradeItem(), new TradeItem { ItemData = O("{defName:'Human',ageBio:25}") },
                new TradeItem { ItemData = O("{type:'Pawn',defName:'Human',name:{type:'Triple',first:'X',nick:'Ann'},ageBio:25,traits:[{def:'B',degree:0},{def:'A',degree:2}]}") }
            };
            // Matches despite a different first name and reversed trait order, because def, nick,
            // age and each trait's def and degree agree.
            Assert.True(PawnDuplicateChecker.IsDuplicate(O("{defName:'Human',name:{type:'Triple',first:'Z',nick:'Ann'},ageBio:25,traits:[{def:'A',degree:2},{def:'B',degree:0}]}"), listed));
            // Does not match because trait A has degree 1, not 2.
            Assert.False(PawnDuplicateChecker.IsDuplicate(O("{defName:'Human',name:{type:'Triple',nick:'Ann'},ageBio:25,traits:[{def:'A',degree:1},{def:'B',degree:0}]}"), listed));
            // Only the untyped second entry shares this def and age, and it is not counted as a
            // pawn listing.
            Assert.False(PawnDuplicateChecker.IsDuplicate(O("{defName:'Human',ageBio:25}"), listed));
        }
    }
}
