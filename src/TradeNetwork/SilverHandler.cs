/*
 * Counts and spends silver through the game's trade helpers. The count sums silver stacks among
 * the things offered for trade on the map, and deduction hands the amount straight to
 * TradeUtility.LaunchSilver.
 */
using RimWorld;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// 은화 감지 및 차감을 담당하는 핸들러입니다.
    /// </summary>
    public static class SilverHandler
    {
        /// <summary>
        /// 현재 맵 트레이드 가용물 중 은화 총수량을 계산합니다.
        /// </summary>
        public static int CountSilver(Map map)
        {
            int total = 0;
            foreach (Thing t in TradeUtility.AllLaunchableThingsForTrade(map))
            {
                if (t.def == ThingDefOf.Silver)
                    total += t.stackCount;
            }
            return total;
        }

        /// <summary>
        /// 교역용 은화를 발사(Launch)하여 은화 비용을 차감합니다.
        /// </summary>
        public static void DeductSilver(Map map, int amount)
        {
            TradeUtility.LaunchSilver(map, amount);
        }
    }
}
