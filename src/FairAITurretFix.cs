using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeldaRex
{
    // FairAI : pose le composant FAIR_AI sur les tourelles d'une scène qui ne l'ont pas encore, avant
    // l'apparition réseau des objets posés dans la scène et au chargement de la scène. Sur l'hôte, le
    // ClearTarget d'une tourelle déjà au repos (ni cible de tourelle ni cible de l'IA) n'est pas
    // renvoyé ; SetCurrentTarget la remet en service.
    internal static class FairAITurretFix
    {
        private static Type _fairAI;
        private static FieldInfo _aiTarget;
        private static FieldInfo _turretPlayer, _turretTransform;
        /// <summary>
        /// A weak table, so destroyed turrets are not kept alive. A turret's presence here means
        /// its last Clear was sent while it was already idle.
        /// </summary>
        private static readonly ConditionalWeakTable<Turret, object> _cleared = new ConditionalWeakTable<Turret, object>();
        private static int _avoided;
        private static int _added;

        internal static bool Apply(Harmony h)
        {
            _fairAI = TypeIndex.Find("FairAI.FAIR_AI");
            if (_fairAI == null) return false;
            // TurretAIPatch is looked up by full name in FairAI's own assembly.
            Type ai = _fairAI.Assembly.GetType("TurretAIPatch");
            MethodInfo populate = AccessTools.Method(typeof(NetworkSceneManager), "PopulateScenePlacedObjects");
            MethodInfo clear = ai != null ? AccessTools.Method(ai, "ClearTarget") : null;
            MethodInfo set = ai != null ? AccessTools.Method(ai, "SetCurrentTarget") : null;
            _aiTarget = AccessTools.Field(_fairAI, "targetWithRotation");
            _turretPlayer = AccessTools.Field(typeof(Turret), "targetPlayerWithRotation");
            _turretTransform = AccessTools.Field(typeof(Turret), "targetTransform");
            // If any piece is missing, nothing is patched.
            if (populate == null || clear == null || set == null || _aiTarget == null || _turretPlayer == null || _turretTransform == null) return false;
            h.Patch(populate, new HarmonyMethod(typeof(FairAITurretFix), "PopulatePrefix"), null);
            h.Patch(clear, new HarmonyMethod(typeof(FairAITurretFix), "ClearPrefix"), null);
            h.Patch(set, null, new HarmonyMethod(typeof(FairAITurretFix), "SetTargetPostfix"));
            // Runs both here and before network spawn; the component check in AddModules keeps a
            // turret from getting a second module.
            SceneManager.sceneLoaded += (s, m) => AddModules(s, "chargement de la scène");
            SceneManager.sceneUnloaded += s => ReportAvoided(s.name);
            return true;
        }

        // avant l'apparition réseau des objets posés dans la scène
        private static void PopulatePrefix(Scene sceneToFilterBy)
        {
            AddModules(sceneToFilterBy, "avant l'apparition réseau");
        }

        // pose le module sur chaque tourelle de la scène qui ne l'a pas encore
        private static void AddModules(Scene scene, string when)
        {
            try
            {
                if (!scene.IsValid() || !scene.isLoaded) return;
                int added = 0, seen = 0;
                GameObject[] roots = scene.GetRootGameObjects();
                for (int i = 0; i < roots.Length; i++)
                {
                    // true includes inactive turrets.
                    Turret[] found = roots[i].GetComponentsInChildren<Turret>(true);
                    for (int j = 0; j < found.Length; j++)
                    {
                        seen++;
                        if (found[j].GetComponent(_fairAI) != null) continue;
                        found[j].gameObject.AddComponent(_fairAI);
                        added++;
                    }
                }
                if (added > 0)
                {
                    _added += added;
                    Plugin.Log.LogInfo("FairAI : module ajouté à " + added + " tourelle(s) posée(s) dans la scène « " + scene.name + " » (" + when + ", " + (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer ? "hôte" : "joueur") + ") ; " + seen + " tourelle(s) au total (avant : module ajouté après leur apparition réseau, « FAIR_AI missing »).");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("FairAI : ajout du module aux tourelles de la scène impossible (" + ex.Message + ")."); }
        }

        // sur l'hôte, saute le Clear d'une tourelle déjà au repos, sans cible ni cible de l'IA
        private static bool ClearPrefix(Turret turret, object ai)
        {
            try
            {
                // On clients, and for a null turret, FairAI's ClearTarget always runs.
                if (turret == null || !turret.IsServer) return true;
                // The original runs when the turret or the AI still has a target, or when the
                // turret is not yet marked. Only a repeated Clear with no target at all is
                // skipped.
                if (_turretPlayer.GetValue(turret) != null || _turretTransform.GetValue(turret) != null
                    || (ai != null && _aiTarget.GetValue(ai) != null) || !_cleared.TryGetValue(turret, out object _))
                {
                    // Removed first because ConditionalWeakTable.Add throws on an existing key.
                    _cleared.Remove(turret);
                    _cleared.Add(turret, null); // au repos jusqu'au prochain SetCurrentTarget
                    return true;
                }
                _avoided++;
                // false skips FairAI's ClearTarget, and with it the network message.
                return false;
            }
            catch (Exception) { return true; }
        }

        private static void SetTargetPostfix(Turret turret)
        {
            // Any new target clears the mark, so the next Clear is sent again.
            if (turret != null) _cleared.Remove(turret);
        }

        private static void ReportAvoided(string scene)
        {
            // The count covers all scenes since the last report and is reset on any scene unload.
            if (_avoided == 0) return;
            Plugin.Log.LogInfo("FairAI : " + _avoided + " messages réseau « plus de cible » évités (tourelles déjà au repos) jusqu'au déchargement de « " + scene + " ».");
            _avoided = 0;
        }
    }
}
