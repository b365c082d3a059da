/*
 * Works through each of the three carts one item at a time against the market API. The next item
 * starts only after the current call's success or error callback has run through
 * MainThreadDispatcher. A run copies the cart, then calls itself with index + 1 and the running
 * success and fail counts, reporting each item through onProgress and the totals through
 * onAllDone. An Is…Processing flag blocks a second run of the same cart until the last item is
 * done, and Current…Id names the item in flight. Buying reserves silver in
 * TradeManager.PendingSilverSpend around the call, while receiving builds the goods first, then
 * either drops them by pod or destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RimWorld;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// 장바구니 연속 처리 담당 (CartManager와 분리하여 관심사 분리)
    /// 실제 API 호출 및 게임 메커니즘 수행
    /// </summary>
    public static class CartProcessor
    {
        /// <summary>연속 처리 진행 중 여부</summary>
        public static bool IsBuyProcessing { get; private set; }
        public static bool IsCancelProcessing { get; private set; }
        public static bool IsReceiveProcessing { get; private set; }

        /// <summary>현재 처리 중인 items (UI 표시용)</summary>
        public static string CurrentBuyingId { get; private set; }
        public static string CurrentCancellingId { get; private set; }
        public static string CurrentReceivingId { get; private set; }

        /// <summary>
        /// 구매 연속 처리
        /// - 각 item에 대해 Buy API 호출
        /// - Progress 콜백으로 UI에 피드백
        /// </summary>
        public static void ProcessBuyCart(
            string steamId,
            Map map,
            Action<TradeItem, bool, string> onProgress, // (item, success, message)
            Action<int, int> onAllDone) // (successCount, failCount)
        {
            // A call made while a run is active returns without invoking onAllDone, so that
            // caller's completion callback never fires.
            if (IsBuyProcessing) return;
            // Works on a copy, so removing entries from the live cart during the run does not
            // shift the indexes used here. Items added after this point wait for a later run.
            var items = CartManager.BuyCart.ToList();
            if (items.Count == 0)
            {
                // An empty cart reports (0, 0) at once and never sets the processing flag.
                onAllDone?.Invoke(0, 0);
                return;
            }

            IsBuyProcessing = true;
            ProcessBuySequential(items, steamId, map, onProgress, onAllDone, 0, 0, 0);
        }

        /// <summary>
        /// Each step handles items[index] and then recurses with index + 1, so N items take N + 1
        /// calls and the last one clears the flag. For example, with three items where only the
        /// second fails, onAllDone receives (2, 1).
        /// </summary>
        private static void ProcessBuySequential(
            List<TradeItem> items,
            string steamId,
            Map map,
            Action<TradeItem, bool, string> onProgress,
            Action<int, int> onAllDone,
            int index,
            int successCount,
            int failCount)
        {
            if (index >= items.Count)
            {
                IsBuyProcessing = false;
                CurrentBuyingId = null;
                onAllDone?.Invoke(successCount, failCount);
                return;
            }

            var item = items[index];
            // Set before the silver check, so the UI also names an item that is about to be
            // skipped.
            CurrentBuyingId = item.TradeId;

            // 1. 은 체크
            if (TradeManager.Instance.AvailableSilver(map) < item.Price)
            {
                // An item skipped for low silver is removed from the cart and counted as a
                // failure, unlike an API error, which leaves it in place. The next step goes
                // through the dispatcher queue like the API paths do, instead of being called
                // directly from here.
                MainThreadDispatcher.Enqueue(() =>
                {
                    onProgress?.Invoke(item, false, "TN_BuySkippedLowSilver".Translate(item.Label));
                    CartManager.RemoveFromBuyCart(item.TradeId);
                    ProcessBuySequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount, failCount + 1);
                });
                return;
            }

            // 2. 은 예약
            TradeManager.Instance.PendingSilverSpend += item.Price;

            // 3. API 호출
            GasApiClient.Buy(item.TradeId, steamId,
                res =>
                {
                    // Deducts the real silver and then releases the same amount from the
                    // reservation. For a price of 50 with nothing else pending, PendingSilverSpend
                    // goes 0 → 50 before the call and back to 0 here, while 50 silver leaves the
                    // map.
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // 성공: 은 차감
                        SilverHandler.DeductSilver(map, item.Price);
                        TradeManager.Instance.PendingSilverSpend -= item.Price;

                        // 장바구니에서 제거
                        CartManager.RemoveFromBuyCart(item.TradeId);
                        onProgress?.Invoke(item, true, "TN_BuyComplete".Translate(item.Label));

                        // 다음 항목
                        ProcessBuySequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount + 1, failCount);
                    });
                },
                err =>
                {
                    // Releases the reservation without deducting anything. The item stays in the
                    // buy cart, so a later run will try it again.
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // 실패: 예약 취소
                        TradeManager.Instance.PendingSilverSpend -= item.Price;
                        onProgress?.Invoke(item, false, $"{item.Label}: {err}");

                        ProcessBuySequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount, failCount + 1);
                    });
                }
            );
        }

        /// <summary>취소 연속 처리</summary>
        public static void ProcessCancelCart(
            string steamId,
            Action<TradeItem, bool, string> onProgress,
            Action<int, int> onAllDone)
        {
            // Same guard as the buy run: a second call made during a run is ignored and its
            // onAllDone is not called.
            if (IsCancelProcessing) return;
            var items = CartManager.CancelCart.ToList();
            if (items.Count == 0)
            {
                onAllDone?.Invoke(0, 0);
                return;
            }

            IsCancelProcessing = true;
            ProcessCancelSequential(items, steamId, onProgress, onAllDone, 0, 0, 0);
        }

        private static void ProcessCancelSequential(
            List<TradeItem> items,
            string steamId,
            Action<TradeItem, bool, string> onProgress,
            Action<int, int> onAllDone,
            int index,
            int successCount,
            int failCount)
        {
            if (index >= items.Count)
            {
                IsCancelProcessing = false;
                CurrentCancellingId = null;
                onAllDone?.Invoke(successCount, failCount);
                return;
            }

            var item = items[index];
            CurrentCancellingId = item.TradeId;

            // API 호출
            GasApiClient.Cancel(item.TradeId, steamId,
                res =>
                {
                    // Only a successful cancel removes the item from the cancel cart.
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // 장바구니에서 제거
                        CartManager.RemoveFromCancelCart(item.TradeId);
                        onProgress?.Invoke(item, true, "TN_CancelComplete".Translate(item.Label));

                        // 다음 항목
                        ProcessCancelSequential(items, steamId, onProgress, onAllDone, index + 1, successCount + 1, failCount);
                    });
                },
                err =>
                {
                    // On error the item stays in the cancel cart and is counted as a failure.
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        onProgress?.Invoke(item, false, $"{item.Label}: {err}");
                        ProcessCancelSequential(items, steamId, onProgress, onAllDone, index + 1, successCount, failCount + 1);
                    });
                }
            );
        }

        /// <summary>수령 연속 처리</summary>
        public static void ProcessReceiveCart(
            string steamId,
            Map map,
            Action<TradeItem, bool, string> onProgress,
            Action<int, int> onAllDone)
        {
            if (IsReceiveProcessing) return;
            var items = CartManager.ReceiveCart.ToList();
            if (items.Count == 0)
            {
                onAllDone?.Invoke(0, 0);
                return;
            }

            IsReceiveProcessing = true;
            ProcessReceiveSequential(items, steamId, map, onProgress, onAllDone, 0, 0, 0);
        }

        private static void ProcessReceiveSequential(
            List<TradeItem> items,
            string steamId,
            Map map,
            Action<TradeItem, bool, string> onProgress,
            Action<int, int> onAllDone,
            int index,
            int successCount,
            int failCount)
        {
            if (index >= items.Count)
            {
                IsReceiveProcessing = false;
                CurrentReceivingId = null;
                onAllDone?.Invoke(successCount, failCount);
                return;
            }

            var item = items[index];
            CurrentReceivingId = item.TradeId;

            // A trade with no item data is marked delivered and removed whether or not the call
            // succeeds. It sends no onProgress and changes neither count, so the totals can add up
            // to less than the cart size.
            if (item.ItemData == null || !item.ItemData.HasValues)
            {
                // 물품 없는 거래 (그냥 완료 처리)
                GasApiClient.Delivered(item.TradeId, steamId,
                    () => MainThreadDispatcher.Enqueue(() =>
                    {
                        CartManager.RemoveFromReceiveCart(item.TradeId);
                        ProcessReceiveSequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount, failCount);
                    }),
                    err => MainThreadDispatcher.Enqueue(() =>
                    {
                        CartManager.RemoveFromReceiveCart(item.TradeId);
                        ProcessReceiveSequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount, failCount);
                    })
                );
                return;
            }

            // 물품 역직렬화
            List<Thing> thingsToDrop = new List<Thing>();
            // A payload whose "type" is "Bundle" is rebuilt as several things. Any other payload
            // is treated as a single thing, and a null result leaves the list empty.
            if (item.ItemData?["type"]?.ToString() == "Bundle")
            {
                thingsToDrop = ThingSerializer.DeserializeBundle(item.ItemData);
            }
            else
            {
                Thing single = ThingSerializer.Deserialize(item.ItemData);
                if (single != null) thingsToDrop.Add(single);
            }

            // If the goods cannot be rebuilt, Delivered is never called for this trade. It is
            // removed from the cart and counted as a failure.
            if (thingsToDrop.Count == 0)
            {
                // 복원 실패
                MainThreadDispatcher.Enqueue(() =>
                {
                    onProgress?.Invoke(item, false, "TN_ReceiveFailedRestoration".Translate(item.Label));
                    CartManager.RemoveFromReceiveCart(item.TradeId);
                    ProcessReceiveSequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount, failCount + 1);
                });
                return;
            }

            // 처리 중 표시
            TradeManager.Instance.ProcessingItemIds.Add(item.TradeId);

            // Delivered is called only after the things exist, so a success can drop them at once
            // on the main thread.
            GasApiClient.Delivered(item.TradeId, steamId,
                () =>
                {
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // The goods arrive by drop pod near the trade drop spot of the map given
                        // at the start of the run.
                        IntVec3 dropSpot = DropCellFinder.TradeDropSpot(map);
                        DropPodUtility.DropThingsNear(dropSpot, map, thingsToDrop,
                            110, false, false, true, true, true, null);

                        // Removal and the release from ProcessingItemIds both happen only after
                        // the pods are placed.
                        CartManager.RemoveFromReceiveCart(item.TradeId);
                        TradeManager.Instance.ProcessingItemIds.Remove(item.TradeId);
                        onProgress?.Invoke(item, true, "TN_ReceiveComplete".Translate(item.Label));
                        ProcessReceiveSequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount + 1, failCount);
                    });
                },
                (err) =>
                {
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // On a server error the item still leaves the receive cart, and the built
                        // things, which were never spawned, are vanished instead of being dropped.
                        TradeManager.Instance.ProcessingItemIds.Remove(item.TradeId);
                        CartManager.RemoveFromReceiveCart(item.TradeId);

                        // 실패 시 물품 파괴
                        foreach (var t in thingsToDrop) t.Destroy(DestroyMode.Vanish);

                        onProgress?.Invoke(item, false, $"{item.Label}: {err}");
                        ProcessReceiveSequential(items, steamId, map, onProgress, onAllDone, index + 1, successCount, failCount + 1);
                    });
                }
            );
        }
    }
}
