// Stand-in for the LethalConstellations mod (not the mod itself): one sector (constellation) of the
// map. A buy-once sector is paid a single time (OneTimePurchase); the paid list is saved and sent
// to every player, who rebuild their sectors from it (UpdateConstellationUnlocks).
using System.Collections.Generic;
using LethalConstellations.Compat;

namespace LethalConstellations.PluginCore
{
    public partial class ClassMapper
    {
        public string consName;
        // Numberless names of the sector's moons.
        public List<string> constelMoons = new List<string>();
        // Place of the sector on the mod's map; a trip costs the distance between two sectors.
        public float constelPosition;
        public bool buyOnce;
        // This sector has been paid (buy-once sectors only).
        public bool oneTimePurchase;

        // The crew buys this buy-once sector: marked paid, added to the paid list, saved and sent.
        public void OneTimePurchase()
        {
            if (!buyOnce) return;
            oneTimePurchase = true;
            if (!Collections.ConstellationsOTP.Contains(consName)) Collections.ConstellationsOTP.Add(consName);
            SaveManager.SaveUnlocks(Collections.ConstellationsOTP);
            NetworkThings.SyncUnlockSet(Collections.ConstellationsOTP);
        }

        // Rebuilds the sectors from the paid list (after a load or a sync): a listed sector is
        // marked paid, but a sector no longer listed keeps its old flag.
        public static void UpdateConstellationUnlocks()
        {
            foreach (ClassMapper sector in Collections.ConstellationStuff)
            {
                if (sector.buyOnce && Collections.ConstellationsOTP.Contains(sector.consName)) sector.oneTimePurchase = true;
            }
        }
    }
}
