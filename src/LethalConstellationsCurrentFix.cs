using System;
using System.Collections;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace PeldaRex;

/// <summary>
/// LethalConstellations garde son secteur courant dans <c>Collections.CurrentConstellation</c>.
///
/// S'il est encore vide à l'entrée de <c>SaveManager.InitCurrent</c>, le correctif le pose : le secteur sauvegardé (<c>LethalConstellations_Current</c> dans la sauvegarde), s'il figure parmi <c>Collections.ConstellationStuff</c>, avec <c>LevelStuff.AdjustToNewConstellation</c> ; sinon <c>LevelStuff.DefaultConstellation()</c>.
/// </summary>
internal static class LethalConstellationsCurrentFix
{
    private static Type _col, _lvl, _map;

    internal static bool Apply(Harmony h)
    {
        var type = TypeIndex.Find("LethalConstellations.PluginCore.SaveManager");
        _col = TypeIndex.Find("LethalConstellations.PluginCore.Collections");
        _lvl = TypeIndex.Find("LethalConstellations.PluginCore.LevelStuff");
        _map = TypeIndex.Find("LethalConstellations.PluginCore.ClassMapper");
        var cible = type != null ? AccessTools.Method(type, "InitCurrent") : null;
        if (cible == null || _col == null || _lvl == null || _map == null)
            return false;
        h.Patch(cible, prefix: new HarmonyMethod(typeof(LethalConstellationsCurrentFix), nameof(Prefix)));
        return true;
    }

    private static void Prefix()
    {
        try
        {
            var courant = AccessTools.Field(_col, "CurrentConstellation");
            // Any non-empty current sector, whatever its source, leaves everything untouched.
            if (!string.IsNullOrEmpty(courant.GetValue(null) as string))
                return;
            // A null GameNetworkManager.Instance throws here and ends in the catch below.
            string nomSauvegarde = GameNetworkManager.Instance.currentSaveFileName;
            // A missing key gives an empty string, which leads to the default sector.
            string sauve = ES3.KeyExists("LethalConstellations_Current", nomSauvegarde) ? ES3.Load<string>("LethalConstellations_Current", nomSauvegarde) : "";
            // Le secteur sauvegardé est cherché par son titre, sans tenir compte de la casse, parmi les secteurs connus.
            object cm = null;
            // consName is compared ignoring case, and the first match wins.
            if (!string.IsNullOrEmpty(sauve) && AccessTools.Field(_col, "ConstellationStuff").GetValue(null) is IList stuff)
                foreach (var e in stuff)
                    if (string.Equals(Traverse.Create(e).Field("consName").GetValue() as string, sauve, StringComparison.OrdinalIgnoreCase))
                    {
                        cm = e;
                        break;
                    }
            string planete = StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName : "?";
            if (cm != null)
            {
                // The moon name is resolved before any field is written.
                var nomLune = ExtendedLevelName();
                // The saved string is stored as it was saved, not with the casing of the matching
                // consName.
                courant.SetValue(null, sauve);
                AccessTools.Field(_col, "CurrentConstellationCM").SetValue(null, cm);
                // AdjustToNewConstellation receives the moon name first, then the sector name.
                AccessTools.Method(_lvl, "AdjustToNewConstellation").Invoke(null, new object[] { nomLune, sauve });
                Plugin.Log.LogInfo($"LethalConstellations : secteur sauvegardé « {sauve} » posé chez l'hôte au chargement ({planete}) ; avant : vide jusqu'au premier vol.");
            }
            else
            {
                AccessTools.Method(_lvl, "DefaultConstellation").Invoke(null, null);
                // This reads the current sector after DefaultConstellation has set it.
                Plugin.Log.LogInfo($"LethalConstellations : pas de secteur sauvegardé utilisable (« {sauve} ») : secteur par défaut du mod posé (« {courant.GetValue(null)} », {planete}).");
            }
        }
        catch (Exception e)
        {
            // Ne doit jamais empêcher le jeu de tourner : InitCurrent suivra normalement.
            Plugin.Log.LogWarning($"LethalConstellations : secteur du chargement pas posé ({e.GetType().Name} : {e.Message}).");
        }
    }

    /// <summary>
    /// Le nom sans numéro de la lune courante selon LethalLevelLoader (<c>LevelManager.CurrentExtendedLevel.NumberlessPlanetName</c>) ; « Gordion » à défaut.
    /// </summary>
    private static string ExtendedLevelName()
    {
        var levelManager = TypeIndex.Find("LethalLevelLoader.LevelManager");
        // Traverse on a Type reads the static CurrentExtendedLevel property.
        var extended = levelManager != null ? Traverse.Create(levelManager).Property("CurrentExtendedLevel").GetValue() : null;
        string nomSansNumero = extended != null ? Traverse.Create(extended).Property("NumberlessPlanetName").GetValue() as string : null;
        // The result is "Gordion" when LethalLevelLoader, its current level or the name is missing
        // or empty.
        return string.IsNullOrEmpty(nomSansNumero) ? "Gordion" : nomSansNumero;
    }
}
