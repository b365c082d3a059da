/*
 * Holds the fixed RGBA colours the market screen draws with, grouped as background layers, skill
 * gauges, text, buttons, role tags and cart entries. Every value is a Unity Color with channels
 * from 0 to 1, and every alpha is 1 except Separator's.
 */
using UnityEngine;

namespace TradeNetwork
{
    public static class RWMarketColors
    {
        // 배경 계층
        public static readonly Color MenuSectionBg  = new Color(0.21f, 0.21f, 0.21f, 1f); // 섹션 구역 배경
        public static readonly Color DarkBg         = new Color(0.15f, 0.15f, 0.15f, 1f);
        public static readonly Color CardBg         = new Color(0.25f, 0.25f, 0.25f, 1f);
        /// <summary>
        /// 0.05 brighter than CardBg in each channel, so a hovered card lightens only slightly.
        /// </summary>
        public static readonly Color CardBgHover   = new Color(0.30f, 0.30f, 0.30f, 1f);
        public static readonly Color PortraitBg    = new Color(0.18f, 0.18f, 0.18f, 1f);
        /// <summary>
        /// White at 12% alpha, so the line is a faint lightening of whatever lies beneath rather
        /// than a fixed grey.
        /// </summary>
        public static readonly Color Separator     = new Color(1f, 1f, 1f, 0.12f);

        // 스킬 게이지
        public static readonly Color SkillBarBg     = new Color(0.12f, 0.12f, 0.12f, 1f);
        public static readonly Color SkillBarFill   = new Color(0.22f, 0.40f, 0.22f, 1f);
        /// <summary>
        /// A brighter green than SkillBarFill, higher by 0.06 in red and blue and by 0.15 in green.
        /// </summary>
        public static readonly Color SkillBarFillHigh = new Color(0.28f, 0.55f, 0.28f, 1f);

        // 텍스트
        public static readonly Color GoldText       = new Color(0.95f, 0.80f, 0.40f, 1f);
        public static readonly Color SubText        = new Color(0.70f, 0.70f, 0.70f, 1f);
        public static readonly Color TraitGood      = new Color(0.50f, 0.90f, 0.50f, 1f);
        public static readonly Color TraitBad       = new Color(0.90f, 0.40f, 0.40f, 1f);

        // 버튼
        public static readonly Color ButtonBg       = new Color(0.22f, 0.22f, 0.22f, 1f);
        public static readonly Color ButtonActive   = new Color(0.25f, 0.35f, 0.25f, 1f);

        // 역할 태그
        public static readonly Color RoleTag        = new Color(0.20f, 0.28f, 0.20f, 1f);
        public static readonly Color RoleTagBorder  = new Color(0.35f, 0.55f, 0.35f, 1f);

        // 장바구니
        public static readonly Color CartItemBg     = new Color(0.19f, 0.19f, 0.19f, 1f);
        public static readonly Color ConfirmGreen   = new Color(0.20f, 0.45f, 0.20f, 1f);
    }
}
