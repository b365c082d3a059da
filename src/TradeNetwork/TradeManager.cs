/*
 * Holds the client-side market state the UI reads: cached listings and inbox entries keyed by
 * trade id, refresh-in-progress flags, ids locked against repeat actions, and silver reserved for
 * pending purchases. Each refresh calls GasApiClient, then, back on the main thread through
 * MainThreadDispatcher, rebuilds its cache from the server's array. It drops ids the server no
 * longer returns and copies the values into the list the UI reads. RegisterItem serialises a
 * thing, takes it out of the game while it sends it, and destroys it once the server accepts it or
 * sets it back when the server refuses it.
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
    /// 거래소 UI와 GAS 서버 사이의 비동기 통신 및 데이터 상태를 중개하는 중앙 매니저 클래스 (싱글톤).
    /// </summary>
    public class TradeManager
    {
        /// <summary>
        /// 전역 싱글톤 인스턴스.
        /// </summary>
        public static readonly TradeManager Instance = new TradeManager();

        /// <summary>
        /// 처리 중인 항목의 중복 클릭 방어용 ID 풀.
        /// </summary>
        public HashSet<string> ProcessingItemIds = new HashSet<string>();

        /// <summary>
        /// Each flag is set before its request and cleared in both the success and error callbacks.
        /// While a flag is set, further refresh calls return without sending, so at most one list
        /// request and one inbox request run at a time.
        /// </summary>
        public bool IsRefreshingList = false;
        public bool IsRefreshingInbox = false;

        /// <summary>
        /// 캐싱된 전체 판매 목록 (중복 방지용).
        /// </summary>
        public Dictionary<string, TradeItem> CachedMarketItems = new Dictionary<string, TradeItem>();
        /// <summary>
        /// 캐싱된 수령 대기함 목록 (중복 방지용).
        /// </summary>
        public Dictionary<string, TradeItem> CachedInboxItems = new Dictionary<string, TradeItem>();

        /// <summary>
        /// 현재 화면에 렌더링되는 상점 진열대 목록.
        /// </summary>
        public List<TradeItem> ListedItems = new List<TradeItem>();
        /// <summary>
        /// 구매 후 인게임 수령을 기다리는 교역 대기함 목록.
        /// </summary>
        public List<TradeItem> InboxItems = new List<TradeItem>();

        /// <summary>
        /// 구매 절차 과정에서 임시로 묶여(Reserve) 아직 차감되지 않은 은화량.
        /// </summary>
        public int PendingSilverSpend = 0;
        
        /// <summary>
        /// 맵에서 사용 가능한(현재 보유 은화 - 차감 대기 은화) 은화 가용량.
        /// </summary>
        public int AvailableSilver(Map map) => SilverHandler.CountSilver(map) - PendingSilverSpend;

        /// <summary>
        /// 맵에 있는 실제 모든 은화
        /// </summary>
        public int CountSilver(Map map) => SilverHandler.CountSilver(map);

        /// <summary>
        /// 전역 판매 리스트(Active 상태)를 갱신해 옵니다.
        /// </summary>
        public void RefreshList()
        {
            // A call made while a refresh is pending is dropped rather than queued, so its caller
            // sees the result of the earlier request.
            if (IsRefreshingList) return;
            IsRefreshingList = true;

            GasApiClient.GetList(
                onSuccess: jsonArray =>
                {
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // Entries without a tradeId are ignored. Each valid entry replaces its
                        // cached item outright, so field changes on the server appear on the next
                        // refresh. ItemData is null when "itemData" is missing or not an object.
                        HashSet<string> incomingIds = new HashSet<string>();
                        foreach (JObject j in jsonArray)
                        {
                            string tradeId = j["tradeId"]?.ToString();
                            if (string.IsNullOrEmpty(tradeId)) continue;

                            incomingIds.Add(tradeId);
                            PortraitCache.Register(tradeId, j["portrait"]?.ToString());
                            CachedMarketItems[tradeId] = new TradeItem
                            {
                                TradeId = tradeId,
                                ItemDef = j["itemDef"]?.ToString(),
                                SellerId = j["sellerId"]?.ToString(),
                                Portrait = j["portrait"]?.ToString(),
                                Price = j["price"]?.ToObject<int>() ?? 0,
                                ItemData = j["itemData"] as JObject
                            };
                        }

                        // 서버 데이터에서 사라진 항목(판매 완료, 환불 등) 캐시 정리
                        List<string> toRemove = CachedMarketItems.Keys.Where(k => !incomingIds.Contains(k)).ToList();
                        foreach (string id in toRemove)
                        {
                            CachedMarketItems.Remove(id);
                        }

                        // ListedItems is replaced by a new list rather than edited, so a reference
                        // the UI already holds keeps its old contents.
                        ListedItems = CachedMarketItems.Values.ToList();
                        IsRefreshingList = false;
                    });
                },
                onError: err =>
                {
                    MainThreadDispatcher.Enqueue(() => 
                    {
                        // The flag is cleared on error too; otherwise every later refresh would
                        // return at the guard and the list would never update again.
                        IsRefreshingList = false;
                        Log.Error("[TradeNetwork] " + "TN_MarketRefreshFailed".Translate(err)); 
                    });
                }
            );
        }

        /// <summary>
        /// 전역 수령 대기함을 갱신해 옵니다.
        /// </summary>
        public void RefreshInbox(string steamId, Action onRefreshed = null)
        {
            if (IsRefreshingInbox) return;
            IsRefreshingInbox = true;

            GasApiClient.GetInbox(
                steamId: steamId,
                onSuccess: jsonArray =>
                {
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        HashSet<string> incomingIds = new HashSet<string>();
                        List<string> newlyArrivedRewards = new List<string>();

                        foreach (JObject j in jsonArray)
                        {
                            string tradeId = j["tradeId"]?.ToString();
                            if (string.IsNullOrEmpty(tradeId)) continue;

                            incomingIds.Add(tradeId);
                            // An entry counts as new only when its itemDef is "FulfilledItems",
                            // "ItemReward" or "CancelRefund" and its id was not cached before.
                            // Because the cache starts empty, the first refresh after start-up
                            // counts every such entry: three refund entries give a letter
                            // reporting 3.
                            string itemDef = j["itemDef"]?.ToString();
                            
                            // 새로운 보상이 도착했을 때 알림 대상에 추가
                            if ((itemDef == "FulfilledItems" || itemDef == "ItemReward" || itemDef == "CancelRefund") 
                                && !CachedInboxItems.ContainsKey(tradeId))
                            {
                                newlyArrivedRewards.Add(tradeId);
                            }

                            // Unlike market entries, inbox entries keep no seller id.
                            CachedInboxItems[tradeId] = new TradeItem
                            {
                                TradeId = tradeId,
                                ItemDef = itemDef,
                                Portrait = j["portrait"]?.ToString(),
                                Price = j["price"]?.ToObject<int>() ?? 0,
                                ItemData = j["itemData"] as JObject
                            };
                        }

                        // 거절된 요청 등으로 인해 서버 리스트에서 사라진 항목 캐시 정리
                        List<string> toRemove = CachedInboxItems.Keys.Where(k => !incomingIds.Contains(k)).ToList();
                        foreach (string id in toRemove)
                        {
                            CachedInboxItems.Remove(id);
                        }

                        InboxItems = CachedInboxItems.Values.ToList();
                        IsRefreshingInbox = false;
                        onRefreshed?.Invoke();

                        // 게임 진행 중이면 레터로 통보
                        if (newlyArrivedRewards.Count > 0)
                        {
                            // The letter is sent only while a game is being played. In any other
                            // program state the ids still enter the cache, so they will not
                            // trigger a letter on a later refresh.
                            if (Current.ProgramState == ProgramState.Playing)
                            {
                                string body = "TN_NewRewardsLetterBody".Translate(newlyArrivedRewards.Count);
                                Find.LetterStack.ReceiveLetter(
                                    "TN_NewRewardsLetterTitle".Translate(), 
                                    body, 
                                    LetterDefOf.PositiveEvent
                                );
                            }
                        }
                    });
                },
                onError: err =>
                {
                    MainThreadDispatcher.Enqueue(() => 
                    {
                        IsRefreshingInbox = false;
                        Log.Error("[TradeNetwork] " + "TN_InboxRefreshFailed".Translate(err)); 
                    });
                }
            );
        }

        /// <summary>
        /// Refreshes the inbox and calls back once the refreshed entries are in InboxItems.
        /// </summary>
        public void RefreshInboxWithCallback(string steamId, Action callback) => RefreshInbox(steamId, callback);

        /// <summary>
        /// 물품을 거래소에 판매 등록하고, 등록 성공 시 게임 내 물품을 제거합니다.
        /// </summary>
        public void RegisterItem(Thing thing, int price, string sellerId, Action<bool, string> callback)
        {
            // The thing is serialised before the request while it still exists, and this snapshot
            // is the payload sent to the server.
            JObject data = ThingSerializer.Serialize(thing);
            string itemDef = thing.def.defName;

            // Only humanlike pawns get a portrait; everything else sends an empty string.
            string portraitBase64 = "";
            if (thing is Pawn p && p.RaceProps.Humanlike)
            {
                portraitBase64 = ThingSerializer.GetPawnPortraitBase64(p);
            }

            // Taken out of the game with its snapshot, so nothing can haul, merge, use or split it
            // while the request is pending.
            Map map = thing.MapHeld;
            IntVec3 cell = thing.PositionHeld;
            thing.SplitOff(thing.stackCount);

            GasApiClient.Register(sellerId, itemDef, data, price,
                onSuccess: tradeId =>
                {
                    // The thing is destroyed once the server returns a trade id.
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // 판매가 기록된 시점에서 게임 내 아이템을 확실히 소각 처리하여 쌍둥이 복제 차단
                        if (thing.Spawned) thing.DeSpawn();
                        thing.Destroy();

                        callback(true, "TN_RegisterComplete".Translate());
                    });
                },
                onError: err =>
                {
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // On failure the thing is set back where it was held, and the raw server or
                        // network message goes to the caller with false.
                        GenPlace.TryPlaceThing(thing, cell, map, ThingPlaceMode.Near);
                        callback(false, err);
                    });
                },
                portraitBase64: portraitBase64
            );
        }
    }
}
