using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    // LethalPerformance diffère les écritures ES3 (ES3SaverTask.ScheduleSaveFor). Chez un
    // joueur qui a rejoint une partie (pas l'hôte), une écriture programmée dans un fichier
    // LCSaveFileN est bloquée : le fichier est retiré du cache d'ES3File et l'écriture
    // d'origine n'a pas lieu. La première fois pour chaque origine, le mod responsable est
    // signalé avec la pile d'appels.
    internal static class ClientSaveGuard
    {
        private static readonly Regex SaveFile = new Regex(@"LCSaveFile\d+", RegexOptions.IgnoreCase);
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static FieldInfo _cachedFiles;
        private static int _blocked;

        internal static bool Apply(Harmony h)
        {
            Type saver = TypeIndex.Find("LethalPerformance.Utilities.ES3SaverTask");
            Type es3File = TypeIndex.Find("ES3File");
            MethodInfo schedule = saver == null || es3File == null ? null
                : AccessTools.Method(saver, "ScheduleSaveFor", new Type[] { es3File });
            _cachedFiles = es3File == null ? null : AccessTools.Field(es3File, "cachedFiles");
            if (schedule == null || _cachedFiles == null || !_cachedFiles.IsStatic)
                return false;
            h.Patch(schedule, prefix: new HarmonyMethod(typeof(ClientSaveGuard), nameof(SchedulePrefix)));
            return true;
        }

        private static bool IsJoinedClient
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                // The host is both client and server, so only a pure client is blocked. Without a
                // NetworkManager, every write goes through.
                return nm != null && nm.IsClient && !nm.IsServer;
            }
        }

        // retrouve le nom du fichier dans le cache d'ES3File ; un fichier de sauvegarde chez un
        // joueur est retiré du cache et l'écriture est annulée
        private static bool SchedulePrefix(object __0)
        {
            try
            {
                if (__0 == null || !IsJoinedClient)
                    return true;

                IDictionary cache = _cachedFiles.GetValue(null) as IDictionary;
                if (cache == null)
                    return true;

                string nom = null;
                // The file name is recovered by finding the cache entry whose value is this exact
                // ES3File object.
                foreach (DictionaryEntry entree in cache)
                {
                    if (entree.Value == __0)
                    {
                        nom = entree.Key as string;
                        break;
                    }
                }
                // The pattern can match anywhere in the name, case-insensitively, for example
                // "lcsavefile3". Writes to any other file go through.
                if (nom == null || !SaveFile.IsMatch(nom))
                    return true;

                // The cached entry is dropped together with the skipped write.
                cache.Remove(nom);
                _blocked++;

                string origine = FindOrigin(out string piste);
                // The warning with the stack is shown only once per origin; later blocks from the
                // same origin log an info line with the running total.
                if (Reported.Add(origine))
                    Plugin.Log.LogWarning("Sauvegarde : un mod a voulu écrire dans « " + nom
                        + " » chez un joueur (pas l'hôte) : écriture bloquée, le fichier n'est pas modifié. Origine : "
                        + origine + ".\n" + piste);
                else
                    Plugin.Log.LogInfo("Sauvegarde : écriture dans « " + nom + " » chez un joueur bloquée ("
                        + _blocked + " en tout).");
                return false;
            }
            catch (Exception e)
            {
                // le préfixe ne doit jamais empêcher l'écriture d'origine
                Plugin.Log.LogWarning("Sauvegarde : vérification d'une écriture côté joueur impossible (" + e.Message + ").");
            }
            return true;
        }

        // première trame hors d'ES3, de LethalPerformance, de Harmony, de ce mod et de System ;
        // les 12 premières trames de la pile accompagnent l'avertissement
        private static string FindOrigin(out string stack)
        {
            // The first two frames are skipped, which are this method and SchedulePrefix.
            // GetFrames can return null, which is treated as an empty stack.
            StackFrame[] frames = new StackTrace(2, false).GetFrames();
            if (frames == null)
                frames = new StackFrame[0];
            StringBuilder pile = new StringBuilder();
            string resultat = null;
            int n = 0;
            foreach (StackFrame f in frames)
            {
                MethodBase m = f.GetMethod();
                if (m == null)
                    continue;
                string type = m.DeclaringType != null ? m.DeclaringType.FullName : "?";
                string nom = type + "." + m.Name;
                // The first 12 frames that have a method are always listed, whether or not they
                // are filtered out as an origin.
                if (n < 12)
                {
                    pile.Append("    ").Append(nom).Append('\n');
                    n++;
                }
                // The origin is the first frame outside ES3, LethalPerformance, Harmony, this mod
                // and System, with Harmony trampolines excluded by name. If every frame is
                // excluded, the origin is "inconnue".
                if (resultat == null && !type.StartsWith("ES3") && !type.StartsWith("LethalPerformance")
                    && !type.StartsWith("HarmonyLib") && !type.StartsWith("PeldaRex")
                    && !type.StartsWith("System") && nom.IndexOf("Trampoline") < 0)
                    resultat = nom;
            }
            stack = pile.ToString().TrimEnd();
            return resultat ?? "inconnue";
        }
    }
}
