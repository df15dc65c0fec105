// Stand-in for the LethalPerformance mod (not the mod itself): its plugin, which routes Unity's
// object searches to its cache (Patch_Object, applied in Awake), creates interior tiles in the
// background (TileSpawnPatch) and writes the saves it deferred
// (ES3SaverTask) once per frame.
using System;
using BepInEx;
using DunGen.Generation;
using HarmonyLib;
using LethalPerformance.Patches;
using LethalPerformance.Utilities;
using Object = UnityEngine.Object;

namespace LethalPerformance
{
    [BepInPlugin("LethalPerformance", "LethalPerformance", "0.6.0")]
    public partial class LethalPerformancePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("LethalPerformance");
            harmony.Patch(AccessTools.Method(typeof(Object), nameof(Object.FindObjectOfType), new[] { typeof(Type), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Patch_Object), nameof(Patch_Object.FindObjectOfType_Prefix)));
            harmony.Patch(AccessTools.Method(typeof(Object), nameof(Object.FindObjectsOfType), new[] { typeof(Type), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(Patch_Object), nameof(Patch_Object.FindObjectsOfType_Prefix)));
            harmony.Patch(AccessTools.Method(typeof(TileInstanceSource), nameof(TileInstanceSource.SpawnTile)),
                prefix: new HarmonyMethod(typeof(TileSpawnPatch), nameof(TileSpawnPatch.SpawnTileInBackground)));
        }

        private void LateUpdate()
        {
            ES3SaverTask.SaveScheduled();
        }
    }
}
