// Stand-in for the Y4NGZ mod holding the flamethrower (not the mod itself): its plugin, which
// builds the flamethrower network prefab at load and spawns it on the host, but never registers
// it with the NetworkManager (the fault: a joining player cannot create it).
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using Y4NGZCompany.Items.Flamethrower;

namespace Y4NGZCompany
{
    [BepInPlugin("Y4NGZCompany", "Y4NGZCompany", "1.0.0")]
    public class Y4NGZCompanyPlugin : BaseUnityPlugin
    {
        public static GameObject FlamethrowerPrefab;

        private void Awake()
        {
            var prefab = new GameObject("Flamethrower");
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<FlamethrowerItem>();
            FlamethrowerPrefab = EngineHost.MakePrefab(prefab);
        }
    }
}
