using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// ShoppingCart : ShowDepositPrompts() lisait localPlayerController sans
    /// protection pendant le chargement de la partie, avant que le joueur local
    /// n'existe. On répond « aucun contexte disponible » (false) tant que le joueur
    /// local est absent ; en partie le comportement du mod est identique.
    /// </summary>
    internal static class ShoppingCartJoinFix
    {
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("ShoppingCart.Behaviour.ShoppingCartBehaviour");
            MethodInfo m = t != null ? AccessTools.Method(t, "ShowDepositPrompts") : null;
            // The prefix writes __result, so the target must return bool.
            if (m == null || m.ReturnType != typeof(bool)) return false;

            h.Patch(m, prefix: new HarmonyMethod(typeof(ShoppingCartJoinFix), "Prefix"));
            return true;
        }

        static bool Prefix(ref bool __result)
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // Once the local player exists, the original runs unchanged.
            if (gnm != null && gnm.localPlayerController != null) return true;
            // Skipping the original means the body that reads localPlayerController never runs.
            // Callers see false.
            __result = false;
            return false;
        }
    }
}
