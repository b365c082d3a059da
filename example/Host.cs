// Example host: does the game's part over the engine stand-in (not the game). It loads the mod
// folder as the game does, runs its [StaticConstructorOnStartup] classes, starts a new game on one
// map and drives frames and ticks, so the mod's windows can be used as a player would.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace TradeNetwork.Example
{
    public static class Host
    {
        /// <summary>The mod folder: the nearest folder above this program holding About/About.xml.</summary>
        public static string FindModRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("No mod folder (About/About.xml) above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>Loads Core and the mod, then runs the mod's static constructors (Harmony patches).</summary>
        public static void LoadMods(string modRoot)
        {
            LoadedModManager.LoadCore();
            LoadedModManager.LoadMod(modRoot);
            StaticConstructorOnStartupUtility.CallAll();
        }

        /// <summary>A new game with its components and one map: colonists (two of them siblings), a
        /// prisoner, silver, stacks of items and an empty pod launcher.</summary>
        public static Map StartNewGame()
        {
            var game = Current.Game = new Game();
            game.FillComponents();
            return game.InitNewGame();
        }

        public static void PopulateMap(Map map)
        {
            Pawn ann = Spawn(map, MakePawn(new NameTriple("Ann", "Annie", "Smith"), Gender.Female, 30, ("Shooting", 8), ("Medicine", 12)), 20, 20);
            Pawn bob = Spawn(map, MakePawn(new NameTriple("Bob", "Bobby", "Smith"), Gender.Male, 27, ("Construction", 10), ("Mining", 7)), 21, 20);
            Spawn(map, MakePawn(new NameTriple("Cid", "Cid", "Moss"), Gender.Male, 41, ("Cooking", 9), ("Plants", 6)), 22, 20);
            ann.story.traits.GainTrait(new Trait(DefDatabase<TraitDef>.GetNamed("Kind")));
            bob.story.traits.GainTrait(new Trait(DefDatabase<TraitDef>.GetNamed("Industriousness"), 1));
            var sibling = DefDatabase<PawnRelationDef>.GetNamed("Sibling");
            ann.relations.AddDirectRelation(sibling, bob);
            bob.relations.AddDirectRelation(sibling, ann);
            ann.relations.opinions[bob] = 40;
            bob.relations.opinions[ann] = 35;
            Pawn pete = MakePawn(new NameTriple("Pete", "Pete", "Gray"), Gender.Male, 35, ("Melee", 11));
            pete.SetFaction(null);
            pete.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            Spawn(map, pete, 30, 30);

            for (int i = 0; i < 4; i++) Spawn(map, MakeStack("Silver", 500), 40 + i, 40);
            Spawn(map, MakeStack("Steel", 75), 45, 40);
            Spawn(map, MakeStack("Steel", 50), 46, 40);
            Spawn(map, MakeStack("WoodLog", 75), 47, 40);
            Spawn(map, MakeStack("MedicineHerbal", 20), 48, 40);
            Thing parka = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Apparel_Parka"), DefDatabase<ThingDef>.GetNamed("Cloth"));
            parka.TryGetComp<CompQuality>().SetQuality(QualityCategory.Good, ArtGenerationContext.Colony);
            Spawn(map, parka, 49, 40);
            Thing launcher = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("PodLauncher"));
            launcher.SetFaction(Faction.OfPlayer);
            Spawn(map, launcher, 10, 10);
        }

        public static Pawn MakePawn(Name name, Gender gender, int age, params (string skill, int level)[] skills)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Colonist"), Faction.OfPlayer);
            pawn.Name = name;
            pawn.gender = gender;
            pawn.ageTracker.AgeBiologicalTicks = age * 3600000L;
            foreach (var (skill, level) in skills) pawn.skills.GetSkill(DefDatabase<SkillDef>.GetNamed(skill)).Level = level;
            return pawn;
        }

        public static Thing MakeStack(string defName, int count)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.stackCount = count;
            return thing;
        }

        public static T Spawn<T>(Map map, T thing, int x, int z) where T : Thing => (T)GenSpawn.Spawn(thing, new IntVec3(x, 0, z), map);

        /// <summary>One frame: game components update (the mod's dispatcher drains), then every open
        /// window is drawn. Returns what the frame drew.</summary>
        public static string Frame()
        {
            Current.Game.UpdatePlay();
            StandInUI.BeginFrame();
            Find.WindowStack.WindowStackOnGUI();
            StandInUI.EndFrame();
            return string.Join(Environment.NewLine, StandInUI.Lines);
        }

        /// <summary>Runs frames for the given time, so replies from the backend arrive and are handled.</summary>
        public static void Wait(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            do { Frame(); System.Threading.Thread.Sleep(20); } while (DateTime.UtcNow < until);
        }

        public static void Ticks(int count)
        {
            for (int i = 0; i < count; i++) Find.TickManager.DoSingleTick();
        }

        /// <summary>The trade pod standing on the current map, if any.</summary>
        public static ThingWithComps TradePod() =>
            Find.CurrentMap.listerThings.AllThings.OfType<ThingWithComps>().FirstOrDefault(t => t.def.defName == "TradeNetworkPod");
    }
}
