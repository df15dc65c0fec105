/*
 * A postfix on BeginDay logs how many outside nodes the storm received, and a prefix on
 * LightningStrikeRandom inspects the storm's private node array before each random strike. When a
 * replacement is needed, a tag search runs first and RoundManager.outsideAINodes is the fallback.
 * The prefix returns false to skip the original strike only when both give nothing.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

// Les éclairs au hasard de l'orage visent un nœud de la liste des nœuds dehors.
// Si cette liste est vide ou contient des nœuds détruits, elle est remplacée par les nœuds encore en vie sur la scène ;
// s'il n'y en a aucun, l'éclair au hasard est sauté au lieu de lever une erreur.
internal static class StormyNodesFix
{
    private static FieldInfo _nodes;          // StormyWeather.outsideNodes
    /// <summary>
    /// Stores the level name, or the level name plus "|perime" for the destroyed-node case, so each
    /// case logs once until the level or case changes.
    /// </summary>
    private static string _warnedLevel;       // une info/avertissement par lune

    internal static bool Apply(Harmony h)
    {
        _nodes = AccessTools.Field(typeof(StormyWeather), "outsideNodes");
        MethodInfo begin = AccessTools.Method(typeof(StormyWeather), "BeginDay");
        MethodInfo strike = AccessTools.Method(typeof(StormyWeather), "LightningStrikeRandom");
        if (_nodes == null || begin == null || strike == null) return false;
        h.Patch(begin, postfix: new HarmonyMethod(typeof(StormyNodesFix), nameof(BeginPostfix)));
        h.Patch(strike, prefix: new HarmonyMethod(typeof(StormyNodesFix), nameof(StrikePrefix)));
        return true;
    }

    private static string Level() =>
        StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName : "?";

    private static void BeginPostfix(StormyWeather __instance)
    {
        GameObject[] arr = _nodes.GetValue(__instance) as GameObject[];
        Plugin.Log.LogInfo("Orage sur « " + Level() + " » : " + (arr == null ? "aucun tableau" : arr.Length + " nœud(s) dehors") + " pour placer les éclairs.");
    }

    /// <summary>
    /// FindGameObjectsWithTag returns only active objects; both sources are sorted by x + z, so a
    /// node at (3, 0, 4) keys 7 and sorts before one at (5, 0, 4).
    /// </summary>
    private static GameObject[] Search() =>
        GameObject.FindGameObjectsWithTag("OutsideAINode").Where(g => g != null).OrderBy(g => g.transform.position.x + g.transform.position.z).ToArray();

    private static bool StrikePrefix(StormyWeather __instance)
    {
        GameObject[] arr = _nodes.GetValue(__instance) as GameObject[];
        bool destroyed = arr != null && arr.Any(g => g == null);
        // A null array also goes straight to the original; only an empty array or one with a
        // destroyed node is replaced.
        if (arr == null || (arr.Length != 0 && !destroyed)) return true; // cas d'usage normal, pas de surcharge
        GameObject[] fresh = Search();
        string src = "nouvelle recherche";
        if (fresh.Length == 0 && RoundManager.Instance != null && RoundManager.Instance.outsideAINodes != null)
        {
            fresh = RoundManager.Instance.outsideAINodes.Where(g => g != null).OrderBy(g => g.transform.position.x + g.transform.position.z).ToArray();
            src = "nœuds dehors du RoundManager";
        }
        if (fresh.Length > 0)
        {
            // The fresh array stays in the field for later strikes, so no new search runs while
            // its nodes are alive.
            _nodes.SetValue(__instance, fresh);
            if (destroyed) Plugin.Log.LogInfo("Orage sur « " + Level() + " » : nœuds détruits remplacés par " + fresh.Length + " nœud(s) actuels.");
            else Plugin.Log.LogWarning("Orage sur « " + Level() + " » : aucun nœud dehors au début de l'orage ; " + fresh.Length + " trouvé(s) (" + src +
                                       "), les éclairs reprennent (avant : erreur à chaque image et plus d'éclairs de la journée).");
            return true;
        }
        if (destroyed)
        {
            string staleKey = Level() + "|perime";
            if (_warnedLevel != staleKey) { _warnedLevel = staleKey; Plugin.Log.LogInfo("Orage sur « " + Level() + " » : lune déchargée (nœuds détruits, aucun nouveau) : pas d'éclair au hasard."); }
            return false;
        }
        // The key here is the bare level name, distinct from the "|perime" key, so alternating
        // between the two cases logs each again.
        if (_warnedLevel != Level()) { _warnedLevel = Level(); Plugin.Log.LogWarning("Orage sur « " + Level() + " » : la lune n'a aucun nœud dehors ; pas d'éclair au hasard (aucun endroit prévu), les éclairs sur les objets en métal continuent."); }
        return false;
    }
}
