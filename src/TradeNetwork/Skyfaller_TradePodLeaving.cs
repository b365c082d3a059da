/*
 * Destroys the departing pod skyfaller in Vanish mode when it leaves the map.
 */
using Verse;
using RimWorld;
using RimWorld.Planet;

namespace TradeNetwork
{
    // Skyfaller이 맵에서 완전히 벗어났을 때 오브젝트 제거
    public class Skyfaller_TradePodLeaving : Skyfaller
    {
        protected override void LeaveMap()
        {
            Destroy(DestroyMode.Vanish);
        }
    }
}
