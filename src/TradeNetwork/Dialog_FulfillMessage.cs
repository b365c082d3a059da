/*
 * Paused window shown before fulfilling a request. It lists the items named under "reqData" in the
 * request's payload and takes a free-text note. On confirm it passes the trimmed note to
 * RequestManager.ProcessFulfillRequest. A counter turns a warning colour past 200 characters, and
 * that limit is enforced only when the fulfill button is pressed. The request's TradeId goes into
 * TradeManager.ProcessingItemIds before the call, and an id already there is not sent again.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// 요청 수행하면서 보낼 쪽지 작성 팝업
    /// - 기부 조건에 있는 아이템을 상단에 표시
    /// </summary>
    public class Dialog_FulfillMessage : Window
    {
        private readonly TradeItem request;
        /// <summary>
        /// Taken from request.ItemData. When it is null the item list shows only its heading.
        /// </summary>
        private readonly JObject payload;
        private readonly string steamId;
        private readonly Map map;

        public override Vector2 InitialSize => new Vector2(480f, 420f);

        private string message = "";

        public Dialog_FulfillMessage(TradeItem request, string steamId, Map map)
        {
            this.request = request;
            this.payload = request.ItemData;
            this.steamId = steamId;
            this.map = map;

            doCloseX = true;
            closeOnClickedOutside = false;
            forcePause = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            float curY = 0f;

            // 타이틀
            Text.Font = GameFont.Medium;
            GUI.color = RWMarketColors.GoldText;
            Widgets.Label(new Rect(0f, curY, inRect.width, 35f), "TN_FulfillMessageTitle".Translate());
            GUI.color = Color.white;
            curY += 40f;

            // 필요한 아이템 표시
            DrawRequiredItems(ref curY, inRect.width, payload?["reqData"]);

            curY += 15f;

            // 메시지 입력 안내
            Text.Font = GameFont.Small;
            GUI.color = RWMarketColors.SubText;
            Widgets.Label(new Rect(0f, curY, inRect.width, 24f), "TN_FulfillMessageDesc".Translate());
            GUI.color = Color.white;
            curY += 28f;

            message = Widgets.TextArea(
                new Rect(0f, curY, inRect.width, 100f),
                message
            );
            curY += 105f;

            // 글자 수 카운터
            Text.Font = GameFont.Tiny;
            // The counter colour changes as soon as the text passes 200 characters, before any
            // submit.
            GUI.color = message.Length > 200 ? RWMarketColors.TraitBad : RWMarketColors.SubText;
            Widgets.Label(new Rect(0f, curY, inRect.width, 18f), "TN_CharCountFormat".Translate(message.Length));
            GUI.color = Color.white;
            Text.Font = GameFont.Small;

            // 버튼
            const float btnWidth = 140f;
            const float spacing = 10f;
            const float totalWidth = btnWidth * 2 + spacing;
            // Centres the two buttons as a pair. They take 290 pixels in total, so a width of 440
            // gives startX 75.
            float startX = (inRect.width - totalWidth) / 2f;

            if (Widgets.ButtonText(
                    new Rect(startX, inRect.height - 36f, btnWidth, 30f),
                    "TN_FulfillButton".Translate()
                ))
            {
                // The length is checked before Trim, so 201 characters made up partly of trailing
                // spaces are still rejected.
                if (message.Length > 200)
                {
                    Messages.Message("TN_MessageTooLong".Translate(), MessageTypeDefOf.RejectInput, true);
                    return;
                }

                string finalMessage = message.Trim();
                // The window closes before the duplicate check, so pressing fulfill for an id
                // already in progress closes the dialog and sends nothing.
                Close();
                if (!TradeManager.Instance.ProcessingItemIds.Contains(request.TradeId))
                {
                    TradeManager.Instance.ProcessingItemIds.Add(request.TradeId);
                    RequestManager.ProcessFulfillRequest(steamId, map, request, finalMessage);
                }
            }

            if (Widgets.ButtonText(
                    new Rect(startX + btnWidth + spacing, inRect.height - 36f, btnWidth, 30f),
                    "TN_Cancel".Translate()
                ))
            {
                Close();
            }
        }

        /// <summary>
        /// 요청 페이로드의 reqData에서 아이템들을 읽어 표시
        /// </summary>
        private void DrawRequiredItems(ref float y, float width, JToken data)
        {
            Text.Font = GameFont.Tiny;
            GUI.color = RWMarketColors.GoldText;
            Widgets.Label(new Rect(0f, y, width, 20f), "TN_RequiredItems".Translate());
            GUI.color = Color.white;
            y += 22f;

            // With no reqData, y moves only past the heading and no icon row is reserved.
            if (data == null) return;

            // reqData는 단일 오브젝트이거나 배열일 수 있으므로 처리
            JArray items;
            // A single object is wrapped in a one-element array, so both shapes go through the
            // same loop.
            if (!(data is JArray))
            {
                items = new JArray { data };
            }
            else
            {
                items = (JArray)data;
            }

            float x = 0f;
            foreach (var item in items)
            {
                string rawDef = item["defName"]?.ToString();

                // The count is read from "count", or failing that from "stackCount", and otherwise
                // shows 0.
                int count = 0;
                if (item["count"] != null) count = item["count"].ToObject<int>();
                else if (item["stackCount"] != null) count = item["stackCount"].ToObject<int>();

                // A defName missing from the database is skipped with no icon and no gap.
                ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(rawDef);
                if (def != null)
                {
                    Rect iconRect = new Rect(x, y, 40f, 40f);
                    Widgets.DrawBoxSolid(iconRect, RWMarketColors.DarkBg);
                    Widgets.ThingIcon(iconRect, def);

                    // 수량 표시
                    Text.Anchor = TextAnchor.LowerRight;
                    Widgets.Label(new Rect(x, y, 38f, 38f), count.ToString());
                    Text.Anchor = TextAnchor.UpperLeft;

                    TooltipHandler.TipRegion(iconRect, def.LabelCap);
                    x += 45f;
                    
                    // Wraps once the next icon would start past width - 45. With a width of 200,
                    // icons sit at 0, 45, 90 and 135, and the next one moves to a new row.
                    if (x > width - 45f)
                    {
                        x = 0f;
                        y += 45f;
                    }
                }
            }
            // Reserves one more row for the last line of icons, even when the array was empty or
            // no def was found.
            y += 45f;
        }
    }
}
