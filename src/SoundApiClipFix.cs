using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Évite l'erreur "Sound API: Error in setting sound. Source does not have an
    /// audio clip set" quand le son de remplacement n'est pas encore chargé :
    /// le son d'origine est conservé au lieu de l'erreur.
    /// </summary>
    internal static class SoundApiClipFix
    {
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("loaforcsSoundAPI.SoundPacks.SoundReplacementHandler");
            MethodInfo m = t != null ? AccessTools.Method(t, "TryGetReplacementClip") : null;
            // The postfix reads arguments by position (__0, __2). Anything other than a bool
            // return with four parameters, a string[] first and a by-ref AudioClip third is left
            // unpatched.
            if (m == null || m.ReturnType != typeof(bool)) return false;
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != 4 || ps[0].ParameterType != typeof(string[])
                || !ps[2].ParameterType.IsByRef
                || ps[2].ParameterType.GetElementType() != typeof(AudioClip))
                return false;

            h.Patch(m, postfix: new HarmonyMethod(typeof(SoundApiClipFix), "Postfix"));
            return true;
        }

        static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Remplacement trouvé mais clip encore absent : on répond « pas de remplacement »,
        /// le son d'origine est joué tel quel.
        /// </summary>
        static void Postfix(ref bool __result, string[] __0, ref AudioClip __2)
        {
            // Only "found but clip is null" is changed. A miss or a real clip passes through
            // untouched.
            if (!__result || __2 != null) return;
            __result = false;
            // Element 2 of the first argument is the logged name. Shorter or null arrays log "?".
            string snd = __0 != null && __0.Length > 2 ? __0[2] : "?";
            // At most 20 distinct names are ever logged.
            if (Logged.Count < 20 && Logged.Add(snd))
                Plugin.Log.LogInfo("Sons : le remplacement de « " + snd
                    + " » n'est pas encore chargé, le son d'origine est joué (au lieu d'une erreur qui annulait le clic).");
        }
    }
}
