/*
 * Handles both sides of item requests. ProcessFulfillRequest checks that the map holds every
 * requested item, removes matching stacks while serialising them, and reports them to the server.
 * CreateTradeRequest turns the chosen requirements and reward things into JSON, takes the rewards
 * off the map and registers the request. In both methods, things leave the game before the server
 * answers, and the error callback rebuilds them from their serialised copies at the trade drop
 * spot. ProcessFulfillRequest releases the request's ProcessingItemIds entry on each early return
 * and in both callbacks.
 */
using Newtonsoft.Json.Linq;
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    public static class RequestManager
    {
        public static void ProcessFulfillRequest(string steamId, Map map, TradeItem req, string fulfillMessage = "")
        {
            JObject reqData = req.ItemData;
            
            List<JObject> reqItems = new List<JObject>();
            // The requirements live under ItemData["reqData"], either as an array of entries or as
            // a single object. Both forms are normalised into reqItems, and array elements that
            // are not objects are skipped.
            JArray arr = reqData["reqData"] as JArray;
            if (arr != null)
            {
                foreach (JToken t in arr)
                {
                    if (t is JObject obj) reqItems.Add(obj);
                }
            }
            else
            {
                JObject obj = reqData["reqData"] as JObject;
                if (obj != null) reqItems.Add(obj);
            }
            
            if (reqItems.Count == 0)
            {
                Messages.Message("TN_CannotReadRequestData".Translate(), MessageTypeDefOf.RejectInput, true);
                TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId); // 중단 전 잠금 해제
                return;
            }

            // This first pass only validates, so nothing is removed unless every entry has a name,
            // a positive count, a known def and enough stock. Stock sums stack counts among the
            // things AllLaunchableThingsForTrade offers: stacks of 30 and 45 steel give countOnMap
            // 75.
            foreach (JObject item in reqItems)
            {
                string defName = item["defName"]?.ToString();
                int count = item["count"]?.ToObject<int>() ?? 0;
                if (string.IsNullOrEmpty(defName) || count <= 0) 
                {
                    Messages.Message("TN_InvalidRequestQuantity".Translate(), MessageTypeDefOf.RejectInput, true);
                    TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId); // 중단 전 잠금 해제
                    return;
                }

                ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
                if (def == null) 
                {
                    Messages.Message("TN_ItemDefNotFound".Translate(defName), MessageTypeDefOf.RejectInput, true);
                    TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId); // 중단 전 잠금 해제
                    return;
                }

                int countOnMap = TradeUtility.AllLaunchableThingsForTrade(map, null)
                    .Where(t => t.def == def)
                    .Sum(t => t.stackCount);

                if (countOnMap < count)
                {
                    Messages.Message("TN_InsufficientItemsToFulfill".Translate(def.label, count, countOnMap), MessageTypeDefOf.RejectInput, true);
                    TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId); // 중단 전 잠금 해제
                    return;
                }
            }

            JArray fulfilledData = new JArray();
            List<(Thing thing, int needed)> toFulfill = new List<(Thing, int)>();

            // In the second pass, stacks are drained in the order returned until the entry's count
            // is met. Needing 60 with stacks of 50 and 40 takes all 50, then splits 10 off the
            // second stack, leaving 30 there.
            foreach (JObject item in reqItems)
            {
                string defName = item["defName"]?.ToString();
                int neededTotal = item["count"]?.ToObject<int>() ?? 0;
                ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);

                int remainingNeeded = neededTotal;
                // The candidates are copied with ToList because stacks are split and destroyed
                // during the loop.
                foreach (Thing t in TradeUtility.AllLaunchableThingsForTrade(map, null).Where(t => t.def == def).ToList())
                {
                    if (remainingNeeded <= 0) break;
                    int take = Mathf.Min(remainingNeeded, t.stackCount);
                    
                    Thing portion = t.SplitOff(take);
                    // Each portion is serialised before it is destroyed. fulfilledData is both the
                    // server payload and the only record used to rebuild the things if the call
                    // fails.
                    fulfilledData.Add(ThingSerializer.Serialize(portion));
                    toFulfill.Add((portion, take));
                    if (portion.Spawned) portion.DeSpawn();
                    portion.Destroy();
                    remainingNeeded -= take;
                }
            }

            GasApiClient.FulfillRequest(req.TradeId, steamId, fulfilledData, fulfillMessage, json =>
            {
                MainThreadDispatcher.Enqueue(() =>
                {
                    TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId); // 성공 시 잠금 해제
                    Messages.Message("TN_FulfillSuccess".Translate(), MessageTypeDefOf.PositiveEvent, true);
                    TradeManager.Instance.RefreshList();
                    TradeManager.Instance.RefreshInbox(steamId);
                });
            }, err =>
            {
                MainThreadDispatcher.Enqueue(() =>
                {
                    // On failure, each serialised portion is rebuilt and placed near the trade
                    // drop spot; a portion that fails to deserialise is skipped.
                    IntVec3 dropSpot = DropCellFinder.TradeDropSpot(map);
                    foreach (JObject dataToken in fulfilledData)
                    {
                        Thing restored = ThingSerializer.Deserialize(dataToken);
                        if (restored != null) GenPlace.TryPlaceThing(restored, dropSpot, map, ThingPlaceMode.Near);
                    }
                    TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId); // 중단 시 잠금 해제
                    Messages.Message("TN_FulfillFailed".Translate(err), MessageTypeDefOf.RejectInput, true);
                });
            });
        }

        public static void CreateTradeRequest(string steamId, Map map, string title, string desc, Dictionary<ThingDef, int> reqItems, Dictionary<Thing, int> rewardItems)
        {
            // Requirements are stored by defName, label and count only, so nothing about quality
            // or condition is asked for.
            JArray reqDataArr = new JArray();
            foreach (var kv in reqItems)
            {
                reqDataArr.Add(new JObject
                {
                    ["defName"] = kv.Key.defName,
                    ["label"] = kv.Key.label,
                    ["count"] = kv.Value
                });
            }

            JArray rewardDataArr = new JArray();
            foreach (var kv in rewardItems)
            {
                // Each reward is fully serialised, then its stackCount is overwritten with the
                // offered amount: offering 20 from a stack of 60 medicine records stackCount 20.
                JObject serialized = ThingSerializer.Serialize(kv.Key);
                serialized["stackCount"] = kv.Value;
                rewardDataArr.Add(serialized);
            }

            // Non-silver rewards leave the map here. A full stack is despawned and destroyed; a
            // partial offer splits off just that amount and destroys it, so offering 20 of 60
            // leaves 40.
            foreach (var kv in rewardItems)
            {
                Thing t = kv.Key;
                int count = kv.Value;

                if (t.def == ThingDefOf.Silver) continue; // Silver will be handled by LaunchSilver

                if (count == t.stackCount)
                {
                    if (t.Spawned) t.DeSpawn();
                    if (!t.Destroyed) t.Destroy();
                }
                else
                {
                    Thing portion = t.SplitOff(count);
                    portion.Destroy();
                }
            }

            // Silver is summed across all silver entries and removed in a single LaunchSilver
            // call. Its serialised copy stays in rewardDataArr, so the failure path rebuilds it
            // along with the other rewards.
            int silver = rewardItems.Where(kv => kv.Key.def == ThingDefOf.Silver).Sum(kv => kv.Value);
            if (silver > 0) TradeUtility.LaunchSilver(map, silver);

            // rewardType is "Item" whenever any reward was chosen, including silver alone, and the
            // amount is always sent as 0.
            string rewardType = rewardItems.Count > 0 ? "Item" : "None";

            GasApiClient.RegisterRequest(steamId, title, desc, reqDataArr, rewardType, 0, rewardDataArr, tradeId =>
            {
                MainThreadDispatcher.Enqueue(() =>
                {
                    Messages.Message("TN_RequestRegistered".Translate(), MessageTypeDefOf.PositiveEvent, true);
                    TradeManager.Instance.RefreshList();
                });
            }, err =>
            {
                MainThreadDispatcher.Enqueue(() =>
                {
                    IntVec3 dropSpot = DropCellFinder.TradeDropSpot(map);
                    foreach (JObject dataToken in rewardDataArr)
                    {
                        Thing restored = ThingSerializer.Deserialize(dataToken);
                        if (restored != null) GenPlace.TryPlaceThing(restored, dropSpot, map, ThingPlaceMode.Near);
                    }
                    Messages.Message("TN_RequestRegistrationFailed".Translate(err), MessageTypeDefOf.RejectInput, true);
                });
            });
        }
    }
}
