using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Le vent dehors du pack de sons LethalResonance arrive bien plus fort que le
    /// reste du jeu. Quand loaforcsSoundAPI choisit ce remplacement, on rend à la
    /// place une copie du fichier dont le signal est multiplié par Factor (créée une
    /// fois puis gardée) ; l'original reste intact et les autres remplacements
    /// passent sans changement.
    /// </summary>
    static class ResonanceWindVolumeFix
    {
        /// <summary>
        /// 0.5 is about -6.0 dB (20 * log10 0.5 = -6.02). At 0.999 or above nothing is patched.
        /// </summary>
        internal static float Factor = 0.5f;
        /// <summary>
        /// Keyed by the original clip's instance ID. Copies are kept for the rest of the session.
        /// </summary>
        static readonly Dictionary<int, AudioClip> _quieter = new Dictionary<int, AudioClip>();
        static int _said;
        static int _failed;

        internal static bool Apply(Harmony h)
        {
            Type handler = TypeIndex.Find("loaforcsSoundAPI.SoundPacks.SoundReplacementHandler");
            var m = handler != null ? AccessTools.Method(handler, "TryGetReplacementClip") : null;
            if (m == null || Factor >= 0.999f) return false;
            h.Patch(m, postfix: new HarmonyMethod(typeof(ResonanceWindVolumeFix), "Quieter"));
            return true;
        }

        // Si ce remplacement rend le vent dehors de LethalResonance : un fichier
        // copie à la bonne puissance, créé une fois, mis en mémoire cache ensuite ;
        // tout autre remplacement passe inchangé
        static void Quieter(bool __result, string[] __0, ref object __1, ref AudioClip __2)
        {
            try
            {
                // __0 holds the requested names, __1 the replacement group, __2 the chosen clip.
                // Only a successful lookup with a clip is changed.
                if (!__result || __2 == null || __0 == null) return;
                // Both names must be in the request. Any other request passes unchanged.
                if (Array.IndexOf(__0, "WindOutside") < 0 || Array.IndexOf(__0, "Music1") < 0) return;
                if (PackName(__1) != "LethalResonance") return;
                AudioClip clip = __2;
                AudioClip copy;
                if (!_quieter.TryGetValue(clip.GetInstanceID(), out copy))
                {
                    // Loading may not complete at once. On failure nothing is cached, so the next
                    // request tries again.
                    if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
                    // Interleaved samples: a 2-channel clip of 48 000 samples needs 96 000 floats.
                    var data = new float[clip.samples * clip.channels];
                    if (clip.loadState != AudioDataLoadState.Loaded || !clip.GetData(data, 0))
                    {
                        // The _failed counter is shared with the warning below, so at most two
                        // warnings are written in all.
                        if (_failed++ < 2) Plugin.Log.LogWarning("LethalResonance : vent dehors pas encore lisible (" + clip.loadState + ") ; joué à son volume d'origine cette fois.");
                        return;
                    }
                    for (int i = 0; i < data.Length; i++) data[i] *= Factor;
                    // Same length, channels and frequency as the original. Stream false keeps the
                    // whole signal in memory.
                    copy = AudioClip.Create(clip.name + " (Quareria " + Mathf.RoundToInt(Factor * 100f) + " %)", clip.samples, clip.channels, clip.frequency, false);
                    copy.SetData(data, 0);
                    _quieter[clip.GetInstanceID()] = copy;
                }
                __2 = copy;
                if (_said < 2)
                {
                    _said++;
                    Plugin.Log.LogInfo("LethalResonance : vent dehors joué à " + Mathf.RoundToInt(Factor * 100f) + " % de son volume (" + (20f * Mathf.Log10(Factor)).ToString("0.0") + " dB ; il était 10 dB plus fort que celui du jeu).");
                }
            }
            catch (Exception e)
            {
                if (_failed++ < 2) Plugin.Log.LogWarning("LethalResonance : volume du vent dehors pas changé (" + e.GetType().Name + ").");
            }
        }

        static string PackName(object group)
        {
            try
            {
                // Each step tries a property, then a field. A missing step yields "", and the clip
                // passes unchanged.
                object parent = Traverse.Create(group).Property("Parent").GetValue()
                    ?? Traverse.Create(group).Field("Parent").GetValue();
                object pack = parent != null
                    ? (Traverse.Create(parent).Property("Pack").GetValue() ?? Traverse.Create(parent).Field("Pack").GetValue())
                    : null;
                object name = pack != null
                    ? (Traverse.Create(pack).Property("Name").GetValue() ?? Traverse.Create(pack).Field("Name").GetValue())
                    : null;
                return name == null ? "" : name.ToString();
            }
            catch (Exception) { return ""; }
        }
    }
}
