// Stand-in for the LethalCCTV mod (not the mod itself): the placement packs (where cameras and
// supports go in each room). FindPackFiles is called for each room while placing at landing, and
// each call searches the whole plugins folder again (landing freeze). Searches counts them.
using System.IO;
using BepInEx;

namespace Y4NGZCompany.Facility.Interior.Placement
{
    public static class PlacementPackCatalog
    {
        public static int Searches;

        public static string[] FindPackFiles()
        {
            Searches++;
            return Directory.GetFiles(Paths.PluginPath, "*.placement.json", SearchOption.AllDirectories);
        }
    }
}
