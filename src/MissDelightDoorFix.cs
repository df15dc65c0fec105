/*
 * Holds two unrelated groups of Harmony patches. The first runs before a door-lock trigger's
 * OnTriggerStay and skips it when the collider is null or has no parent transform. The second
 * keeps RoundManager's lists free of destroyed objects. The start-of-day wait coroutine is wrapped
 * so it stops once the ship phase begins. turnOnLights is wrapped to prune AI nodes once and light
 * animators before every step, and each scene unload prunes lights, animators and enemy vents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeldaRex;

internal static class MissDelightDoorFix
{
    internal static bool Apply(Harmony h)
    {
        Type t = TypeIndex.Find("LethalPlaytime.DoorLockMissDelight");
        MethodInfo m = t != null ? AccessTools.Method(t, "OnTriggerStay") : null;
        if (m == null) return false;
        h.Patch(m, prefix: new HarmonyMethod(typeof(MissDelightDoorFix), nameof(Prefix)));
        return true;
    }

    private static readonly HashSet<string> _seen = new HashSet<string>();

    /// <summary>
    /// __1 binds by position to the patched method's second parameter; returning false skips the
    /// original call.
    /// </summary>
    private static bool Prefix(Collider __1)
    {
        if (__1 != null && __1.transform.parent != null) return true; // cas normal : le collider a un parent
        string who = __1 != null ? __1.gameObject.name : "(aucun)";
        // Logging stops at 30 distinct names; Add returns false for a repeat and is not even
        // reached past the cap.
        if (_seen.Count < 30 && _seen.Add(who)) Plugin.Log.LogInfo("Portes de Miss Delight (LethalPlaytime) : objet sans parent dans une porte ignoré : « " + who + " » (avant : erreur à chaque pas physique).");
        return false;
    }
}

// Lumières : (1) avant et pendant l'allumage (turnOnLights), retrait des lampes et points de passage détruits ;
// (2) arrêt de l'allumage du début de journée une fois le vaisseau reparti ;
// (3) nettoyage des listes de lampes et de bouches d'aération quand une scène se décharge.
internal static class PoweredLightsFix
{
    /// <summary>
    /// Static, so each message appears at most once for the whole process, not once per round.
    /// </summary>
    private static bool _loggedTurn, _loggedNodes;

    internal static bool Apply(Harmony h)
    {
        MethodInfo m = AccessTools.Method(typeof(RoundManager), "waitForMainEntranceTeleportToSpawn");
        if (m == null || AccessTools.Field(typeof(RoundManager), "allPoweredLightsAnimators") == null) return false;
        h.Patch(m, postfix: new HarmonyMethod(typeof(PoweredLightsFix), nameof(WrapPostfix)));
        MethodInfo turnOn = AccessTools.Method(typeof(RoundManager), "turnOnLights", new[] { typeof(bool) });
        if (turnOn != null) h.Patch(turnOn, postfix: new HarmonyMethod(typeof(PoweredLightsFix), nameof(TurnOnPostfix)));
        // Subscribed only when Apply succeeds; the handler then runs for every scene unloaded,
        // whatever its name.
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        return true;
    }

    private static void TurnOnPostfix(ref IEnumerator __result)
    {
        if (__result != null) __result = Nettoyer(__result);
    }

    /// <summary>
    /// Unity's == null also matches destroyed objects, so the Where filters drop them. Enemies are
    /// scanned only if the round lists lost nodes: for example, 2 destroyed inside and 1 outside
    /// gives n = 3, and each spawned enemy holding a destroyed node gets its allAINodes rebuilt.
    /// </summary>
    private static void NettoyerPoints()
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null) return;
        int n = 0;
        // Any runs first so an array with no destroyed node keeps the same instance.
        if (rm.insideAINodes != null && rm.insideAINodes.Any(x => x == null))
        { int avant = rm.insideAINodes.Length; rm.insideAINodes = rm.insideAINodes.Where(x => x != null).ToArray(); n += avant - rm.insideAINodes.Length; }
        if (rm.outsideAINodes != null && rm.outsideAINodes.Any(x => x == null))
        { int avant = rm.outsideAINodes.Length; rm.outsideAINodes = rm.outsideAINodes.Where(x => x != null).ToArray(); n += avant - rm.outsideAINodes.Length; }
        if (n == 0) return;
        int monstres = 0;
        foreach (EnemyAI e in rm.SpawnedEnemies)
        {
            if (e == null || e.allAINodes == null) continue;
            if (e.allAINodes.Any(x => x == null))
            {
                e.allAINodes = e.allAINodes.Where(x => x != null).ToArray();
                // recherche déjà démarrée : ses nœuds restants sont aussi nettoyés
                if (e.currentSearch != null && e.currentSearch.unsearchedNodes != null)
                    e.currentSearch.unsearchedNodes.RemoveAll(x => x == null);
                monstres++;
            }
        }
        if (!_loggedNodes)
        {
            _loggedNodes = true;
            Plugin.Log.LogInfo("Points de passage : " + n + " point(s) détruit(s) pendant la génération retiré(s) (liste du jeu et " + monstres +
                               " monstre(s) déjà né(s)) ; avant : recherche d'un monstre arrêtée sur une erreur (CurrentSearchCoroutine). Message affiché une fois.");
        }
    }

    private static void OnSceneUnloaded(UnityEngine.SceneManagement.Scene scene)
    {
        try
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null) return;
            // RemoveAll returns the number removed, so na + nl is the count logged.
            int na = rm.allPoweredLightsAnimators != null ? rm.allPoweredLightsAnimators.RemoveAll(x => x == null) : 0;
            int nl = rm.allPoweredLights != null ? rm.allPoweredLights.RemoveAll(x => x == null) : 0;
            if (na + nl > 0) Plugin.Log.LogInfo("Lumières : " + na + " lampe(s) détruite(s) retirée(s) de la liste au déchargement de « " + scene.name + " ».");
            if (rm.allEnemyVents != null && rm.allEnemyVents.Any(x => x == null))
            {
                int avant = rm.allEnemyVents.Length;
                rm.allEnemyVents = rm.allEnemyVents.Where(x => x != null).ToArray();
                Plugin.Log.LogInfo("Bouches d’aération : " + (avant - rm.allEnemyVents.Length) + " bouche(s) détruite(s) retirée(s) de la liste au déchargement de « " + scene.name + " » (avant : erreur d’un monstre qui en cherchait une, B-347).");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Lumières : nettoyage de la liste impossible (" + e.Message + ")."); }
    }

    /// <summary>
    /// The stop check runs before every step; once inShipPhase is true, the wrapper logs through
    /// the callback and stays stopped through Done.
    /// </summary>
    private static void WrapPostfix(ref IEnumerator __result)
    {
        if (__result == null) return;
        __result = new StoppableRoutine(__result, () => StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase, () =>
            Plugin.Log.LogInfo("Lumières : allumage du début de journée annulé, le vaisseau est déjà reparti (avant : lampes de la lune quittée allumées en orbite, erreurs turnOnLights)."));
    }

    // Nettoie les points de passage, puis à chaque étape de l'allumage retire les lampes détruites ; un plantage de l'allumage l'arrête proprement.
    private static IEnumerator Nettoyer(IEnumerator inner)
    {
        // Iterator bodies are deferred, so node pruning runs on the first MoveNext, not when
        // turnOnLights returns.
        try { PoweredLightsFix.NettoyerPoints(); }
        catch (Exception e) { Plugin.Log.LogWarning("Points de passage : nettoyage impossible (" + e.Message + ")."); }
        while (true)
        {
            RoundManager rm = RoundManager.Instance;
            // Pruned before every inner step, so lights destroyed between steps are dropped too;
            // the count is logged only the first time any are found.
            int n = (rm != null && rm.allPoweredLightsAnimators != null) ? rm.allPoweredLightsAnimators.RemoveAll(x => x == null) : 0;
            if (n > 0 && !_loggedTurn)
            {
                _loggedTurn = true;
                Plugin.Log.LogInfo("Lumières : " + n + " lampe(s) détruite(s) pendant la génération retirée(s) avant l'allumage (avant : allumage arrêté à la première, les suivantes restaient éteintes, erreur turnOnLights). Message affiché une fois.");
            }
            bool next;
            // C# forbids yield return inside a try with a catch, so only MoveNext is guarded; an
            // exception ends this coroutine instead of reaching its runner.
            try { next = inner.MoveNext(); }
            catch (Exception e) { Plugin.Log.LogWarning("Lumières : allumage interrompu (" + e.Message + ")."); yield break; }
            if (!next) yield break;
            yield return inner.Current;
        }
    }
}
