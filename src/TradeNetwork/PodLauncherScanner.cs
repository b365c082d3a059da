/*
 * Finds colonist pod launchers whose fueling port cell holds no thing with a CompTransporter, so a
 * new pod can be placed there.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace TradeNetwork
{
    public static class PodLauncherScanner
    {
        /// <summary>
        /// Returns the first free launcher in the map's colonist building list, or null when there
        /// is none.
        /// </summary>
        public static Building_PodLauncher FindEmpty(Map map)
        {
            foreach (var b in map.listerBuildings.allBuildingsColonist)
            {
                var launcher = b as Building_PodLauncher;
                if (launcher == null) continue;
                if (IsPortEmpty(launcher, map))
                    return launcher;
            }
            return null;
        }

        /// <summary>
        /// Returns every free launcher; the list is empty rather than null when none qualify.
        /// </summary>
        public static List<Building_PodLauncher> FindAllEmpty(Map map)
        {
            var result = new List<Building_PodLauncher>();
            foreach (var b in map.listerBuildings.allBuildingsColonist)
            {
                var launcher = b as Building_PodLauncher;
                if (launcher != null && IsPortEmpty(launcher, map))
                    result.Add(launcher);
            }
            return result;
        }

        private static bool IsPortEmpty(Building_PodLauncher launcher, Map map)
        {
            IntVec3 portCell = FuelingPortUtility.GetFuelingPortCell(launcher);
            // Any transporter on the port cell, whatever its state, marks the port as taken.
            foreach (Thing thing in portCell.GetThingList(map))
            {
                if (thing.TryGetComp<CompTransporter>() != null)
                    return false;
            }
            return true;
        }
    }
}
