/*
 * Turns one inbox entry back into game things and delivers them. The stored item data is
 * deserialised either as a bundle or as a single thing, and the server is told the delivery
 * happened. Only after that confirmation do the things arrive by drop pod at the map's trade drop
 * spot. The entry's id in TradeManager.ProcessingItemIds is removed on both failure paths.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using UnityEngine;

namespace TradeNetwork
{
    /// <summary>
    /// 배송 대기 중인 물품을 드랍팟을 통해 수령하는 핸들러입니다.
    /// </summary>
    public static class InboxHandler
    {
        /// <summary>
        /// 배송 대기함의 아이템을 복원하고, 
        /// 서버의 수령 완료 확인 후 드랍팟으로 떨어뜨립니다.
        /// </summary>
        public static void Receive(TradeItem item, Map map, string buyerId)
        {
            List<Thing> drops = new List<Thing>();
            // Restoration happens before the server call, so an entry that cannot be rebuilt is
            // never reported as delivered.
            if (item.ItemData?["type"]?.ToString() == "Bundle")
            {
                drops = ThingSerializer.DeserializeBundle(item.ItemData);
            }
            else
            {
                Thing thing = ThingSerializer.Deserialize(item.ItemData);
                if (thing != null) drops.Add(thing);
            }

            if (drops.Count == 0)
            {
                Log.Error("[TradeNetwork] " + "TN_ItemRestorationFailed".Translate());
                TradeManager.Instance.ProcessingItemIds.Remove(item.TradeId); // 잠금 해제
                return;
            }

            // 서버에 수령 완료 신호를 먼저 보냅니다.
            GasApiClient.Delivered(item.TradeId, buyerId,
                onSuccess: () =>
                {
                    // The confirmation arrives on a pool thread, so the drop and the message are
                    // queued for the main thread.
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        // 교역 드랍 위치를 찾아 배달
                        IntVec3 spot = DropCellFinder.TradeDropSpot(map);
                        
                        DropPodUtility.DropThingsNear(spot, map, drops, 110, false, false, true, true, true);
                        
                        Messages.Message("TN_ItemReceived".Translate(), MessageTypeDefOf.PositiveEvent, true);
                    });
                },
                onError: (err) =>
                {
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        Log.Error("[TradeNetwork] " + "TN_ReceiptConfirmationFailed".Translate(err));
                        TradeManager.Instance.ProcessingItemIds.Remove(item.TradeId); // 잠금 해제
                    });
                });
        }
    }
}
