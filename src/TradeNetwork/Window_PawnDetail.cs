/*
 * Detail window of one pawn listing card: portrait, name, kind, status, age, gender, health with
 * each hediff, every skill level and trait, price and seller.
 */
using System.Linq;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// Shows one PawnListingData as a column of text lines beside its portrait, built each frame
    /// from the listing's fields. The window itself holds no state beyond the listing it was opened
    /// with.
    /// </summary>
    public class Window_PawnDetail : Window
    {
        private readonly PawnListingData pawn;

        /// <summary>
        /// The window is 460 wide and 620 tall.
        /// </summary>
        public override Vector2 InitialSize => new Vector2(460f, 620f);

        public Window_PawnDetail(PawnListingData pawn)
        {
            this.pawn = pawn;
            doCloseX = true;
            closeOnClickedOutside = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // The portrait takes the top-left 64 × 64 square, and every text line starts at x =
            // 72, to its right.
            if (pawn.portraitTex != null) GUI.DrawTexture(new Rect(0f, 0f, 64f, 64f), pawn.portraitTex);
            float curY = 0f;
            // Each line is 24 tall and the next one starts 26 lower, so eight lines fill 208
            // units.
            void Line(string text) { Widgets.Label(new Rect(72f, curY, inRect.width - 72f, 24f), text); curY += 26f; }
            Line(pawn.name);
            Line($"{pawn.role} · {pawn.status} · {pawn.gender} · {pawn.age}{"TradeHub_AgeSuffix".Translate()}");
            Line($"{pawn.health}: {pawn.healthDetail}");
            // Severity shows at most two decimals: 0.456 prints as 0.46 and 1 as 1.
            foreach (var (def, part, severity) in pawn.hediffs) Line($"  {def} ({part}) {severity:0.##}");
            Line($"{"TradeHub_Card_Skills".Translate()}: {string.Join(", ", pawn.skills.Select(kv => $"{kv.Key} {kv.Value}"))}");
            Line($"{"TradeHub_Card_Traits".Translate()}: {string.Join(", ", pawn.traits)}");
            Line($"{"TradeHub_Col_Price".Translate()}: {pawn.price}");
            Line($"{"TradeHub_Col_Seller".Translate()}: {pawn.seller}");
            // The mod-missing note appears only when the listing reports that it cannot be
            // installed.
            if (!pawn.IsInstallable) Line("TradeHub_Card_ModMissing".Translate());
        }
    }
}
