using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Dawn Lib : le lecteur de sons d'ambiance lance son son même quand sa source est
    /// éteinte (« Can not play a disabled audio source »).
    ///
    /// Ici, si la source est éteinte, le son n'est pas lancé et l'attente avant le
    /// prochain essai est remise à zéro. Exception : sur une caisse Mimic de
    /// CodeRebirth dont l'objet de la source est désactivé, l'objet est réactivé (si
    /// son parent est actif) et le son joue normalement, tant que NoSilentMimics est
    /// vrai.
    /// </summary>
    static class AmbientNoiseSilencedSourceFix
    {
        static FieldInfo _source;
        static FieldInfo _crateType;
        static MethodInfo _resetTimer;
        static Type _crate;
        static int _said;
        static int _mimicSaid;

        /// <summary>
        /// When false, every disabled source is silenced, crates included.
        /// </summary>
        internal static bool NoSilentMimics = true;

        internal static bool Apply(Harmony h)
        {
            Type player = TypeIndex.Find("Dawn.Utils.AmbientNoisePlayer");
            MethodInfo method = player != null ? AccessTools.Method(player, "PlayRandomAmbientSound") : null;
            _source = player != null ? AccessTools.Field(player, "_ambientAudioSource") : null;
            _resetTimer = player != null ? AccessTools.Method(player, "ResetAmbientTimer") : null;
            _crate = TypeIndex.Find("CodeRebirth.src.Content.Maps.ItemCrate");
            _crateType = _crate != null ? AccessTools.Field(_crate, "crateType") : null;
            if (method == null || _source == null || _resetTimer == null) return false;
            h.Patch(method, prefix: new HarmonyMethod(typeof(AmbientNoiseSilencedSourceFix), "OnlyIfSourceOn"));
            return true;
        }

        static bool OnlyIfSourceOn(MonoBehaviour __instance)
        {
            try
            {
                AudioSource src = _source.GetValue(__instance) as AudioSource;
                // A null source, or one that is on in an active hierarchy, lets the original
                // method run unchanged.
                if (src == null || (src.enabled && src.gameObject.activeInHierarchy)) return true;
                // Caisse Mimic dont l'objet de la source est désactivé : on le
                // réactive si son parent est actif, et le son joue si le composant
                // est allumé.
                if (NoSilentMimics && !src.gameObject.activeSelf && IsMimicCrate(__instance))
                {
                    Transform host = src.transform.parent;
                    // With no parent, SetActive alone makes the object active. Under an inactive
                    // parent it would stay hidden, so it is left as is.
                    if (host == null || host.gameObject.activeInHierarchy)
                    {
                        src.gameObject.SetActive(true);
                        if (_mimicSaid < 3)
                        {
                            _mimicSaid++;
                            Plugin.Log.LogInfo("CodeRebirth : caisse Mimic « " + __instance.name + " » tirée silencieuse par le mod (une sur deux) : son battement de cœur est rallumé (choix de Julien, aucune caisse Mimic silencieuse) ; audible à 6 m au plus, comme les autres.");
                        }
                        // If the component itself is off, the object stays reactivated but the
                        // sound is still skipped below.
                        if (src.enabled) return true; // le son joue normalement
                    }
                }
                // Restarts the wait before the next try. Returning false skips the original call.
                _resetTimer.Invoke(__instance, null); // ailleurs : l'espacement prévu s'impose
                if (_said < 3)
                {
                    _said++;
                    Plugin.Log.LogInfo("DawnLib : « " + __instance.name + " » ne joue pas son son d'ambiance, sa source « " + src.name + " » est éteinte : plus d'essai refusé sur une source éteinte.");
                }
                return false;
            }
            catch (Exception) { return true; }
        }

        // Le lecteur est-il sur une caisse Mimic (bois ou métal) de CodeRebirth ?
        static bool IsMimicCrate(MonoBehaviour player)
        {
            if (_crate == null || _crateType == null) return false;
            var crate = player.GetComponentInParent(_crate);
            if (crate == null) return false;
            // The enum value is compared by its name text.
            string t = _crateType.GetValue(crate).ToString();
            return t == "WoodenMimic" || t == "MetalMimic";
        }
    }
}
