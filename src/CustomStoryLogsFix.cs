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
        private static FieldInfo _logs;     // CustomStoryLogs.logs (static, int -> log)
        private static FieldInfo _unlocked; // CustomStoryLogs.unlockedLogs (static, ids)

        internal static bool Apply(Harmony h)
        {
            Type mod = TypeIndex.Find("CustomStoryLogs.CustomStoryLogs");
            MethodInfo unlock = mod == null ? null : AccessTools.Method(mod, "UnlockStoryLogOnServer");
            _logs = mod == null ? null : AccessTools.Field(mod, "logs");
            _unlocked = mod == null ? null : AccessTools.Field(mod, "unlockedLogs");
            if (unlock == null || _logs == null || _unlocked == null)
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
                if (!((IDictionary)_logs.GetValue(null)).Contains(__0))
                {
                    if (Told.Add(__0))
                    {
                        Plugin.Log.LogInfo("CustomStoryLogs : un document demande le journal n° " + __0 + ", qui n'existe pas (documents de Musema) : demande ignorée.");
                    }
                    return false;
                }
                // Already unlocked by another player's report: not added a second time.
                return !((IList)_unlocked.GetValue(null)).Contains(__0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CustomStoryLogs : vérification du journal " + __0 + " impossible (" + e.Message + ").");
                return true;
            }
        }
    }
}
