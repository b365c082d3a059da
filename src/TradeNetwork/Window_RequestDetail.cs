/*
 * Detail window of one request: its title, description, every required item with its count, and
 * the reward (silver amount or each reward item).
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// Shows one request, read from the JSON in its ItemData, as a column of labels drawn each
    /// frame. The required items and the reward items go through AsArray, so a single object and an
    /// array are listed the same way.
    /// </summary>
    public class Window_RequestDetail : Window
    {
        private readonly TradeItem request;

        /// <summary>
        /// The window is 460 wide and 420 tall.
        /// </summary>
        public override Vector2 InitialSize => new Vector2(460f, 420f);

        public Window_RequestDetail(TradeItem request)
        {
            this.request = request;
            doCloseX = true;
            closeOnClickedOutside = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // A request with no ItemData is drawn from an empty object, so its fields show as
            // blank or as their fallback.
            var data = request.ItemData ?? new JObject();
            float curY = 0f;
            void Line(string text) { Widgets.Label(new Rect(0f, curY, inRect.width, 24f), text); curY += 26f; }
            Line($"{"TN_TitleLabel".Translate()} {data["title"]?.ToString() ?? "TN_NoTitle".Translate()}");
            Line($"{"TN_DescriptionLabel".Translate()} {data["desc"]}");
            // reqData and rewardData are each an array or a single object.
            Line("TN_RequiredItems".Translate());
            // The count falls back to stackCount and then to 0. For example,
            // {"defName":"Steel","stackCount":50} prints "Steel x50".
            foreach (var item in AsArray(data["reqData"])) Line($"  {item["defName"]} x{item["count"] ?? item["stackCount"] ?? 0}");
            // A silver reward shows its amount with group separators, so 1500 prints as "1,500"
            // under a culture that uses commas. Every other reward type lists reward items.
            if (data["rewardType"]?.ToString() == "Silver") Line("TradeHub_Requests_Reward".Translate((data["rewardAmount"]?.ToObject<int>() ?? 0).ToString("N0")));
            else
            {
                Line("TradeHub_Requests_RewardItemGeneric".Translate());
                // Each reward item shows its label, or its defName when there is no label, and a
                // count of 1 when stackCount is missing.
                foreach (var item in AsArray(data["rewardData"])) Line($"  {item["label"] ?? item["defName"]} x{item["stackCount"] ?? 1}");
            }
            Line($"{"TradeHub_Col_Seller".Translate()}: {request.SellerId}");
        }

        /// <summary>
        /// An array is returned as it is, a single object is wrapped in a new array, and null or
        /// any other token gives an empty array.
        /// </summary>
        private static JArray AsArray(JToken token) => token as JArray ?? (token is JObject ? new JArray(token) : new JArray());
    }
}
