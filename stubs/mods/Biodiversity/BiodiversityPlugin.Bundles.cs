// Stand-in for the Biodiversity mod (not the mod itself): its asset bundles, opened from the mod's
// folder, read for their prefabs and closed at once (Unload(false)); a sound the mod did not declare
// (not preloaded) has not been loaded by then and is lost with the bundle.
using System.IO;
using UnityEngine;

namespace Biodiversity
{
    public partial class BiodiversityPlugin
    {
        public static AssetBundle LoadBundle(string bundleName, bool required)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(BiodiversityPlugin).Assembly.Location), "Assets", bundleName);
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null && required) Debug.LogError("Biodiversity: bundle " + bundleName + " not found.");
            return bundle;
        }

        public static GameObject[] LoadPrefabs(string bundleName)
        {
            AssetBundle bundle = LoadBundle(bundleName, true);
            if (bundle == null) return new GameObject[0];
            GameObject[] prefabs = bundle.LoadAllAssets<GameObject>();
            bundle.Unload(false);
            return prefabs;
        }
    }
}
