/*
 * Patches pod launching for the TradeNetworkPod def through Harmony. The gizmo patch swaps the
 * pod's launch buttons for one that launches toward the pod's own tile. The TryLaunch prefix
 * serializes the loaded pawns, sets duplicates of cached server listings back beside the pod,
 * takes the kept pawns out and clears the arrival action; the postfix then registers the kept
 * pawns with the server, destroying each one it lists and setting back each one it refuses, and
 * queues a list refresh. Prefix and postfix share the static _toRegister list, so they
 * must run as one pair per launch.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace TradeNetwork
{
    [StaticConstructorOnStartup]
    public static class HarmonyPatches
    {
        static HarmonyPatches()
        {
            var harmony = new Harmony("com.tradenetwork.patches");
            // PatchAll applies every HarmonyPatch class in this assembly, including the two below.
            harmony.PatchAll();
        }
    }

    // ─── CompLaunchable 기즈모 패치 ───────────────────────
    // TradeNetworkPod 전용으로 수동 출발 버튼을 제거하고 자동발사 버튼으로 교체
    [HarmonyPatch(typeof(CompLaunchable), nameof(CompLaunchable.CompGetGizmosExtra))]
    public static class Patch_CompLaunchable_Gizmos
    {
        [HarmonyPostfix]
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, CompLaunchable __instance)
        {
            // Other defs keep their original gizmos untouched.
            if (__instance.parent.def.defName != "TradeNetworkPod") 
            { 
                foreach (var g in __result) yield return g; 
                yield break; 
            }
            // For the trade pod the original gizmos are dropped and only this one is yielded.
            yield return MakeAutoLaunchGizmo(__instance);
        }

        private static Command_Action MakeAutoLaunchGizmo(CompLaunchable launchable)
        {
            var cmd = new Command_Action
            {
                defaultLabel = "서버 등록 발사",
                defaultDesc  = "적재된 폰을 거래 서버에 등록하고 발사합니다.\n목적지 선택 없이 즉시 발사됩니다.",
                icon         = CompLaunchable.LaunchCommandTex,
                action       = () => AutoLaunch(launchable)
            };
            var report = launchable.CanLaunch();
            if (!report.Accepted)
                cmd.Disable(report.Reason);
            // The button also needs at least one pawn in the transporter; a missing transporter
            // counts as no pawns.
            var hasPawns = launchable.parent
                .TryGetComp<CompTransporter>()
                ?.GetDirectlyHeldThings()
                is { } pawnContainer &&
                pawnContainer.OfType<Pawn>().Any();
            if (!hasPawns)
                cmd.Disable("적재된 폰이 없습니다.");

            return cmd;
        }

        private static void AutoLaunch(CompLaunchable launchable)
        {
            // Launching at the pod's own map tile is what spares the player a destination choice.
            PlanetTile destinationTile = launchable.parent.Map.Tile;
            launchable.TryLaunch(destinationTile);
        }
    }

    // ─── CompLaunchable.TryLaunch 패치 ─────────────
    // 발사 직전 폰을 destroy하고, 도착 액션을 제거
    [HarmonyPatch(typeof(CompLaunchable), nameof(CompLaunchable.TryLaunch))]
    public static class Patch_CompLaunchable_TryLaunch
    {
        // TradeNetworkPod에서 발사된 폰을 활성 거래로 등록하기 위한 임시 저장
        private static List<(string defName, string name, JObject data, int marketValue, string portrait, Pawn pawn)> _toRegister;

        [HarmonyPrefix]
        public static void Prefix(CompLaunchable __instance, ref TransportersArrivalAction arrivalAction)
        {
            // Cleared first so a launch of another pod cannot leave stale entries for the postfix.
            _toRegister = null;
            if (__instance.parent.def.defName != "TradeNetworkPod") return;

            ThingOwner pawnContainer = __instance.parent.TryGetComp<CompTransporter>()?.GetDirectlyHeldThings();
            if (pawnContainer == null) return;

            var pawns = pawnContainer.OfType<Pawn>().ToList();
            if (pawns.Count == 0) return;

            // 등록 전 서버 중복 체크: 발사 후 폰이 파괴된 뒤에는 ListedItems가 stale할 수 있으므로
            // 여기서 미리 체크한다. 중복이면 _toRegister에 추가하지 않아 Postfix에서도 실행되지 않는다.
            var cachedServerItems = TradeManager.Instance.ListedItems;
            // Only pawns that serialize and are not duplicates are added here.
            _toRegister = new List<(string, string, JObject, int, string, Pawn)>();

            foreach (Pawn pawn in pawns)
            {
                var data = ThingSerializer.Serialize(pawn);
                if (data != null)
                    data["stackCount"] = 1;

                string name = pawn.Name?.ToStringShort ?? pawn.def.label;

                if (data == null || PawnDuplicateChecker.IsDuplicate(data, cachedServerItems))
                {
                    if (data != null)
                    {
                        MainThreadDispatcher.Enqueue(() => Messages.Message($"[거래망] {name}: 동일한 폰이 이미 등록되어 있습니다. 건너뜀.", MessageTypeDefOf.RejectInput, historical: true));
                    }
                    // skip: data == null은 직렬화 실패(비폰), 중복은 등록 불필요
                    // A skipped pawn is taken out of the pod and set back beside it, so it is not lost.
                    pawnContainer.Remove(pawn);
                    GenPlace.TryPlaceThing(pawn, __instance.parent.Position, __instance.parent.Map, ThingPlaceMode.Near);
                    continue;
                }
                else
                {
                    _toRegister.Add((pawn.def.defName, name, data, (int)pawn.MarketValue, ThingSerializer.GetPawnPortraitBase64(pawn), pawn));
                }

                // Each pawn kept for registration is taken out of the container; the postfix
                // destroys it once the server lists it.
                pawnContainer.Remove(pawn);
            }

            // With the arrival action set to null through the ref parameter, TryLaunch runs with
            // no arrival action.
            arrivalAction = null;
        }

        [HarmonyPostfix]
        public static void Postfix(CompLaunchable __instance)
        {
            // Nothing happens when the prefix returned early or every pawn was skipped.
            if (_toRegister == null || _toRegister.Count == 0) return;

            string sellerSteamId = TradeWindow.SteamIdHelper.Get();
            Map map = __instance.parent.MapHeld;
            IntVec3 cell = __instance.parent.PositionHeld;

            foreach (var (defName, name, data, marketValue, portrait, pawn) in _toRegister)
            {
                // Callbacks go through the dispatcher so the messages are posted from Update
                // rather than from the thread that invokes them.
                GasApiClient.Register(
                    sellerSteamId, defName, data, marketValue,
                    onSuccess: _       => MainThreadDispatcher.Enqueue(() => { if (!pawn.Destroyed) pawn.Destroy(DestroyMode.Vanish); Messages.Message($"[거래망] {name} 서버 등록 완료.", MessageTypeDefOf.PositiveEvent, historical: true); }),
                    onError:   err      => MainThreadDispatcher.Enqueue(() => { GenPlace.TryPlaceThing(pawn, cell, map, ThingPlaceMode.Near); Messages.Message($"[거래망] {name} 등록 실패: {err}", MessageTypeDefOf.RejectInput, historical: true); }),
                    portraitBase64: portrait);
            }

            // The refresh is queued once, right after the Register calls are issued.
            MainThreadDispatcher.Enqueue(() => TradeManager.Instance.RefreshList());

            // Reset so the next launch starts with no pending entries.
            _toRegister = null;
        }
    }
}
