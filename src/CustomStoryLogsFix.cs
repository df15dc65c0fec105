using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // CustomStoryLogs (hôte) : UnlockStoryLogOnServer passe une fois par joueur qui signale un
    // document ramassé. Il cherchait le journal sans vérifier qu'il existe (les documents de Musema
    // demandent des journaux jamais enregistrés : KeyNotFoundException) et l'ajoutait à chaque fois à
    // la liste des débloqués. Un journal inconnu est ignoré avec une ligne d'information, et un
    // journal déjà débloqué n'est pas ajouté de nouveau.
    internal static class CustomStoryLogsFix
    {
        private static readonly HashSet<int> Told = new HashSet<int>();
        private static FieldInfo _logs;     // static IDictionary (int -> log data)
        private static FieldInfo _unlocked; // static IList of int

        internal static bool Apply(Harmony h)
        {
            Type mod = TypeIndex.Find("CustomStoryLogs.CustomStoryLogs");
            MethodInfo unlock = mod == null ? null : AccessTools.Method(mod, "UnlockStoryLogOnServer", new[] { typeof(int) });
            _logs = mod == null ? null : AccessTools.Field(mod, "logs");
            _unlocked = mod == null ? null : AccessTools.Field(mod, "unlockedLogs");
            if (unlock == null || _logs == null || !_logs.IsStatic || !typeof(IDictionary).IsAssignableFrom(_logs.FieldType)
                || _unlocked == null || !_unlocked.IsStatic || !typeof(IList).IsAssignableFrom(_unlocked.FieldType))
            {
                return false;
            }
            h.Patch(unlock, prefix: new HarmonyMethod(typeof(CustomStoryLogsFix), nameof(Prefix)));
            return true;
        }

        // false = the request is ignored.
        private static bool Prefix(int __0)
        {
            try
            {
                if (!Plugin.IsHost)
                {
                    return true;
                }
                IDictionary logs = _logs.GetValue(null) as IDictionary;
                if (logs != null && !logs.Contains(__0))
                {
                    if (Told.Add(__0))
                    {
                        Plugin.Log.LogInfo("CustomStoryLogs : un document demande le journal n° " + __0 + ", qui n'existe pas (documents de Musema) : demande ignorée.");
                    }
                    return false;
                }
                IList unlocked = _unlocked.GetValue(null) as IList;
                // Already unlocked by another player's report: not added a second time.
                return unlocked == null || !unlocked.Contains(__0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CustomStoryLogs : vérification du journal " + __0 + " impossible (" + e.Message + ").");
                return true;
            }
        }
    }
}
