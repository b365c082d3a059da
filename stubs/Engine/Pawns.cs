// Stand-in for the game's pawns (names, age, skills, traits, hediffs, relations, moods, guest
// status), pawn generation and the portrait renderer: not the real game. Pawns keep their data in
// plain trackers; a portrait is a 64x64 texture filled from the pawn's data instead of a render.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum Gender { None, Male, Female }

    public abstract class Name : IExposable
    {
        public abstract string ToStringShort { get; }
        public abstract string ToStringFull { get; }
        public abstract void ExposeData();
    }

    public class NameTriple : Name
    {
        string first, nick, last;
        public NameTriple() { }
        public NameTriple(string first, string nick, string last) { this.first = first; this.nick = nick; this.last = last; }
        public string First => first;
        public string Nick => nick;
        public string Last => last;
        public override string ToStringShort => nick ?? first;
        public override string ToStringFull => $"{first} '{nick}' {last}";
        public override void ExposeData()
        {
            Scribe_Values.Look(ref first, "first");
            Scribe_Values.Look(ref nick, "nick");
            Scribe_Values.Look(ref last, "last");
        }
    }

    public class NameSingle : Name
    {
        string name;
        public NameSingle() { }
        public NameSingle(string name) { this.name = name; }
        public string Name => name;
        public override string ToStringShort => name;
        public override string ToStringFull => name;
        public override void ExposeData() => Scribe_Values.Look(ref name, "name");
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class BodyPartDef : Def { }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string Label => def.label;
    }

    public class HediffDef : Def { }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public BodyPartRecord Part;
        public float Severity = 1f;
        /// <summary>
        /// The body part is not written in this stub, while the game's hediff saves its part along
        /// with its def and severity.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref Severity, "severity");
        }
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();
        /// <summary>One record per body part def; the stand-in body has every part once.</summary>
        public IEnumerable<BodyPartRecord> GetNotMissingParts() =>
            DefDatabase<BodyPartDef>.AllDefs.Select(d => new BodyPartRecord { def = d });
    }

    public class Pawn_HealthTracker : IExposable
    {
        public readonly HediffSet hediffSet = new HediffSet();
        public bool Dead;
        public void AddHediff(Hediff hediff) => hediffSet.hediffs.Add(hediff);
        public void ExposeData()
        {
            var list = hediffSet.hediffs;
            Scribe_Collections.Look(ref list, "hediffs", LookMode.Deep);
        }
    }

    public class Pawn_AgeTracker : IExposable
    {
        public long AgeBiologicalTicks;
        public int AgeBiologicalYears => (int)(AgeBiologicalTicks / 3600000L);
        public void ExposeData() => Scribe_Values.Look(ref AgeBiologicalTicks, "ageBiologicalTicks");
    }

    public class Pawn_GuestTracker
    {
        public GuestStatus? status;
        public Faction HostFaction;
        public bool IsPrisoner => status == GuestStatus.Prisoner;
        public bool IsSlave => status == GuestStatus.Slave;
        public void SetGuestStatus(Faction newHost, GuestStatus guestStatus = GuestStatus.Guest)
        {
            HostFaction = newHost;
            status = newHost == null ? (GuestStatus?)null : guestStatus;
        }
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Gender gender;
        Name name;
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_GeneTracker genes = new Pawn_GeneTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_RelationsTracker relations = new Pawn_RelationsTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_GuestTracker guest = new Pawn_GuestTracker();

        public Name Name { get => name; set => name = value; }
        public RaceProperties RaceProps => def.race;
        public bool Dead => health.Dead;
        public bool IsPrisoner => guest.IsPrisoner;
        public bool IsSlave => guest.IsSlave;
        public bool IsPrisonerOfColony => IsPrisoner && guest.HostFaction == Faction.OfPlayer;
        /// <summary>
        /// Always false in this stub, while the game gives true for mechanoids that belong to the
        /// player's colony.
        /// </summary>
        public bool IsColonyMech => false;
        public override string LabelNoCount => name?.ToStringShort ?? def.label;
        public override string Label => LabelNoCount;

        /// <summary>
        /// Relations, needs and guest status are not written here, while the game's pawn saves them
        /// as well.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Values.Look(ref gender, "gender");
            Scribe_Deep.Look(ref name, "name");
            Scribe_Deep.Look(ref ageTracker, "ageTracker");
            Scribe_Deep.Look(ref health, "healthTracker");
            Scribe_Deep.Look(ref story, "story");
            Scribe_Deep.Look(ref skills, "skills");
            Scribe_Deep.Look(ref genes, "genes");
        }
    }

    public static class PawnGenerator
    {
        /// <summary>Makes a pawn of the kind's race with every skill at level 0, no traits and no
        /// hediffs, in the given faction.</summary>
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.SetFaction(faction);
            foreach (var sd in DefDatabase<SkillDef>.AllDefs) pawn.skills.skills.Add(new SkillRecord { def = sd });
            pawn.ageTracker.AgeBiologicalTicks = 20 * 3600000L;
            return pawn;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public enum GuestStatus { Guest, Prisoner, Slave }
    public enum LookMode { Undefined, Value, Deep, Def, Reference }

    public class Faction
    {
        public string name;
        public static Faction OfPlayer { get; } = new Faction { name = "Colony" };
    }

    public class SkillDef : Def { }

    public class SkillRecord : IExposable
    {
        public SkillDef def;
        public int levelInt;
        public int Level { get => levelInt; set => levelInt = Math.Max(0, Math.Min(20, value)); }
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
        }
    }

    public class Pawn_SkillTracker : IExposable
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
        public void ExposeData() => Scribe_Collections.Look(ref skills, "skills", LookMode.Deep);
    }

    public class TraitDegreeData
    {
        public string label;
        public int degree;
    }

    public class TraitDef : Def
    {
        public List<TraitDegreeData> degreeDatas = new List<TraitDegreeData>();
        public TraitDegreeData DataAtDegree(int degree) => degreeDatas.FirstOrDefault(d => d.degree == degree);
    }

    public class Trait : IExposable
    {
        public TraitDef def;
        int degree;
        public Trait() { }
        public Trait(TraitDef def, int degree = 0) { this.def = def; this.degree = degree; }
        public int Degree => degree;
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref degree, "degree");
        }
    }

    public class TraitSet : IExposable
    {
        public List<Trait> allTraits = new List<Trait>();
        /// <summary>
        /// The trait is added with no check, so a second trait of the same def is kept, while the
        /// game's trait set warns and does not add it.
        /// </summary>
        public void GainTrait(Trait trait) => allTraits.Add(trait);
        public void ExposeData() => Scribe_Collections.Look(ref allTraits, "allTraits", LookMode.Deep);
    }

    public class BodyTypeDef : Def { }
    public class XenotypeDef : Def { }

    public class Pawn_StoryTracker : IExposable
    {
        public BodyTypeDef bodyType;
        public TraitSet traits = new TraitSet();
        public void ExposeData()
        {
            Scribe_Defs.Look(ref bodyType, "bodyType");
            Scribe_Deep.Look(ref traits, "traits");
        }
    }

    public class Pawn_GeneTracker : IExposable
    {
        XenotypeDef xenotype;
        public XenotypeDef Xenotype => xenotype;
        public void SetXenotype(XenotypeDef def) => xenotype = def;
        public void ExposeData() => Scribe_Defs.Look(ref xenotype, "xenotype");
    }

    public class PawnRelationDef : Def
    {
        public float importance;
    }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
    }

    public class Pawn_RelationsTracker
    {
        public readonly List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();
        /// <summary>The stand-in keeps opinions as set numbers instead of summing social thoughts.</summary>
        public readonly Dictionary<Pawn, int> opinions = new Dictionary<Pawn, int>();
        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn) =>
            DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = otherPawn });
        public int OpinionOf(Pawn other) => opinions.TryGetValue(other, out int v) ? v : 0;
    }

    public static class PawnRelationUtility
    {
        public static PawnRelationDef GetMostImportantRelation(this Pawn me, Pawn other) =>
            me.relations.DirectRelations.Where(r => r.otherPawn == other).OrderByDescending(r => r.def.importance).FirstOrDefault()?.def;
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public Type thoughtClass;
        public float durationDays;
        public int stackLimit = 1;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public Pawn otherPawn;
    }

    public class MemoryThoughtHandler
    {
        public readonly List<Thought_Memory> Memories = new List<Thought_Memory>();
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null) =>
            Memories.Add(new Thought_Memory { def = def, otherPawn = otherPawn });
    }

    public class ThoughtHandler
    {
        public readonly MemoryThoughtHandler memories = new MemoryThoughtHandler();
    }

    public class Need_Mood
    {
        public readonly ThoughtHandler thoughts = new ThoughtHandler();
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood = new Need_Mood();
    }

    public static class PawnsFinder
    {
        public static List<Pawn> AllMapsCaravansAndTravellingTransporters_Alive_FreeColonistsAndPrisoners =>
            Find.Maps.SelectMany(m => m.mapPawns.AllPawnsSpawned)
                .Where(p => !p.Dead && p.RaceProps.Humanlike && (p.IsPrisonerOfColony || (p.Faction == Faction.OfPlayer && !p.IsSlave && !p.IsPrisoner)))
                .ToList();
    }

    /// <summary>Stand-in for the portrait renderer: the texture is filled with a colour made from
    /// the pawn's name, so two pawns give two different portraits.</summary>
    public static class PortraitsCache
    {
        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation)
        {
            var rt = new RenderTexture((int)size.x, (int)size.y, 24);
            int seed = (pawn.Name?.ToStringFull ?? pawn.def.defName).Aggregate(17, (h, c) => h * 31 + c);
            for (int i = 0; i < rt.pixels.Length; i += 4)
            {
                rt.pixels[i] = (byte)seed; rt.pixels[i + 1] = (byte)(seed >> 8); rt.pixels[i + 2] = (byte)(seed >> 16); rt.pixels[i + 3] = 255;
            }
            return rt;
        }
    }
}
