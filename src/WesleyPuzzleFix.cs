using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// WesleysInteriorTools : l'initialisation des énigmes (mélange des réponses,
    /// codes tirés au sort) était envoyée par tout joueur — un non-hôte
    /// relançait ainsi un ServerRpc refusé (« Only the owner… »).
    ///
    /// Seuls les ServerRpc d'INITIALISATION n'ont plus effet chez un pair non-hôte ;
    /// les autres méthodes restent exécutées chez tous les joueurs.
    /// Patch dynamique : aucune référence au type du mod.
    /// </summary>
    internal static class WesleyPuzzleFix
    {
        /// <summary>
        /// Tirages réservés à l'hôte qui ne commencent pas par « Initialise ».
        /// </summary>
        static readonly string[] HostDraws =
        {
            "StarsPuzzleObjective.SetStarValuesServerRpc",
            "SymbolCodeMatcher.SetCodeSymbolsServerRpc",
            "CodepadController.GetCodeServerRpc",
            "AutopsyObjective.SetupAutopsyValuesServerRpc",
            "MaskStatueManager.SetMaskValueServerRpc",
            "MaskStatue.PickRandomStatueValuesServerRpc",
            "ElevatorSnatcher.PickAttackServerRpc",
        };

        internal static bool Apply(Harmony h)
        {
            // This type only locates the mod's assembly. Every type in it is scanned.
            Type t = TypeIndex.Find("WesleysInteriorTools.Features.CrossButtonPuzzleController");
            if (t == null) return false;

            Type[] types;
            // On a partial load, e.Types holds null for types that failed, hence the null check
            // below.
            try { types = t.Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }

            int n = 0;
            List<string> names = new List<string>();
            foreach (Type tp in types)
            {
                if (tp == null || tp.Namespace != "WesleysInteriorTools.Features") continue;
                if (!typeof(NetworkBehaviour).IsAssignableFrom(tp)) continue;
                // DeclaredOnly keeps an inherited method from being patched again through each
                // subclass.
                MethodInfo[] ms = tp.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int i = 0; i < ms.Length; i++)
                {
                    MethodInfo m = ms[i];
                    // Name rule: Initialise...ServerRpc with no parameters. HostDraws covers draws
                    // outside this pattern, matched as "Type.Method" with any parameter count.
                    bool byName = m.Name.StartsWith("Initialise", StringComparison.Ordinal)
                        && m.Name.EndsWith("ServerRpc", StringComparison.Ordinal)
                        && m.GetParameters().Length == 0;
                    bool byList = Array.IndexOf(HostDraws, tp.Name + "." + m.Name) >= 0;
                    // Abstract methods have no body to patch.
                    if ((!byName && !byList) || m.IsAbstract) continue;
                    h.Patch(m, prefix: new HarmonyMethod(typeof(WesleyPuzzleFix), "Prefix"));
                    names.Add(tp.Name + "." + m.Name);
                    n++;
                }
            }
            if (n == 0) return false;

            Plugin.Log.LogInfo("WesleysInteriorTools : " + n
                + " initialisation(s) d'énigme réservées à l'hôte (" + String.Join(", ", names.ToArray()) + ").");
            return true;
        }

        static int _skipped;
        static bool _logged;

        static bool Prefix()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Offline, on the host or on the server, the original runs. Only a listening client
            // has the body skipped.
            if (nm == null || !nm.IsListening || nm.IsServer) return true;
            _skipped++;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("WesleysInteriorTools : énigme initialisée par l'hôte seulement ; ce joueur ne fait plus l'appel refusé (« Only the owner… »). Message affiché une seule fois.");
            }
            return false;
        }
    }
}
