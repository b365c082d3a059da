// Stand-in for the game's world model (things, stacks, maps, spawning, ticking, the game and its
// components, messages and letters): not the real game. State is kept plainly in lists, so
// spawning, despawning, destroying and splitting stacks really change what a map holds.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public enum ThingCategory { None, Pawn, Item, Building, Ethereal }
    public enum Tradeability { None, Buyable, Sellable, All }
    public enum DestroyMode { Vanish, WillReplace, KillFinalize, Deconstruct, FailConstruction, Cancel, Refund }
    public enum ThingPlaceMode { Direct, Near }
    public enum ProgramState { Entry, MapInitializing, Playing }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void Initialize(CompProperties props) { this.props = props; }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
    }

    public class RaceProperties
    {
        public bool humanlike;
        public bool animal;
        public bool Humanlike => humanlike;
        public bool Animal => animal;
    }

    public class GraphicData
    {
        public string texPath;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category = ThingCategory.Item;
        public Tradeability tradeability = Tradeability.All;
        public float marketValue;
        public int stackLimit = 1;
        public int maxHitPoints = 100;
        public bool useHitPoints = true;
        public bool isStuff;
        public int costStuffCount;
        public bool hasQuality;
        public RaceProperties race;
        public SkyfallerProperties skyfaller;
        public GraphicData graphicData;
        public List<CompProperties> comps = new List<CompProperties>();
        public float BaseMarketValue => marketValue;
        public bool MadeFromStuff => costStuffCount > 0;
        public bool IsStuff => isStuff;
    }

    public class Thing
    {
        static int nextId = 1;
        public ThingDef def;
        public int thingIDNumber = nextId++;
        public int stackCount = 1;
        public int HitPoints = 100;
        public ThingOwner holdingOwner;
        ThingDef stuff;
        Map map;
        IntVec3 position;
        Faction faction;
        bool destroyed;

        public ThingDef Stuff => stuff;
        public void SetStuffDirect(ThingDef newStuff) => stuff = newStuff;
        public int MaxHitPoints => def.maxHitPoints;
        public Map Map => map;
        public Map MapHeld => map ?? holdingOwner?.Owner?.MapHeld;
        public IntVec3 Position { get => position; set => position = value; }
        public IntVec3 PositionHeld => Spawned || holdingOwner?.Owner == null ? position : holdingOwner.Owner.PositionHeld;
        public bool Spawned => map != null;
        public bool Destroyed => destroyed;
        public Faction Faction => faction;
        public string ThingID => def.defName + thingIDNumber;
        public virtual void SetFaction(Faction newFaction) => faction = newFaction;

        public virtual string LabelNoCount => Stuff != null ? $"{Stuff.label} {def.label}" : def.label;
        public virtual string Label => stackCount > 1 ? $"{LabelNoCount} x{stackCount}" : LabelNoCount;
        public string LabelCap => Label.CapitalizeFirst();
        public virtual float MarketValue => def.BaseMarketValue;
        public override string ToString() => ThingID;

        public virtual void PostMake() { }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            this.map = map;
            map.things.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (map == null) { Log.Error($"Tried to despawn {this}, which is not spawned."); return; }
            map.things.Remove(this);
            map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed) { Log.Error($"Tried to destroy already-destroyed thing {this}"); return; }
            if (Spawned) DeSpawn(mode);
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        /// <summary>Takes count off this stack as a new, unspawned thing; the whole stack is
        /// taken out and returned when count reaches the stack size.</summary>
        public virtual Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                holdingOwner?.Remove(this);
                return this;
            }
            Thing piece = ThingMaker.MakeThing(def, Stuff);
            piece.stackCount = count;
            piece.HitPoints = HitPoints;
            if (this.TryGetComp<CompQuality>() is CompQuality q) piece.TryGetComp<CompQuality>()?.SetQuality(q.Quality, null);
            stackCount -= count;
            return piece;
        }

        public virtual void Tick() { }
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref stackCount, "stackCount");
            Scribe_Defs.Look(ref stuff, "stuff");
            Scribe_Values.Look(ref HitPoints, "health");
        }
    }

    public class ThingWithComps : Thing, IExposable
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var comp in comps)
                foreach (var g in comp.CompGetGizmosExtra()) yield return g;
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.SetStuffDirect(stuff);
            thing.HitPoints = def.maxHitPoints;
            if (thing is ThingWithComps twc)
                foreach (var props in def.comps)
                {
                    var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                    comp.parent = twc;
                    twc.comps.Add(comp);
                    comp.Initialize(props);
                }
            thing.PostMake();
            return thing;
        }
    }

    /// <summary>An ordered container of things that do not sit on a map.</summary>
    public class ThingOwner : IEnumerable<Thing>
    {
        readonly List<Thing> things = new List<Thing>();
        public Thing Owner;
        public ThingOwner(Thing owner = null) { Owner = owner; }
        public int Count => things.Count;
        public Thing this[int index] => things[index];

        /// <summary>
        /// canMergeWithExistingStacks is ignored, and this stub always appends and returns true.
        /// The game's container merges into a stack of the same def and can refuse a thing.
        /// </summary>
        public bool TryAdd(Thing thing, bool canMergeWithExistingStacks = true)
        {
            if (thing.Spawned) thing.DeSpawn();
            thing.holdingOwner?.Remove(thing);
            things.Add(thing);
            thing.holdingOwner = this;
            return true;
        }

        public bool Remove(Thing thing)
        {
            if (!things.Remove(thing)) return false;
            thing.holdingOwner = null;
            return true;
        }

        public void ClearAndDestroyContents(DestroyMode mode = DestroyMode.Vanish)
        {
            foreach (var t in things.ToList()) if (!t.Destroyed) t.Destroy(mode);
            things.Clear();
        }

        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => things.GetEnumerator();
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 South => new IntVec3(0, 0, -1);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object obj) => obj is IntVec3 o && Equals(o);
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public List<Thing> GetThingList(Map map) { var c = this; return map.things.Where(t => t.Position == c).ToList(); }
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Rot4
    {
        public int AsInt;
        public static Rot4 South => new Rot4 { AsInt = 2 };
    }

    public static class Gen
    {
        static readonly System.Random rand = new System.Random(1);
        /// <summary>
        /// Seeded with a fixed value, so results repeat from run to run, unlike the game's random
        /// source.
        /// </summary>
        public static Vector3 RandomHorizontalVector(float max) =>
            new Vector3((float)(rand.NextDouble() * 2 - 1) * max, 0f, (float)(rand.NextDouble() * 2 - 1) * max);
    }

    public class ListerBuildings
    {
        readonly Map map;
        public ListerBuildings(Map map) { this.map = map; }
        /// <summary>
        /// A new filtered list is built on each read here, so adding to it changes nothing. The
        /// game keeps a maintained list.
        /// </summary>
        public List<Building> allBuildingsColonist => map.things.OfType<Building>().Where(b => b.Faction == Faction.OfPlayer).ToList();
    }

    public class ListerThings
    {
        readonly Map map;
        public ListerThings(Map map) { this.map = map; }
        public List<Thing> AllThings => map.things.ToList();
    }

    public class MapPawns
    {
        readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
    }

    public class Map
    {
        internal readonly List<Thing> things = new List<Thing>();
        public PlanetTile Tile;
        public IntVec3 Size = new IntVec3(100, 1, 100);
        public readonly ListerThings listerThings;
        public readonly ListerBuildings listerBuildings;
        public readonly MapPawns mapPawns;
        public Map()
        {
            listerThings = new ListerThings(this);
            listerBuildings = new ListerBuildings(this);
            mapPawns = new MapPawns(this);
        }
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Direct spawns on the cell; Near takes the first cell in a growing ring that
        /// holds no item.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode, Action<Thing, int> placedAction = null)
        {
            IntVec3 cell = center;
            // Only a 7 by 7 block around center is searched, y is set to 0, and bounds are not
            // checked. If every cell holds an item, the default (0, 0, 0) is used and true is
            // still returned, where the game reports failure with false.
            if (mode == ThingPlaceMode.Near)
                cell = (from dx in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-3, 7) orderby dx * dx + dz * dz
                        select new IntVec3(center.x + dx, 0, center.z + dz))
                    .FirstOrDefault(c => !c.GetThingList(map).Any(t => t.def.category == ThingCategory.Item));
            GenSpawn.Spawn(thing, cell, map);
            placedAction?.Invoke(thing, thing.stackCount);
            return true;
        }
    }

    public class TickManager
    {
        public int TicksGame;
        /// <summary>Advances one tick: every spawned thing ticks, then every game component.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (var map in Find.Maps)
                foreach (var t in map.things.ToList()) if (t.Spawned) t.Tick();
            foreach (var c in Current.Game.components) c.GameComponentTick();
        }
    }

    public abstract class GameComponent
    {
        public virtual void StartedNewGame() { }
        public virtual void LoadedGame() { }
        public virtual void GameComponentUpdate() { }
        public virtual void GameComponentTick() { }
    }

    public class ResearchManager
    {
        readonly HashSet<ResearchProjectDef> finished = new HashSet<ResearchProjectDef>();
        public void FinishProject(ResearchProjectDef proj) => finished.Add(proj);
        public bool IsFinished(ResearchProjectDef proj) => finished.Contains(proj);
    }

    public class Game
    {
        public readonly List<GameComponent> components = new List<GameComponent>();
        public readonly List<Map> Maps = new List<Map>();
        public Map CurrentMap;
        public readonly TickManager tickManager = new TickManager();
        public readonly ResearchManager researchManager = new ResearchManager();
        public readonly LetterStack letterStack = new LetterStack();

        /// <summary>Creates one instance of every GameComponent class, passing the game, as the
        /// game does when a game is made.</summary>
        public void FillComponents()
        {
            foreach (var t in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                         .Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
                components.Add((GameComponent)Activator.CreateInstance(t, this));
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Makes the first map, then tells every component that a new game started.</summary>
        public Map InitNewGame()
        {
            Current.ProgramState = ProgramState.MapInitializing;
            var map = new Map { Tile = 1 };
            Maps.Add(map);
            CurrentMap = map;
            foreach (var c in components) c.StartedNewGame();
            Current.ProgramState = ProgramState.Playing;
            return map;
        }

        /// <summary>One frame: components update, then the open windows are drawn.</summary>
        public void UpdatePlay()
        {
            foreach (var c in components) c.GameComponentUpdate();
        }
    }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public static class Find
    {
        public static readonly WindowStack WindowStack = new WindowStack();
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static List<Map> Maps => Current.Game?.Maps ?? new List<Map>();
        public static TickManager TickManager => Current.Game.tickManager;
        public static ResearchManager ResearchManager => Current.Game.researchManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
    }

    public class MessageTypeDef : Def { }
    public class LetterDef : Def { }
    public class SoundDef : Def { }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
    }

    public static class Messages
    {
        public static readonly List<Message> Live = new List<Message>();
        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            // Messages are kept in Live and never shown or expired. In the game they appear on
            // screen and fade.
            Live.Add(new Message { text = text, def = def });
        }
    }

    public class Letter
    {
        public string label, text;
        public LetterDef def;
    }

    public class LetterStack
    {
        public readonly List<Letter> LettersListForReading = new List<Letter>();
        public void ReceiveLetter(string label, string text, LetterDef textLetterDef)
        {
            LettersListForReading.Add(new Letter { label = label, text = text, def = textLetterDef });
        }
    }

    public class MainButtonDef : Def
    {
        public Type workerClass = typeof(MainButtonWorker_ToggleTab);
        public Type tabWindowClass;
        public bool buttonVisible = true;
        public int order;
        MainButtonWorker worker;
        Window tabWindow;

        public MainButtonWorker Worker => worker ?? (worker = CreateWorker());
        MainButtonWorker CreateWorker()
        {
            var w = (MainButtonWorker)Activator.CreateInstance(workerClass);
            w.def = this;
            return w;
        }

        public Window TabWindow
        {
            get
            {
                if (tabWindow == null && tabWindowClass != null)
                {
                    tabWindow = (Window)Activator.CreateInstance(tabWindowClass);
                    if (tabWindow is MainTabWindow mtw) mtw.def = this;
                }
                return tabWindow;
            }
        }
    }

    public class ResearchProjectDef : Def
    {
        public float baseCost;
        /// <summary>
        /// True only after FinishProject. The game counts a project finished when its progress
        /// reaches its cost.
        /// </summary>
        public bool IsFinished => Find.ResearchManager.IsFinished(this);
    }
}

namespace RimWorld.Planet
{
    public struct PlanetTile
    {
        public int tileId;
        public PlanetTile(int id) { tileId = id; }
        public static implicit operator PlanetTile(int id) => new PlanetTile(id);
        public override string ToString() => tileId.ToString();
    }

    public class TransportersArrivalAction { }
}
