using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    // DawnLib : chez un joueur qui a rejoint la partie d'un autre (pas l'hôte), l'écriture d'un
    // PersistentDataContainer dans l'un de SES fichiers de sauvegarde DawnLib (ContractLCSaveFileN,
    // SaveLCSaveFileN) est sautée : le fichier reste tel quel. Les mods qui y écrivaient pendant la
    // partie rejointe écrasaient la sauvegarde du joueur avec l'état de l'hôte (ShipWindows effaçait
    // ainsi les fenêtres achetées). Hôte, menu et solo ne sont pas touchés.
    internal static class DawnClientSaveGuard
    {
        private static readonly Regex DawnSaveFile = new Regex(@"^(Contract|Save)LCSaveFile\d+", RegexOptions.IgnoreCase);
        // One line per file name and session; later blocks of the same file are only counted.
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static FieldInfo _path; // PersistentDataContainer._filePath
        private static int _blocked;

        internal static bool Apply(Harmony h)
        {
            Type pdc = TypeIndex.Find("Dawn.PersistentDataContainer");
            MethodInfo save = pdc == null ? null : AccessTools.Method(pdc, "SaveAsync");
            _path = pdc == null ? null : AccessTools.Field(pdc, "_filePath");
            if (save == null || _path == null)
            {
                return false;
            }
            // Default priority runs before DawnSaveMainThreadFix's prefix (priority 200), which
            // then sees __runOriginal false and leaves the completed task in place.
            h.Patch(save, prefix: new HarmonyMethod(typeof(DawnClientSaveGuard), nameof(Prefix)));
            return true;
        }

        private static bool IsJoinedClient
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                // The host is both client and server: only a pure client is guarded.
                return nm != null && nm.IsClient && !nm.IsServer;
            }
        }

        private static bool Prefix(object __instance, ref Task __result)
        {
            try
            {
                if (!IsJoinedClient)
                {
                    return true;
                }
                string file = Path.GetFileName((string)_path.GetValue(__instance));
                if (!DawnSaveFile.IsMatch(file))
                {
                    return true;
                }
                _blocked++;
                if (Reported.Add(file))
                {
                    Plugin.Log.LogInfo("Sauvegarde DawnLib : écriture dans « " + file + " » bloquée chez un joueur qui a rejoint la partie (c'est SA sauvegarde, pas celle de l'hôte) ; le fichier n'est pas modifié (" + _blocked + " en tout).");
                }
                // The caller awaits a finished task, as after a save that went through.
                __result = Task.CompletedTask;
                return false;
            }
            catch (Exception e)
            {
                // The guard never stops a save on its own failure.
                Plugin.Log.LogWarning("Sauvegarde DawnLib : vérification d'une écriture côté joueur impossible (" + e.Message + ").");
                return true;
            }
        }
    }
}
