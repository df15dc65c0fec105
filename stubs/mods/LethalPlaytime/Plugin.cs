// Stand-in for the LethalPlaytime mod (not the mod itself): its plugin, which puts its door patch
// in place when it loads.
using BepInEx;
using HarmonyLib;

namespace LethalPlaytime
{
    [BepInPlugin("LethalPlaytime", "LethalPlaytime", "1.1.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("LethalPlaytime").Patch(AccessTools.Method(typeof(DoorLock), "OnTriggerStay"),
                postfix: new HarmonyMethod(typeof(DoorLockMissDelight), nameof(DoorLockMissDelight.OnTriggerStay)));
        }
    }
}
