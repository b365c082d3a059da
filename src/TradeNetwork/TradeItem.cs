/*
 * Describes one marketplace entry parsed from JSON and turns it into display text. Label picks a
 * form by ItemDef: requests show their title, fulfilment and reward entries show a shortened
 * ContentSummary, and pawn entries show a status prefix and a name. Anything else resolves ItemDef
 * as a ThingDef label. ContentSummary reads ItemData either as a bundle of children or as a single
 * thing, using a def's label when it is loaded and the raw defName otherwise.
 */
using System.Collections.Generic;
using Verse;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TradeNetwork
{
    public class TradeItem
    {
        public string TradeId;
        public string ItemDef;
        public string SellerId;
        public string Portrait;
        public int Price;
        /// <summary>
        /// Raw payload whose keys (type, items, defName, stackCount, title, pawnStatus, name)
        /// decide which Label branch and summary form apply.
        /// </summary>
        public JObject ItemData;
        
        /// <summary>
        /// Tests the same string as the first Label branch, so request entries are recognised the
        /// same way in both places.
        /// </summary>
        public bool IsRequest => ItemDef == "TradeRequest";

        // 콘텐츠 요약 카드용
        public string ContentSummary
        {
            get
            {
                if (ItemData == null) return Translator.Translate("TN_UnknownContents");

                var parts = new List<string>();
                // Any exception ends parsing silently, but entries already added to parts are
                // still returned, so a bundle whose second child has a non-integer stackCount
                // still shows the first child.
                try
                {
                    if (ItemData["type"]?.ToString() == "Bundle" && ItemData["items"] is JArray itemsArray)
                    {
                        foreach (var child in itemsArray)
                        {
                            string cDef = child["defName"]?.ToString();
                            // A missing stackCount counts as 1, so a child with only a defName
                            // reads as "label x1".
                            int cCount = child["stackCount"]?.ToObject<int>() ?? 1;
                            var cDefObj = DefDatabase<ThingDef>.GetNamedSilentFail(cDef);
                            string cLabel = cDefObj != null ? cDefObj.label : cDef;
                            parts.Add($"{cLabel} x{cCount}");
                        }
                    }
                    else if (ItemData["defName"] != null)
                    {
                        string labelDef = ItemData["defName"]?.ToString();
                        int labelCount = ItemData["stackCount"]?.ToObject<int>() ?? 1;
                        var defObj = DefDatabase<ThingDef>.GetNamedSilentFail(labelDef);
                        string computedLabel = defObj != null ? defObj.label : labelDef;
                        parts.Add($"{computedLabel} x{labelCount}");
                    }
                }
                catch { }

                return parts.Count > 0 ? string.Join(", ", parts) : (string)Translator.Translate("TN_NoContents");
            }
        }

        public string Label
        {
            get
            {
                if (ItemDef == "TradeRequest")
                {
                    string title = ItemData?["title"]?.ToString() ?? Translator.Translate("TN_NoTitle");
                    return "TN_PrefixRequest".Translate(title);
                }

                if (ItemDef == "FulfilledItems" || ItemDef == "ItemReward")
                {
                    string prefix = ItemDef == "FulfilledItems" ? Translator.Translate("TN_PrefixFulfill") : Translator.Translate("TN_PrefixReward");
                    string summary = ContentSummary;
                    // Cuts to 20 characters plus an ellipsis: "steel x75, wood x1000" (21
                    // characters) becomes "steel x75, wood x100...".
                    if (summary.Length > 20) summary = summary.Substring(0, 20) + "...";
                    return $"{prefix} {summary}";
                }

                if (ItemData != null && ItemData["type"]?.ToString() == "Pawn")
                {
                    // A missing pawnStatus counts as Colonist, and any value other than Slave or
                    // Prisoner also gets the colonist prefix.
                    string status = ItemData["pawnStatus"]?.ToString() ?? "Colonist";
                    string prefix = status == "Slave"
                        ? Translator.Translate("TN_PrefixSlave")
                        : (status == "Prisoner"
                            ? Translator.Translate("TN_PrefixPrisoner")
                            : Translator.Translate("TN_PrefixColonist"));

                    var nameToken = ItemData["name"];
                    string nickname = Translator.Translate("TN_NoName");
                    if (nameToken != null)
                    {
                        // Triple names show their nick and other names their name field; if the
                        // chosen field is absent the nickname is null and the label is the prefix
                        // alone.
                        nickname = nameToken["type"]?.ToString() == "Triple" ? nameToken["nick"]?.ToString() : nameToken["name"]?.ToString();
                    }

                    return $"{prefix}{nickname}";
                }

                var def = DefDatabase<ThingDef>.GetNamedSilentFail(ItemDef);
                return def != null ? (string)def.LabelCap : ItemDef;
            }
        }
    }
}
