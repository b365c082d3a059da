/*
 * Lands a delivery pod: on impact it throws dust and a glow, makes noise, and places each carried
 * thing directly on the landing cell.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace TradeNetwork
{
    public class Skyfaller_TradePodIncoming : Skyfaller
    {
        protected override void Impact()
        {
            for (int i = 0; i < 6; i++)
                FleckMaker.ThrowDustPuff(Position.ToVector3Shifted() + Gen.RandomHorizontalVector(1f), Map, 1.2f);
            FleckMaker.ThrowLightningGlow(Position.ToVector3Shifted(), Map, 2f);
            GenClamor.DoClamor(this, 15f, ClamorDefOf.Impact);

            // innerContainer의 아이템을 착륙 지점에 배치
            for (int i = innerContainer.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so removing the current item does not shift the indices
                // still to visit.
                Thing item = innerContainer[i];
                innerContainer.Remove(item);
                GenPlace.TryPlaceThing(item, Position, Map, ThingPlaceMode.Direct);
            }

            base.Impact();
        }
    }
}
