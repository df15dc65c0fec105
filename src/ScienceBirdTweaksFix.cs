/*
 * Installs a Harmony finalizer on ScienceBirdTweaks' SSSPatches.DoPatching, either at once or from
 * the AssemblyLoad event. ApplyEarly must run first, because it stores the Harmony instance that
 * PatchNow later uses, including when called from the event handler. _patched stops a second patch
 * from a later load event. _caught limits the info message to a single line however often the
 * error is swallowed.
 */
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
using UnityEngine.Rendering;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;


namespace PeldaRex
{
    // Pose un finalizer sur SSSPatches.DoPatching de ScienceBirdTweaks, qui avale l'erreur
    // « Null method » de sa compatibilité SelfSortingStorage obsolète. Le correctif doit être
    // posé avant que ScienceBirdTweaks ne se charge ; si son assembly n'est pas encore chargée,
    // l'événement AssemblyLoad sert à le poser dès son arrivée.
    internal static class ScienceBirdTweaksFix
    {
        const string TargetAssembly = "ScienceBird.ScienceBirdTweaks";
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; the same text as TargetAssembly is also used
        /// for the assembly-name comparison in IsTarget.
        /// </summary>
        const string TargetGuid = "ScienceBird.ScienceBirdTweaks";
        static Harmony _harmony;
        static bool _patched;
        static bool _caught;

        /// <summary>
        /// Returns true when the finalizer is in place or waits on AssemblyLoad, and false when it
        /// would come too late or DoPatching cannot be found.
        /// </summary>
        internal static bool ApplyEarly(Harmony harmony)
        {
            _harmony = harmony;
            PluginInfo info;
            // A registered plugin with an Instance has already been created, so patching now could
            // not catch its error; the user is told which setting avoids it instead.
            if (Chainloader.PluginInfos.TryGetValue(TargetGuid, out info) && info != null && info.Instance != null)
            {
                Plugin.Log.LogWarning("ScienceBirdTweaks : chargé avant PeldaRex, correctif trop tard. Si le journal contient « Null method for ScienceBird.ScienceBirdTweaks », mettre « Keep Specific Scrap » à false dans sa config.");
                return false;
            }
            // The assembly may already be loaded while the plugin is not yet created; in that case
            // it is patched here and PatchNow's result is returned.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (IsTarget(a)) return PatchNow(a);
            }
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            return true;
        }

        static bool IsTarget(Assembly a)
        {
            // An exception while reading the name counts as no match, so one faulty assembly
            // cannot break the scan or the load handler.
            try { return a != null && a.GetName().Name == TargetAssembly; }
            catch (Exception) { return false; }
        }

        static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (_patched || !IsTarget(args.LoadedAssembly)) return;
            // The handler unsubscribes before patching, so a failure is logged once and not
            // retried on each later assembly load.
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            try { PatchNow(args.LoadedAssembly); }
            catch (Exception e) { Plugin.Log.LogWarning("ScienceBirdTweaks : correctif non posé (" + e.Message + ")."); }
        }

        static bool PatchNow(Assembly a)
        {
            Type patches = a.GetType("ScienceBirdTweaks.ModPatches.SSSPatches", false);
            // Type.EmptyTypes restricts the match to the parameterless DoPatching.
            MethodInfo target = patches == null ? null : AccessTools.Method(patches, "DoPatching", Type.EmptyTypes);
            if (target == null)
            {
                Plugin.Log.LogWarning("ScienceBirdTweaks : SSSPatches.DoPatching introuvable (version différente), rien n'a été modifié.");
                return false;
            }
            _harmony.Patch(target, finalizer: new HarmonyMethod(typeof(ScienceBirdTweaksFix), "DoPatchingFinalizer"));
            _patched = true;
            return true;
        }

        /// <summary>
        /// Harmony passes the exception thrown by DoPatching, or null when it returned normally.
        /// Returning null suppresses the exception, and returning the exception lets it propagate.
        /// A null argument fails the test below, so a normal run stays unchanged.
        /// </summary>
        static Exception DoPatchingFinalizer(Exception __exception)
        {
            // Seul ce cas est rattrapé : le patch du stockage intelligent ne se pose plus (méthode
            // ResetSmartCupboardIfAllDeads disparue de SelfSortingStorage). Toute autre erreur passe.
            if (__exception is NullReferenceException && __exception.Message != null && __exception.Message.StartsWith("Null method"))
            {
                // DoPatching may fail more than once, but the message is logged only the first
                // time.
                if (!_caught)
                {
                    _caught = true;
                    Plugin.Log.LogInfo("ScienceBirdTweaks : compatibilité SelfSortingStorage obsolète (ResetSmartCupboardIfAllDeads n'existe plus) sautée ; le reste du mod se charge normalement.");
                }
                return null; // exception avalée
            }
            return __exception;
        }
    }
}
