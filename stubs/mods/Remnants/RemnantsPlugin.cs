// Stand-in for the Remnants mod (not the mod itself): its plugin. It listens to
// SceneManager.sceneLoaded and, when the ship's scene loads, registers its items as scrap.
using BepInEx;
using Remnants.Behaviours;
using UnityEngine.SceneManagement;

namespace Remnants
{
    [BepInPlugin("KawaiiBone.Remnants", "Remnants", "1.3.0")]
    public partial class RemnantsPlugin : BaseUnityPlugin
    {
        internal static RemnantsPlugin Instance;

        private void Awake()
        {
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "SampleSceneRelay") RegisterItemsBehaviour.StoreItemsRegisterAsScrap();
        }
    }
}
