// Stand-in for the EnemySoundFixes mod (not the mod itself): its plugin, which puts its tulip
// snake transpiler in place when it loads.
using BepInEx;
using EnemySoundFixes.Patches.Enemies;
using HarmonyLib;

namespace EnemySoundFixes
{
    [BepInPlugin("EnemySoundFixes", "Enemy Sound Fixes", "1.7.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("EnemySoundFixes");
            harmony.Patch(AccessTools.Method(typeof(FlowerSnakeEnemy), nameof(FlowerSnakeEnemy.MakeChuckleClientRpc)),
                transpiler: new HarmonyMethod(typeof(TulipSnakePatches), nameof(TulipSnakePatches.FlowerSnakeEnemy_Trans_MakeChuckleClientRpc)));
        }
    }
}
