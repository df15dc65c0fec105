// Stand-in for the LethalLevelLoader mod (not the mod itself): its loader of the mods' asset bundles,
// one entry per bundle file, each opened by a routine. Fault included: a bundle another mod has
// already opened is opened a second time, which Unity refuses ("another AssetBundle with the same
// files is already loaded"), and the entry stays in the loader's list, never initialised.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LethalLevelLoader.AssetBundles
{
    public partial class AssetBundleInfo
    {
        private readonly string assetBundleFilePath;
        public AssetBundle assetBundle;
        public bool hasInitialized;

        public AssetBundleInfo(string filePath)
        {
            assetBundleFilePath = filePath;
        }

        public string AssetBundleFileName => Path.GetFileName(assetBundleFilePath);

        public IEnumerator LoadBundleRequest()
        {
            string path = assetBundleFilePath;
            AssetBundleCreateRequest request;
            request = AssetBundle.LoadFromFileAsync(path);
            yield return request;
            assetBundle = request.assetBundle;
            if (assetBundle == null)
            {
                Debug.LogError("LethalLevelLoader: could not load " + AssetBundleFileName + ".");
                yield break;
            }
            hasInitialized = true;
        }
    }

    public partial class AssetBundleLoader : MonoBehaviour
    {
        public static AssetBundleLoader Instance { get; private set; }
        public List<AssetBundleInfo> AssetBundleInfos = new List<AssetBundleInfo>();

        private void Awake()
        {
            Instance = this;
        }
    }
}
