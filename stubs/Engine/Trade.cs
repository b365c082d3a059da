// Stand-in for the game's trade, drop pod, transport pod and skyfaller code (RimWorld namespace):
// not the real game. Silver and items are counted and taken from the map's stacks, drop pods
// and skyfallers are things that fall for a number of ticks and then place what they carry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// Plays nothing in this stub, while the game plays the sound.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { }
    }
}

namespace RimWorld
{
    public static class ThingDefOf
    {
        public static ThingDef Silver => DefDatabase<ThingDef>.GetNamed("Silver");
        public static ThingDef DropPodIncoming => DefDatabase<ThingDef>.GetNamed("DropPodIncoming");
    }

    public static class MessageTypeDefOf
    {
        public static readonly MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
        public static readonly MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
        public static readonly MessageTypeDef CautionInput = new MessageTypeDef { defName = "CautionInput" };
        public static readonly MessageTypeDef NeutralEvent = new MessageTypeDef { defName = "NeutralEvent" };
    }

    public static class LetterDefOf
    {
        public static readonly LetterDef PositiveEvent = new LetterDef { defName = "PositiveEvent" };
    }

    public static class SoundDefOf
    {
        public static readonly SoundDef CommsWindow_Open = new SoundDef { defName = "CommsWindow_Open" };
        public static readonly SoundDef CommsWindow_Close = new SoundDef { defName = "CommsWindow_Close" };
    }

    public class ClamorDef : Def { }

    public static class ClamorDefOf
    {
        public static readonly ClamorDef Impact = new ClamorDef { defName = "Impact" };
    }

    public static class GenClamor
    {
        /// <summary>
        /// Does nothing in this stub, while the game lets pawns within the radius notice the noise.
        /// </summary>
        public static void DoClamor(Thing source, float radius, ClamorDef type) { }
    }

    public static class FleckMaker
    {
        /// <summary>
        /// All four bodies are empty in this stub, while the game spawns the visual effects at the
        /// location.
        /// </summary>
        public static void ThrowDustPuff(Vector3 loc, Map map, float scale) { }
        public static void ThrowSmoke(Vector3 loc, Map map, float size) { }
        public static void ThrowMicroSparks(Vector3 loc, Map map) { }
        public static void ThrowLightningGlow(Vector3 loc, Map map, float size) { }
    }

    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }
    public enum ArtGenerationContext { Outsider, Colony }

    public class CompQuality : ThingComp
    {
        public QualityCategory Quality = QualityCategory.Normal;
        /// <summary>
        /// The source is ignored in this stub, while the game uses it to set up the art of things
        /// that carry art.
        /// </summary>
        public void SetQuality(QualityCategory q, ArtGenerationContext? source) => Quality = q;
    }

    public static class QualityUtility
    {
        public static bool TryGetQuality(this Thing t, out QualityCategory qc)
        {
            var comp = t.TryGetComp<CompQuality>();
            qc = comp?.Quality ?? QualityCategory.Normal;
            return comp != null;
        }
    }

    public static class TradeUtility
    {
        /// <summary>The stand-in has no orbital beacons: every spawned item on the map can be launched.</summary>
        public static IEnumerable<Thing> AllLaunchableThingsForTrade(Map map, object trader = null) =>
            map.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item);

        public static bool EverPlayerSellable(ThingDef def) =>
            def.tradeability == Tradeability.All || def.tradeability == Tradeability.Sellable;

        /// <summary>Takes the amount of silver off the map's launchable stacks, first to last.</summary>
        public static void LaunchSilver(Map map, int fee)
        {
            foreach (var t in AllLaunchableThingsForTrade(map).Where(t => t.def == ThingDefOf.Silver).ToList())
            {
                if (fee <= 0) break;
                int take = Math.Min(fee, t.stackCount);
                t.SplitOff(take).Destroy();
                fee -= take;
            }
            if (fee > 0) Log.Error($"Could not find any {ThingDefOf.Silver} to transfer out; {fee} remaining.");
        }
    }

    public static class DropCellFinder
    {
        /// <summary>
        /// Always the map's centre cell in this stub, while the game searches for a drop spot near
        /// the colony's trade beacons.
        /// </summary>
        public static IntVec3 TradeDropSpot(Map map) => map.Center;
    }

    public class SkyfallerProperties
    {
        public bool reversed;
        public int ticksToImpact = 120;
    }

    public class Skyfaller : ThingWithComps
    {
        public ThingOwner innerContainer;
        public int ticksToImpact;
        public Skyfaller() { innerContainer = new ThingOwner(this); }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            ticksToImpact = def.skyfaller?.ticksToImpact ?? 120;
        }

        public override void Tick()
        {
            if (--ticksToImpact > 0) return;
            if (def.skyfaller?.reversed == true) LeaveMap();
            else Impact();
        }

        /// <summary>Places what it carries around its cell, then is gone.</summary>
        protected virtual void Impact()
        {
            foreach (var t in innerContainer.ToList())
            {
                innerContainer.Remove(t);
                GenPlace.TryPlaceThing(t, Position, Map, ThingPlaceMode.Near);
            }
            Destroy();
        }

        /// <summary>The stand-in has no world map to travel over: what left is gone.</summary>
        protected virtual void LeaveMap()
        {
            innerContainer.ClearAndDestroyContents();
            Destroy();
        }
    }

    public static class SkyfallerMaker
    {
        public static Skyfaller MakeSkyfaller(ThingDef skyfaller, Thing innerThing)
        {
            var s = (Skyfaller)ThingMaker.MakeThing(skyfaller);
            if (innerThing != null) s.innerContainer.TryAdd(innerThing);
            return s;
        }
    }

    public static class DropPodUtility
    {
        /// <summary>One drop pod per thing, each falling near the cell and opening where it lands.</summary>
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = false,
            bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true, Faction faction = null)
        {
            // Only the cell, map and things are used. The open delay, forbidding, roof and faction
            // arguments are ignored in this stub, while the game's version applies them to the
            // pods.
            int i = 0;
            foreach (var t in things.ToList())
            {
                var pod = SkyfallerMaker.MakeSkyfaller(ThingDefOf.DropPodIncoming, t);
                GenSpawn.Spawn(pod, new IntVec3(dropCenter.x + i % 5 - 2, 0, dropCenter.z + i / 5), map);
                i++;
            }
        }
    }

    public class Building : ThingWithComps { }

    public class Building_PodLauncher : Building { }

    public static class FuelingPortUtility
    {
        public static IntVec3 GetFuelingPortCell(this Building podLauncher) => podLauncher.Position + IntVec3.South;
    }

    public struct AcceptanceReport
    {
        public bool Accepted;
        public string Reason;
        public static implicit operator AcceptanceReport(bool value) => new AcceptanceReport { Accepted = value };
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport { Accepted = false, Reason = reason };
    }

    public class CompProperties_Transporter : CompProperties
    {
        public float massCapacity = 150f;
        public CompProperties_Transporter() { compClass = typeof(CompTransporter); }
    }

    public class CompTransporter : ThingComp
    {
        public ThingOwner innerContainer;
        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            innerContainer = new ThingOwner(parent);
        }
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
    }

    public class CompProperties_Launchable : CompProperties
    {
        public ThingDef skyfallerLeaving;
        public CompProperties_Launchable() { compClass = typeof(CompLaunchable); }
    }

    public class CompLaunchable : ThingComp
    {
        public static readonly Texture2D LaunchCommandTex = new Texture2D(1, 1) { name = "LaunchShip" };
        public CompProperties_Launchable Props => (CompProperties_Launchable)props;
        public CompTransporter Transporter => parent.TryGetComp<CompTransporter>();

        /// <summary>The stand-in needs no fuel: a spawned pod can launch.</summary>
        public AcceptanceReport CanLaunch() => parent.Spawned ? true : (AcceptanceReport)"Not spawned";

        /// <summary>The game's own launch button asks for a destination on the world map; the
        /// stand-in has no world map, so it only says so.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            yield return new Command_Action
            {
                defaultLabel = "Launch",
                icon = LaunchCommandTex,
                action = () => Messages.Message("Choose a destination on the world map.", MessageTypeDefOf.RejectInput, false)
            };
        }

        /// <summary>Takes the pod off the map inside its leaving skyfaller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryLaunch(PlanetTile destinationTile, TransportersArrivalAction arrivalAction = null)
        {
            if (!CanLaunch().Accepted) return;
            Map map = parent.Map;
            IntVec3 cell = parent.Position;
            parent.DeSpawn();
            GenSpawn.Spawn(SkyfallerMaker.MakeSkyfaller(Props.skyfallerLeaving, parent), cell, map);
        }
    }
}
