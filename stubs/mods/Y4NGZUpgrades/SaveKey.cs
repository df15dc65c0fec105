// Stand-in for the Y4NGZUpgrades mod (not the mod itself): the save's identity (which game the
// upgrades belong to), read from the save file on every call, which the mod makes every frame.
namespace Y4NGZUpgrades
{
    public enum SaveIdentityStatus
    {
        NoFile = 0,
        Unreadable = 1,
        PresentWithoutIdentity = 2,
        PresentWithIdentity = 3,
    }

    public static partial class SaveKey
    {
        public const string IdentityKey = "Y4NGZUpgrades_SaveIdentity";

        // Reads of the save file.
        public static int Reads;

        public static SaveIdentityStatus ReadSaveIdentity(string saveFileName, out string identity)
        {
            Reads++;
            identity = null;
            if (!ES3.FileExists(saveFileName)) return SaveIdentityStatus.NoFile;
            if (!ES3.KeyExists(IdentityKey, saveFileName)) return SaveIdentityStatus.PresentWithoutIdentity;
            identity = ES3.Load<string>(IdentityKey, saveFileName);
            return SaveIdentityStatus.PresentWithIdentity;
        }
    }
}
