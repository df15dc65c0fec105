using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // la coroutine « DetectLightInSurroundings.UpdateLightValue » de CodeRebirth continue
    // de tourner quand l'objet suivi est détruit ou que le joueur local n'est plus là :
    // « NullReferenceException » en boucle. Dans ces deux cas seulement, on arrête la coroutine
    // (« MoveNext » rend false) ; sinon le cycle normal tourne.
    internal static class CodeRebirthLightFix
    {
        private static FieldInfo _owner;
        private static int _stopped;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("CodeRebirth.src.MiscScripts.DetectLightInSurroundings");
            if (t == null) return false;
            Type coroutine = null;
            // The coroutine's state machine is the nested type whose name starts with
            // "<UpdateLightValue>". If several match, the last one found is used.
            foreach (var nested in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                if (nested.Name.StartsWith("<UpdateLightValue>", StringComparison.Ordinal)) coroutine = nested;
            if (coroutine == null) return false;
            // "<>4__this" holds the DetectLightInSurroundings instance that runs the coroutine.
            _owner = AccessTools.Field(coroutine, "<>4__this");
            var m = AccessTools.Method(coroutine, "MoveNext");
            if (_owner == null || m == null) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(CodeRebirthLightFix), nameof(Prefix)));
            return true;
        }

        static bool Prefix(object __instance, ref bool __result)
        {
            UnityEngine.Object owner;
            // If the owner field cannot be read, the original runs.
            try { owner = _owner.GetValue(__instance) as UnityEngine.Object; }
            catch (Exception) { return true; }
            // The object cast tests the real reference, and Unity's == tests destruction. A field
            // that was never set does not count as gone.
            bool gone = (object)owner != null && owner == null; // objet Unity détruit (« fake null »)
            var mgr = GameNetworkManager.Instance;
            bool noPlayer = mgr == null || mgr.localPlayerController == null;
            if (!gone && !noPlayer) return true; // cycle normal
            // When MoveNext returns false, Unity ends the coroutine and does not resume it.
            __result = false;
            _stopped++;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("CodeRebirth : détection de lumière arrêtée proprement ("
                    + (gone ? "objet détruit" : "pas de joueur local")
                    + ") au lieu d'une NullReferenceException. Message affiché une seule fois.");
            }
            return false;
        }
    }
}
