using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // Erreurs en quittant une partie ou en fermant le jeu, chacune appliquée sous son propre id :
    // - lightning (ThunderAndLightning du jeu) : un éclair détruit avant d'avoir démarré lève une
    //   exception dans OnDestroy ;
    // - CruiserImproved : son nettoyage réseau à la fermeture lit un NetworkManager déjà détruit ;
    // - FairerFireExits : sa remise à zéro à la déconnexion ne vérifiait pas les accessoires
    //   détruits avec le niveau ;
    // - YPlay Boombox : son patch sur la déconnexion du jeu lève une exception à l'arrêt, et la
    //   déconnexion s'arrêtait là ;
    // - quit : une fois la partie quittée (et sauvegardée), les sons créés pendant la partie sont
    //   libérés et le processus se termine sans le nettoyage final d'Unity, qui plantait sur l'un
    //   d'eux.
    internal static class QuitFixes
    {
        // Set by Plugin from Fermeture/FreeSoundsAndQuitWithoutUnityCleanup before ApplyQuit.
        internal static bool FastQuit = true;

        private static bool _loggedLightning;
        private static bool _loggedCruiser;
        private static bool _loggedFairer;
        private static int _yplayErrors;
        private const int MaxYPlayLogged = 3;
        private static FieldInfo _fireProps;
        private static FieldInfo _exitPlacements;
        // Instance ids of the sounds that already existed when the fix was applied (launch).
        private static readonly HashSet<int> LaunchClips = new HashSet<int>();
        private static bool _subscribed;

        internal static bool ApplyLightning(Harmony h)
        {
            // Short name: the bolt script of the game's ThunderAndLightning asset.
            Type bolt = TypeIndex.Find("LightningBoltScript");
            MethodInfo destroy = bolt != null ? AccessTools.Method(bolt, "OnDestroy") : null;
            if (destroy == null)
            {
                return false;
            }
            h.Patch(destroy, finalizer: new HarmonyMethod(typeof(QuitFixes), nameof(LightningFinalizer)));
            return true;
        }

        // A bolt that never started has none of what its Start sets up: its OnDestroy fails on a
        // null reference. The object is being destroyed anyway, so that error is dropped.
        private static Exception LightningFinalizer(Exception __exception)
        {
            if (!(__exception is NullReferenceException))
            {
                return __exception;
            }
            if (!_loggedLightning)
            {
                _loggedLightning = true;
                Plugin.Log.LogInfo("Éclair jamais démarré détruit sans erreur (jeu de base). Message affiché une seule fois.");
            }
            return null;
        }

        internal static bool ApplyCruiserImproved(Harmony h)
        {
            Type sync = TypeIndex.Find("CruiserImproved.Network.NetworkSync");
            MethodInfo cleanup = sync != null ? AccessTools.Method(sync, "Cleanup") : null;
            if (cleanup == null)
            {
                return false;
            }
            h.Patch(cleanup, prefix: new HarmonyMethod(typeof(QuitFixes), nameof(CruiserCleanupPrefix)));
            return true;
        }

        // Unity's == treats a destroyed NetworkManager as null: with no manager or no messaging
        // manager, there is nothing left to unregister.
        private static bool CruiserCleanupPrefix()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.CustomMessagingManager != null)
            {
                return true;
            }
            if (!_loggedCruiser)
            {
                _loggedCruiser = true;
                Plugin.Log.LogInfo("CruiserImproved : NetworkManager déjà détruit à la fermeture, nettoyage réseau sauté (avant : erreur).");
            }
            return false;
        }

        internal static bool ApplyFairerFireExits(Harmony h)
        {
            Type hlp = TypeIndex.Find("FairerFireExits.Patches.DungeonGeneratorHelper");
            if (hlp == null)
            {
                return false;
            }
            MethodInfo clear = AccessTools.Method(hlp, "ClearFireExits");
            _fireProps = AccessTools.Field(hlp, "allFireProps");
            _exitPlacements = AccessTools.Field(hlp, "allExitPlacements");
            if (clear == null || _fireProps == null || _exitPlacements == null)
            {
                return false;
            }
            h.Patch(clear, prefix: new HarmonyMethod(typeof(QuitFixes), nameof(FairerClearPrefix)));
            return true;
        }

        // Props destroyed with the level are taken out of the list first; without its lists there
        // is nothing to reset and the method is skipped.
        private static bool FairerClearPrefix()
        {
            try
            {
                IList props = _fireProps.GetValue(null) as IList;
                if (props == null || _exitPlacements.GetValue(null) == null)
                {
                    return false;
                }
                int removed = 0;
                // Backwards, so RemoveAt never shifts an entry not yet checked.
                for (int i = props.Count - 1; i >= 0; i--)
                {
                    UnityEngine.Object o = props[i] as UnityEngine.Object;
                    if (o == null)
                    {
                        props.RemoveAt(i);
                        removed++;
                    }
                }
                if (removed > 0 && !_loggedFairer)
                {
                    _loggedFairer = true;
                    Plugin.Log.LogInfo("Fairer Fire Exits : " + removed + " emplacement(s) de sortie déjà détruit(s) retiré(s) avant sa remise à zéro (déconnexion sans erreur). Message affiché une seule fois.");
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Fairer Fire Exits (déconnexion) : " + e.Message);
                return true;
            }
        }

        internal static bool ApplyYPlay(Harmony h)
        {
            if (TypeIndex.Find("YPlay.controller.Controller") == null)
            {
                return false;
            }
            int wrapped = 0;
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect)));
            if (info != null)
            {
                // YPlay's prefix on the game's Disconnect.
                foreach (Patch p in info.Prefixes)
                {
                    if (!(p.PatchMethod.DeclaringType.Namespace ?? "").StartsWith("YPlay", StringComparison.Ordinal)) continue;
                    h.Patch(p.PatchMethod, finalizer: new HarmonyMethod(typeof(QuitFixes), nameof(YPlayFinalizer)));
                    wrapped++;
                }
            }
            // YPlay present but with no patch on the disconnect: a different version.
            return wrapped > 0;
        }

        // The error is logged (a few times at most) and dropped, so the game's disconnect goes on.
        private static Exception YPlayFinalizer(Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }
            if (++_yplayErrors <= MaxYPlayLogged)
            {
                Plugin.Log.LogInfo("YPlay Boombox : erreur à la déconnexion ignorée (" + __exception.GetType().Name + " : " + __exception.Message + "), la déconnexion du jeu continue" + (_yplayErrors == MaxYPlayLogged ? " ; message affiché " + MaxYPlayLogged + " fois au plus." : "."));
            }
            return null;
        }

        internal static bool ApplyQuit(Harmony h)
        {
            if (!FastQuit)
            {
                Plugin.NotNeeded = "désactivé (FreeSoundsAndQuitWithoutUnityCleanup = false) : fermeture normale d'Unity.";
                return false;
            }
            // Applied during Awake at launch: every sound that exists now belongs to the game's
            // start, not to a game played since.
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (c != null) LaunchClips.Add(c.GetInstanceID());
            }
            // Subscribed last, so a failure above leaves nothing behind.
            if (!_subscribed)
            {
                _subscribed = true;
                Application.quitting += OnQuitting;
            }
            return true;
        }

        private static void OnQuitting()
        {
            // Still in a game (the ship scene is loaded): the game has not been left and saved
            // yet, so Unity quits the normal way.
            if (StartOfRound.Instance != null)
            {
                Plugin.Log.LogInfo("Fermeture : partie encore ouverte, fermeture normale d'Unity.");
                return;
            }
            try
            {
                int sources = 0, clips = 0;
                foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
                {
                    if (s == null || s.clip == null || LaunchClips.Contains(s.clip.GetInstanceID())) continue;
                    if (s.isPlaying) s.Stop();
                    s.clip = null;
                    sources++;
                }
                foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    if (c == null || LaunchClips.Contains(c.GetInstanceID())) continue;
                    c.UnloadAudioData();
                    clips++;
                }
                Plugin.Log.LogInfo("Fermeture : " + clips + " son(s) créé(s) pendant la partie libéré(s), " + sources + " source(s) arrêtée(s) ; arrêt du jeu sans le nettoyage final d'Unity.");
            }
            catch (Exception e)
            {
                // The quit goes on without Unity's cleanup even so: that cleanup is what crashed.
                Plugin.Log.LogWarning("Fermeture : sons pas tous libérés (" + e.Message + ") ; arrêt du jeu sans le nettoyage final d'Unity.");
            }
            // Ends the process here, inside Application.quitting: Unity's final cleanup never runs.
            Environment.Exit(0);
        }
    }
}
