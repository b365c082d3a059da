/*
 * Decides whether a serialized pawn is already listed by reducing it and each server listing of
 * type Pawn to a text key and comparing the keys for an exact match.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TradeNetwork
{
    public static class PawnDuplicateChecker
    {
        public static bool IsDuplicate(JObject pawnData, IEnumerable<TradeItem> serverItems)
        {
            string key = MakeKey(pawnData);
            foreach (var server in serverItems)
            {
                if (server.ItemData == null) continue;
                if (server.ItemData["type"]?.ToString() != "Pawn") continue;
                if (MakeKey(server.ItemData) == key) return true;
            }
            return false;
        }

        private static string MakeKey(JObject data)
        {
            string defName = data["defName"]?.ToString() ?? "";

            var nameObj = data["name"] as JObject;
            string name = ExtractName(nameObj);

            string ageBio = data["ageBio"]?.ToString() ?? "0";
            string traits = ExtractTraits(data["traits"] as JArray);

            // Example: defName Human, nick Ann, ageBio 25 and traits B:0 and A:2 give the key
            // Human|Ann|25|A:2,B:0.
            return $"{defName}|{name}|{ageBio}|{traits}";
        }

        private static string ExtractName(JObject nameObj)
        {
            if (nameObj == null) return "";
            // Triple names compare by nick only; other name types use the name field.
            if (nameObj["type"]?.ToString() == "Triple")
                return nameObj["nick"]?.ToString() ?? "";
            return nameObj["name"]?.ToString() ?? "";
        }

        private static string ExtractTraits(JArray traits)
        {
            if (traits == null) return "";
            // Sorting makes the key independent of the trait order in the array.
            var tags = traits.Select(t => $"{t["def"]}:{t["degree"]}").OrderBy(s => s);
            return string.Join(",", tags);
        }
    }
}
