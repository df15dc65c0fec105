// Stand-in for the Diversity Remastered mod (not the mod itself): its own data, saved into the
// game's current save file.
namespace DiversityRemastered
{
    public partial class DiversityManager
    {
        // Floppy disks the crew has read.
        public static int disksRead;

        public static void SaveGameData()
        {
            ES3.Save("Diversity_DisksRead", disksRead, GameNetworkManager.Instance.currentSaveFileName);
        }
    }
}
