/*
 * Turns things and pawns into the JSON payloads the market stores, and back. An item keeps its
 * def, stack count, stuff, quality and hit points; a pawn adds what the cards, labels and duplicate
 * checks read (name, gender, age, status, kind, skills, traits, hediffs, required mods) and its
 * save XML for the trade window. Portraits travel as base64 raw 64x64 RGBA32 pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// Turns a Thing into a JObject and back. Serialize always writes defName and stackCount, and
    /// writes stuff, quality and hit points only when the thing has them. For a pawn it adds type
    /// "Pawn" and its identity, skill, trait, hediff and mod fields. Deserialize uses that "type"
    /// field to send pawns to DeserializePawn, and DeserializeBundle applies Deserialize to each
    /// bundle item, dropping those it cannot rebuild. GetPawnPortraitBase64 reads a cached 64x64
    /// portrait back from the GPU as raw RGBA32 bytes.
    /// </summary>
    public static class ThingSerializer
    {
        public static JObject Serialize(Thing thing)
        {
            var data = new JObject { ["defName"] = thing.def.defName, ["stackCount"] = thing.stackCount };
            if (thing.Stuff != null) data["stuff"] = thing.Stuff.defName;
            // Quality is written only when the thing has a CompQuality and reports a quality.
            if (thing.TryGetComp<CompQuality>() != null && thing.TryGetQuality(out QualityCategory qc)) data["quality"] = qc.ToString();
            // Hit points are written only for defs that use them, so Deserialize leaves the rest
            // at their defaults.
            if (thing.def.useHitPoints) data["hitPoints"] = thing.HitPoints;
            // A thing that is not a pawn ends here, with only the item fields set.
            if (!(thing is Pawn pawn)) return data;

            data["type"] = "Pawn";
            // A name that is neither a NameTriple nor a NameSingle is left out, and the rebuilt
            // pawn keeps its generated name.
            if (pawn.Name is NameTriple nt) data["name"] = new JObject { ["type"] = "Triple", ["first"] = nt.First, ["nick"] = nt.Nick, ["last"] = nt.Last };
            else if (pawn.Name is NameSingle ns) data["name"] = new JObject { ["type"] = "Single", ["name"] = ns.Name };
            data["gender"] = pawn.gender.ToString();
            // Age is stored in whole years, so the fraction of a year is lost on the way back.
            data["ageBio"] = pawn.ageTracker.AgeBiologicalYears;
            // Slave is tested before prisoner, so a pawn that reports both is written as "Slave".
            data["pawnStatus"] = pawn.IsSlave ? "Slave" : pawn.IsPrisoner ? "Prisoner" : "Colonist";
            data["kindDef"] = pawn.kindDef?.defName;
            data["skills"] = new JArray(pawn.skills.skills.Select(s => new JObject { ["def"] = s.def.defName, ["level"] = s.Level }));
            data["traits"] = new JArray(pawn.story.traits.allTraits.Select(t => new JObject { ["def"] = t.def.defName, ["degree"] = t.Degree }));
            data["hediffs"] = new JArray(pawn.health.hediffSet.hediffs.Select(h => new JObject
            {
                ["def"] = h.def.defName, ["severity"] = h.Severity, ["partLabel"] = h.Part?.Label, ["partDef"] = h.Part?.def.defName
            }));
            var defs = new List<Def> { pawn.def, pawn.kindDef, pawn.genes.Xenotype, pawn.story.bodyType };
            defs.AddRange(pawn.story.traits.allTraits.Select(t => t.def));
            defs.AddRange(pawn.health.hediffSet.hediffs.Select(h => h.def));
            // Only package ids of defs that belong to a mod are kept, each one once. For example,
            // Core defs plus one trait from a mod give two ids.
            data["requiredMods"] = new JArray(defs.Select(d => d?.modContentPack?.PackageId).Where(id => id != null).Distinct());
            data["xml"] = Scribe.saver.DebugOutputFor(pawn);
            return data;
        }

        /// <summary>Rebuilds a thing or pawn from its payload; null when its def is not loaded.</summary>
        public static Thing Deserialize(JObject data)
        {
            // A defName that is not loaded gives null, so a caller can skip items whose mod is
            // missing.
            var def = DefDatabase<ThingDef>.GetNamedSilentFail(data?["defName"]?.ToString());
            if (def == null) return null;
            if (data["type"]?.ToString() == "Pawn") return DeserializePawn(def, data);

            // A missing or unknown stuff name passes null stuff to MakeThing.
            Thing thing = ThingMaker.MakeThing(def, DefDatabase<ThingDef>.GetNamedSilentFail(data["stuff"]?.ToString()));
            // A missing stackCount gives 1.
            thing.stackCount = data["stackCount"]?.ToObject<int>() ?? 1;
            // A missing or unknown quality name leaves the quality as MakeThing set it.
            if (Enum.TryParse(data["quality"]?.ToString(), out QualityCategory qc)) thing.TryGetComp<CompQuality>()?.SetQuality(qc, ArtGenerationContext.Outsider);
            if (data["hitPoints"] != null) thing.HitPoints = data["hitPoints"].ToObject<int>();
            return thing;
        }

        /// <summary>
        /// Rebuilds a pawn from a freshly generated one of the stored kind, then overwrites the
        /// stored fields on it. Any field not stored keeps its generated value.
        /// </summary>
        static Pawn DeserializePawn(ThingDef def, JObject data)
        {
            // When kindDef is missing or not loaded, it falls back to the first PawnKindDef whose
            // race is this ThingDef.
            var kind = DefDatabase<PawnKindDef>.GetNamedSilentFail(data["kindDef"]?.ToString())
                ?? DefDatabase<PawnKindDef>.AllDefs.FirstOrDefault(k => k.race == def);
            // With no usable kind the pawn cannot be generated, and null is returned as for an
            // unloaded def.
            if (kind == null) return null;
            string status = data["pawnStatus"]?.ToString();
            // A prisoner is generated with no faction and then made the player's prisoner. A slave
            // is generated in the player's faction before its guest status is set.
            Pawn pawn = PawnGenerator.GeneratePawn(kind, status == "Prisoner" ? null : Faction.OfPlayer);
            if (status == "Prisoner") pawn.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
            if (status == "Slave") pawn.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);

            var name = data["name"];
            if (name?["type"]?.ToString() == "Triple") pawn.Name = new NameTriple(name["first"]?.ToString(), name["nick"]?.ToString(), name["last"]?.ToString());
            else if (name?["type"]?.ToString() == "Single") pawn.Name = new NameSingle(name["name"]?.ToString());
            if (Enum.TryParse(data["gender"]?.ToString(), out Gender gender)) pawn.gender = gender;
            // Years become ticks at 3,600,000 a year, so ageBio 30 gives 108,000,000 ticks. A
            // missing age gives 0.
            pawn.ageTracker.AgeBiologicalTicks = (data["ageBio"]?.ToObject<long>() ?? 0) * 3600000L;
            foreach (var s in data["skills"] ?? new JArray())
            {
                // A stored skill the pawn does not have is skipped. A missing level sets 0.
                var record = pawn.skills.skills.FirstOrDefault(r => r.def.defName == s["def"]?.ToString());
                if (record != null) record.Level = s["level"]?.ToObject<int>() ?? 0;
            }
            foreach (var t in data["traits"] ?? new JArray())
            {
                var traitDef = DefDatabase<TraitDef>.GetNamedSilentFail(t["def"]?.ToString());
                // Traits whose def is not loaded are dropped. A missing degree gives 0.
                if (traitDef != null) pawn.story.traits.GainTrait(new Trait(traitDef, t["degree"]?.ToObject<int>() ?? 0));
            }
            foreach (var h in data["hediffs"] ?? new JArray())
            {
                var hediffDef = DefDatabase<HediffDef>.GetNamedSilentFail(h["def"]?.ToString());
                if (hediffDef == null) continue;
                // The body part is matched by partDef only, taking the first part of that def that
                // is not missing. When none matches, the hediff is added with a null part.
                var part = pawn.health.hediffSet.GetNotMissingParts().FirstOrDefault(p => p.def.defName == h["partDef"]?.ToString());
                // A missing severity gives 1.
                pawn.health.AddHediff(new Hediff { def = hediffDef, Part = part, Severity = h["severity"]?.ToObject<float>() ?? 1f });
            }
            return pawn;
        }

        /// <summary>One rebuilt thing per child of a {"type":"Bundle","items":[...]} payload.</summary>
        public static List<Thing> DeserializeBundle(JObject data)
        {
            // Items that are not JSON objects, and items whose def is not loaded, are left out, so
            // the list can be shorter than "items". Null data or a missing "items" array gives an
            // empty list.
            return (data?["items"] as JArray ?? new JArray()).OfType<JObject>().Select(Deserialize).Where(t => t != null).ToList();
        }

        public static string GetPawnPortraitBase64(Pawn pawn)
        {
            // The active render texture is saved here and restored after the read, so other
            // rendering is not left pointing at the portrait.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = PortraitsCache.Get(pawn, new Vector2(64f, 64f), Rot4.South);
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // ReadPixels copies from the active render texture, which is why the portrait is made
            // active first.
            tex.ReadPixels(new Rect(0f, 0f, 64f, 64f), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;
            // The raw data is 64 × 64 × 4 = 16,384 bytes, which base64-encodes to 21,848
            // characters.
            string base64 = Convert.ToBase64String(tex.GetRawTextureData());
            // The temporary texture is destroyed once its bytes are copied out.
            UnityEngine.Object.Destroy(tex);
            return base64;
        }
    }
}
