/*
 * Wraps CameraQueueComponent.PullLastRender in a prefix and a postfix that share a __state flag.
 * The prefix records whether the render's request already had no GrabbableObject before the
 * original ran. The postfix acts only when the original returned true and that flag is set: it
 * clears itemProperties.itemIcon if that icon is the request's ErrorSprite. Apply requires the
 * method to return bool, because the postfix reads __result as one.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  RuntimeIcons : quand PullLastRender rend une requête dont
    //  l'objet était déjà détruit avant la passe, l'icône d'erreur
    //  posée sur cet objet est retirée au lieu d'être gardée.
    // ================================================================
    internal static class RuntimeIconsDestroyedFix
    {
        private static int _dits;

        internal static bool Apply(Harmony h)
        {
            Type cq = TypeIndex.Find("RuntimeIcons.Components.CameraQueueComponent");
            var pull = cq != null ? AccessTools.Method(cq, "PullLastRender") : null;
            if (pull == null || pull.ReturnType != typeof(bool)) return false;
            h.Patch(pull,
                prefix: new HarmonyMethod(typeof(RuntimeIconsDestroyedFix), "Prefix"),
                postfix: new HarmonyMethod(typeof(RuntimeIconsDestroyedFix), "Postfix"));
            return true;
        }

        private static object Requete(object render)
        {
            var t = Traverse.Create(render);
            // Tries the field named Request, then request, so either spelling on the render type
            // is found. Returns null when neither field holds a value.
            return t.Field("Request").GetValue() ?? t.Field("request").GetValue();
        }

        private static void Prefix(object render, out bool __state)
        {
            __state = false;
            try
            {
                object rq = Requete(render);
                if (rq == null) return;
                var go = Traverse.Create(rq).Field("GrabbableObject").GetValue() as GrabbableObject;
                // This comparison uses Unity's == overload, so a destroyed object counts as null
                // even though the reference is still set.
                __state = go == null; // objet déjà détruit AVANT la passe
            }
            catch (Exception) { }
        }

        private static void Postfix(object render, bool __result, bool __state)
        {
            if (!__result || !__state) return;
            try
            {
                var t = Traverse.Create(Requete(render));
                // Here go is compared as a plain object, so a destroyed but still referenced
                // GrabbableObject passes and its itemProperties can still be read.
                var go = t.Field("GrabbableObject").GetValue();
                Item prop = go != null ? ((GrabbableObject)go).itemProperties : null;
                var err = t.Field("ErrorSprite").GetValue() as Sprite;
                // Only the error sprite is cleared. An icon that is any other sprite, or already
                // null, is left unchanged.
                if (prop == null || prop.itemIcon == null || prop.itemIcon != err) return;
                // objet déjà détruit : ne pas garder l'icône d'erreur
                prop.itemIcon = null;
                if (_dits++ < 10)
                {
                    Plugin.Log.LogInfo("RuntimeIcons : photo de « " + prop.itemName
                        + " » prise sur un objet déjà détruit : ignorée, la prochaine apparition de cet objet refera la photo"
                        + " (avant : icône vide gardée toute la partie, « 100% Empty Sprite »).");
                }
            }
            catch (Exception e)
            {
                if (_dits++ < 10) Plugin.Log.LogWarning("RuntimeIconsDestroyedFix : " + e.Message);
            }
        }
    }
}
