/*
 * Paused modal window where the player writes a title and description, picks required item kinds
 * with a count each, and may add reward stacks from what can be launched for trade on the current
 * map. Each picked entry keeps a text buffer next to its count, so partly typed input lasts across
 * frames, and the count changes only when the buffer parses as an integer. Submitting needs a
 * non-empty title and at least one required item. It then passes the title, description and both
 * dictionaries to RequestManager.CreateTradeRequest with the current map and closes the window.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// A window can be added to the window stack again, but picked items live only in this
    /// instance.
    /// </summary>
    public class Dialog_CreateRequest : Window
    {
        public override Vector2 InitialSize => new Vector2(600f, 650f);

        private string requestTitle = "";
        private string requestDesc = "";

        /// <summary>
        /// Keyed by ThingDef, so each item kind appears at most once. reqBufs holds the raw text
        /// shown in that kind's count field.
        /// </summary>
        public Dictionary<ThingDef, int> reqItems = new Dictionary<ThingDef, int>();
        private Dictionary<ThingDef, string> reqBufs = new Dictionary<ThingDef, string>();

        /// <summary>
        /// Keyed by the actual Thing on the map, so two stacks of the same def are separate reward
        /// entries, each with its own limit.
        /// </summary>
        public Dictionary<Thing, int> rewardItems = new Dictionary<Thing, int>();
        private Dictionary<Thing, string> rewardBufs = new Dictionary<Thing, string>();

        public Dialog_CreateRequest()
        {
            doCloseX = true;
            forcePause = true;
            absorbInputAroundWindow = true;
        }

        /// <summary>
        /// Laid out top-down with fixed heights: heading 40, title row 34, description label 24
        /// plus a 160 area, the required list 125, then the reward list. The submit button is
        /// pinned to the bottom edge.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            float curY = inRect.y;

            Text.Font = GameFont.Medium;
            GUI.color = RWMarketColors.GoldText;
            Widgets.Label(new Rect(inRect.x, curY, inRect.width, 35f), "TN_CreateRequestTitle".Translate());
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
            curY += 40f;

            Widgets.Label(new Rect(inRect.x, curY + 2f, 50f, 24f), "TN_TitleLabel".Translate());
            requestTitle = Widgets.TextField(new Rect(inRect.x + 50f, curY, inRect.width - 50f, 24f), requestTitle);
            curY += 34f;

            Widgets.Label(new Rect(inRect.x, curY, inRect.width, 24f), "TN_DescriptionLabel".Translate());
            curY += 24f;
            requestDesc = Widgets.TextArea(new Rect(inRect.x, curY, inRect.width, 150f), requestDesc);
            curY += 160f;

            DrawItemListArea(new Rect(inRect.x, curY, inRect.width, 115f), "TN_RequestItemsRequired".Translate(), true);
            curY += 125f;

            DrawItemListArea(new Rect(inRect.x, curY, inRect.width, 115f), "TN_RewardItemsOptional".Translate(), false);

            Rect btnRect = new Rect(inRect.x, inRect.yMax - 40f, inRect.width, 40f);
            if (Widgets.ButtonText(new Rect(btnRect.xMax - 120f, btnRect.y, 120f, 40f), "TN_Submit".Translate()))
            {
                SubmitRequest();
            }
        }

        /// <summary>
        /// Draws the plus button, then one 48-pixel box per entry in a single row with a 10-pixel
        /// gap. Entries that do not fit are not drawn, but they stay in the dictionary and are
        /// still submitted. With an inner width of 560, boxes start at x 58, 116, … and eight
        /// entries fit.
        /// </summary>
        private void DrawItemListArea(Rect rect, string label, bool isRequest)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            GUI.color = RWMarketColors.GoldText;
            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 24f), label);
            GUI.color = Color.white;

            float curX = inner.x;
            float curY = inner.y + 26f;
            float boxSize = 48f;

            Rect addRect = new Rect(curX, curY, boxSize, boxSize);
            Widgets.DrawBoxSolid(addRect, RWMarketColors.ButtonBg);
            Widgets.DrawHighlightIfMouseover(addRect);
            if (Widgets.ButtonImage(addRect.ContractedBy(10f), TexButton.Plus))
            {
                if (isRequest) OpenReqItemSelector();
                else OpenRewardItemSelector();
            }
            TooltipHandler.TipRegion(addRect, "TN_AddItemTooltip".Translate());
            curX += boxSize + 10f;

            if (isRequest)
            {
                // Iterates a copy of the keys because clicking an icon removes that key during the
                // loop.
                var list = reqItems.Keys.ToList();
                foreach (var def in list)
                {
                    if (curX + boxSize > inner.xMax) break;
                    Rect itemRect = new Rect(curX, curY, boxSize, boxSize);
                    Widgets.DrawBoxSolid(itemRect, RWMarketColors.DarkBg);
                    Widgets.ThingIcon(itemRect, def);
                    // Clicking the icon removes the entry and its buffer, and continue skips
                    // drawing a count field for the removed entry.
                    if (Widgets.ButtonInvisible(itemRect))
                    {
                        reqItems.Remove(def);
                        reqBufs.Remove(def);
                        continue;
                    }
                    TooltipHandler.TipRegion(itemRect, "TN_ClickToRemove".Translate(def.LabelCap));

                    Rect countRect = new Rect(curX, itemRect.yMax + 4f, boxSize, 20f);
                    Text.Font = GameFont.Tiny;
                    // The buffer is created from the stored count the first time an entry is drawn
                    // without one.
                    if (!reqBufs.ContainsKey(def)) reqBufs[def] = reqItems[def].ToString();
                    reqBufs[def] = Widgets.TextField(countRect, reqBufs[def]);
                    // Values below 1 are stored as 1 and text that is not a number leaves the old
                    // count. Typing "0" stores 1 while the field still shows "0".
                    if (int.TryParse(reqBufs[def], out int val)) reqItems[def] = Mathf.Max(1, val);
                    Text.Font = GameFont.Small;

                    curX += boxSize + 10f;
                }
            }
            else
            {
                var list = rewardItems.Keys.ToList();
                foreach (var thing in list)
                {
                    if (curX + boxSize > inner.xMax) break;
                    Rect itemRect = new Rect(curX, curY, boxSize, boxSize);
                    Widgets.DrawBoxSolid(itemRect, RWMarketColors.DarkBg);
                    Widgets.ThingIcon(itemRect, thing);
                    if (Widgets.ButtonInvisible(itemRect))
                    {
                        rewardItems.Remove(thing);
                        rewardBufs.Remove(thing);
                        continue;
                    }
                    TooltipHandler.TipRegion(itemRect, "TN_ClickToRemove".Translate(thing.LabelCap));

                    Rect countRect = new Rect(curX, itemRect.yMax + 4f, boxSize, 20f);
                    Text.Font = GameFont.Tiny;
                    if (!rewardBufs.ContainsKey(thing)) rewardBufs[thing] = rewardItems[thing].ToString();
                    rewardBufs[thing] = Widgets.TextField(countRect, rewardBufs[thing]);
                    // The count is clamped to the stack's size. With a stack of 30, typing 45
                    // stores 30 and typing -3 stores 1.
                    if (int.TryParse(rewardBufs[thing], out int val)) rewardItems[thing] = Mathf.Clamp(val, 1, thing.stackCount);
                    Text.Font = GameFont.Small;

                    curX += boxSize + 10f;
                }
            }
        }

        private void SubmitRequest()
        {
            // IsNullOrEmpty lets a title made only of spaces pass.
            if (string.IsNullOrEmpty(requestTitle))
            {
                Messages.Message("TN_TitleRequired".Translate(), MessageTypeDefOf.RejectInput, true);
                return;
            }
            // Rewards may be empty, but at least one required item kind is needed.
            if (reqItems.Count == 0)
            {
                Messages.Message("TN_RequestItemRequiredAlert".Translate(), MessageTypeDefOf.RejectInput, true);
                return;
            }

            string steamId = SteamIdHelper.Get();
            RequestManager.CreateTradeRequest(steamId, Find.CurrentMap, requestTitle, requestDesc, reqItems, rewardItems);
            Close();
        }

        /// <summary>
        /// Offers every item def that is tradeable and has a positive base market value, sorted by
        /// label.
        /// </summary>
        private void OpenReqItemSelector()
        {
            var allDefs = from d in DefDatabase<ThingDef>.AllDefs
                          where d.category == ThingCategory.Item && d.tradeability != Tradeability.None && d.BaseMarketValue > 0f
                          orderby d.label
                          select d;

            var options = allDefs.Select(d => new FloatMenuOption(
                d.LabelCap,
                () =>
                {
                    // Picking a kind that is already listed keeps its current count.
                    if (!reqItems.ContainsKey(d))
                    {
                        reqItems[d] = 1;
                        reqBufs[d] = "1";
                    }
                }
            )).ToList();

            Find.WindowStack.Add(new FloatMenu(options));
        }

        /// <summary>
        /// Draws from things that can be launched for trade on the current map and leaves out
        /// stacks already picked as rewards.
        /// </summary>
        private void OpenRewardItemSelector()
        {
            var map = Find.CurrentMap;
            var allThings = TradeUtility.AllLaunchableThingsForTrade(map, null);

            var validThings = allThings.Where(t =>
                t.def.category == ThingCategory.Item &&
                !rewardItems.ContainsKey(t)
            );

            var options = validThings.Select(t => new FloatMenuOption(
                $"{t.LabelCap} (보유: {t.stackCount})",
                () =>
                {
                    rewardItems[t] = 1;
                    rewardBufs[t] = "1";
                }
            )).ToList();

            // If nothing qualifies, an option with no action is shown so the menu still says why
            // it is empty.
            if (options.Count == 0)
            {
                options.Add(new FloatMenuOption("TN_NoAvailableRewards".Translate(), null));
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }
    }
}
