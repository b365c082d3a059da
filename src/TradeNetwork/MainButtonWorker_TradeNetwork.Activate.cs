/*
 * Toggles the trade window: pressing the main button opens a TradeWindow when none is open and
 * closes the open one otherwise. A button def with a tab window toggles that tab instead.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    public partial class MainButtonWorker_TradeNetwork
    {
        public override void Activate()
        {
            if (def.tabWindowClass != null) { base.Activate(); return; }
            if (!Find.WindowStack.IsOpen(typeof(TradeWindow)))
                Find.WindowStack.Add(new TradeWindow());
            else
                Find.WindowStack.TryRemove(typeof(TradeWindow));
        }
    }
}
