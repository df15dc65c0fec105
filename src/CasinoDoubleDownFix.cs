using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LethalCasinoTweaks abonne chaque table de blackjack à la touche « double down »
    // (DoubleDownKey.performed) sans retirer l'abonnement quand la table est détruite :
    // chaque appui appelle alors OnActivateDoubleDown sur une table disparue.
    //
    // Correctif : quand ce gestionnaire est appelé sur une table détruite, on le désabonne
    // de la touche au lieu de l'exécuter. Les autres abonnés de l'action sont conservés.
    internal static class CasinoDoubleDownFix
    {
        private static MethodInfo _onActivate;
        private static MemberInfo _inputActions;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            Type feature = TypeIndex.Find("LethalCasinoTweaks.Components.BlackjackDoubleDownFeature");
            _onActivate = feature == null ? null
                : AccessTools.Method(feature, "OnActivateDoubleDown");
            if (_onActivate == null)
                return false;

            // If this type or its InputActions member is missing, _inputActions stays null.
            // Destroyed tables still skip the handler but remain subscribed.
            Type ltCore = TypeIndex.Find("LethalCasinoTweaks.LethalCasinoTweaks");
            if (ltCore != null)
            {
                // InputActions may be a property or a field, and it is read as static.
                MemberInfo mi = AccessTools.Property(ltCore, "InputActions");
                if (mi == null)
                    mi = AccessTools.Field(ltCore, "InputActions");
                _inputActions = mi;
            }
            h.Patch(_onActivate, prefix: new HarmonyMethod(typeof(CasinoDoubleDownFix),
                nameof(Prefix)));
            return true;
        }

        private static bool Prefix(MonoBehaviour __instance)
        {
            // Unity's overloaded != treats a destroyed object as null even though the reference
            // still exists, while the cast to object tests the real reference. Only a destroyed
            // table that is still referenced gets past this check.
            if ((object)__instance == null || __instance != null)
                return true; // table encore vivante : gestionnaire normal

            try
            {
                Unsubscribe(__instance);
            }
            catch (Exception)
            {
            }
            // The handler is skipped on a destroyed table even if unsubscribing failed.
            return false;
        }

        private static void Unsubscribe(MonoBehaviour dead)
        {
            if (_inputActions == null)
                return;

            PropertyInfo pi = _inputActions as PropertyInfo;
            object ia = pi != null ? pi.GetValue(null, null)
                : ((FieldInfo)_inputActions).GetValue(null);
            if (ia == null)
                return;

            Type iaType = ia.GetType();
            MemberInfo mi = AccessTools.Property(iaType, "DoubleDownKey");
            if (mi == null)
                mi = AccessTools.Field(iaType, "DoubleDownKey");
            PropertyInfo pk = mi as PropertyInfo;
            FieldInfo fk = mi as FieldInfo;
            object key = pk != null ? pk.GetValue(ia, null)
                       : (fk != null ? fk.GetValue(ia) : null);
            if (key == null)
                return;

            EventInfo ev = key.GetType().GetEvent("performed");
            if (ev == null)
                return;

            // seul le gestionnaire de cette table est retiré : tout autre abonné de l'action est conservé
            Delegate d = Delegate.CreateDelegate(ev.EventHandlerType, dead, _onActivate, false);
            if (d == null)
                return;
            ev.RemoveEventHandler(key, d);

            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("LethalCasinoTweaks : touche « double down » détachée d'une table de blackjack disparue.");
            }
        }
    }
}
