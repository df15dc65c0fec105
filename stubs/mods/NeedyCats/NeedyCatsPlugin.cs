// Stand-in for the NeedyCats mod (not the mod itself): its plugin, which builds the cat food
// network prefab at load and spawns it on the host, but never registers it with the
// NetworkManager (the fault: a joining player cannot create it).
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace NeedyCats
{
    [BepInPlugin("NeedyCats", "NeedyCats", "1.0.0")]
    public class NeedyCatsPlugin : BaseUnityPlugin
    {
        public static GameObject CatFoodPrefab;

        private void Awake()
        {
            var prefab = new GameObject("CatFood");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<CatFoodProp>();
            CatFoodPrefab = EngineHost.MakePrefab(prefab);
        }
    }
}
