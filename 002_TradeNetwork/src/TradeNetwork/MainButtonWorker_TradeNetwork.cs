/*
 * Toggles the trade window: pressing the main button opens a TradeWindow when none is open and
 * closes the open one otherwise.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    public class MainButtonWorker_TradeNetwork : MainButtonWorker
    {
        public override void Activate()
        {
            if (!Find.WindowStack.IsOpen(typeof(TradeWindow)))
                Find.WindowStack.Add(new TradeWindow());
            else
                Find.WindowStack.TryRemove(typeof(TradeWindow));
        }
    }
}
