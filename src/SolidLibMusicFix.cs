using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Unity.Netcode;


namespace PeldaRex
{
    // Remplace le préfixe de SolidLib sur la musique extérieure par un préfixe qui prend le
    // morceau du soir dans la liste du soir. Si le préfixe de SolidLib ne peut pas être
    // compilé sur cette version du jeu, il est simplement retiré.
    internal static class SolidLibMusicFix
    {
        private static Type _moonMusic;
        private static FieldInfo _dayCues, _eveningCues, _sinceLast;

        internal static bool Apply(Harmony h)
        {
            Type patchClass = TypeIndex.Find("SolidLib.Patches.SoundManager_Patch");
            MethodInfo prefix = patchClass == null ? null : AccessTools.Method(patchClass, "SPlayRandomOutsideMusic_Prefix");
            MethodInfo target = AccessTools.Method(typeof(SoundManager), "PlayRandomOutsideMusic");
            if (prefix == null || target == null) return false;

            bool wasPatched = false;
            Patches info = Harmony.GetPatchInfo(target);
            // Unpatch is attempted only when SolidLib's prefix is actually attached to the target.
            if (info != null) foreach (Patch p in info.Prefixes) if (p.PatchMethod == prefix) wasPatched = true;

            // Le préfixe de SolidLib est compilé à l'avance : une exception signale qu'il ne peut
            // pas tourner sur cette version du jeu.
            string badName = null;
            // PrepareMethod forces JIT compilation, so a member the prefix cannot reach fails
            // here. The exception type name is kept for the log.
            try { RuntimeHelpers.PrepareMethod(prefix.MethodHandle); }
            catch (Exception e) { badName = e.GetType().Name; }

            if (badName == null)
            {
                _moonMusic = TypeIndex.Find("SolidLib.Components.API_MoonMusic");
                _dayCues = _moonMusic == null ? null : AccessTools.Field(_moonMusic, "ambientDayCues");
                _eveningCues = _moonMusic == null ? null : AccessTools.Field(_moonMusic, "ambientEveningCues");
                _sinceLast = AccessTools.Field(typeof(SoundManager), "timeSincePlayingLastMusic");
                // If any SolidLib member is missing, this returns false and leaves SolidLib's
                // prefix in place.
                if (_moonMusic == null || _dayCues == null || _eveningCues == null || _sinceLast == null) return false;
                // SolidLib's prefix is removed before this one is added, otherwise both would run.
                if (wasPatched) h.Unpatch(target, prefix);
                h.Patch(target, prefix: new HarmonyMethod(typeof(SolidLibMusicFix), "MoonMusic"));
                Plugin.Log.LogInfo("SolidLib : musique des lunes gardée, avec le bon morceau le soir (son préfixe, qui tirait le numéro du soir dans la liste du jour, est remplacé).");
                return true;
            }
            if (!wasPatched)
            {
                Plugin.NotNeeded = "préfixe de SolidLib absent de PlayRandomOutsideMusic, rien à faire.";
                return false;
            }
            h.Unpatch(target, prefix);
            Plugin.Log.LogInfo("SolidLib : préfixe de la musique extérieure retiré (" + badName + ", champ privé en v81) ; la musique extérieure du jeu fonctionne de nouveau.");
            return true;
        }

        // Joue un morceau de la lune, pris dans la liste du soir ou dans celle du jour ; sans
        // musique de lune, ou trop tôt après le dernier morceau, la méthode du jeu s'exécute.
        private static bool MoonMusic(SoundManager __instance, bool eveningMusic)
        {
            try
            {
                if (__instance == null || __instance.musicSource == null) return true;
                // At 200 s or less, the game's own method runs with its own timing.
                if ((float)_sinceLast.GetValue(__instance) <= 200f) return true;
                UnityEngine.Object moonMusic = UnityEngine.Object.FindAnyObjectByType(_moonMusic);
                if (moonMusic == null) return true;
                AudioClip[] cues = (AudioClip[])(eveningMusic ? _eveningCues : _dayCues).GetValue(moonMusic);
                // When the moon music exists but the chosen list is empty, the game's music is
                // skipped. The timer is not reset, so the check repeats on the next call.
                if (cues == null || cues.Length == 0) return false;
                __instance.musicSource.clip = cues[UnityEngine.Random.Range(0, cues.Length)];
                __instance.musicSource.Play();
                __instance.playingOutsideMusic = true;
                // Resetting the timer makes the next track wait past 200 s again.
                _sinceLast.SetValue(__instance, 0f);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SolidLib : musique de la lune pas jouée (" + e.Message + ") ; musique du jeu à la place.");
                // Returning true lets the game's method play its own music instead.
                return true;
            }
        }
    }
}
