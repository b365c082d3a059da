/*
 * Detail window of one reward entry in the inbox: its label and every thing it holds, and the note
 * a fulfiller sent with it.
 */
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    public class Window_RewardDetail : Window
    {
        private readonly TradeItem reward;

        public override Vector2 InitialSize => new Vector2(460f, 420f);

        public Window_RewardDetail(TradeItem reward)
        {
            this.reward = reward;
            doCloseX = true;
            closeOnClickedOutside = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            float curY = 0f;
            void Line(string text) { Widgets.Label(new Rect(0f, curY, inRect.width, 24f), text); curY += 26f; }
            Line(reward.Label);
            Line("TradeHub_Col_Contents".Translate());
            foreach (string part in reward.ContentSummary.Split(new[] { ", " }, System.StringSplitOptions.None)) Line($"  {part}");
            string note = reward.ItemData?["fulfillMessage"]?.ToString();
            if (!string.IsNullOrEmpty(note)) Line($"\"{note}\"");
        }
    }
}
