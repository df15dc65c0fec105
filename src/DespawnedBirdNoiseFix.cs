using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // « DetectNoise » (l'oiseau Doublewing entend un bruit) peut envoyer un message réseau
    // sans vérifier que l'oiseau est encore relié au réseau : « sent RPC while not spawned ».
    // Un oiseau déjà retiré du réseau n'écoute plus les bruits.
    internal static class DespawnedBirdNoiseFix
    {
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(DoublewingAI), "DetectNoise");
            // The DeclaringType check avoids patching an inherited DetectNoise, which would affect
            // every enemy sharing that method.
            if (m == null || m.DeclaringType != typeof(DoublewingAI)) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(DespawnedBirdNoiseFix), nameof(Prefix)));
            return true;
        }

        private static bool Prefix(DoublewingAI __instance)
        {
            // A null instance or a bird that is still spawned runs the original. Only a despawned
            // bird is silenced.
            if (__instance == null || __instance.IsSpawned) return true;
            if (!_dit)
            {
                _dit = true;
                Plugin.Log.LogInfo("Oiseau Doublewing déjà retiré du réseau : il n'écoute plus les bruits "
                    + "(avant : alerte envoyée au serveur pour un oiseau disparu, « sent RPC while not "
                    + "spawned », B-357).");
            }
            return false;
        }
    }
}
