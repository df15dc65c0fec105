/*
 * Adds three independent Harmony patches, each installed by its own Apply, which returns false
 * when its target method or type cannot be found. The first rewrites the Play() calls inside the
 * meteor Start method so they go through a static wrapper that plays only on an active, enabled
 * source. The second wraps the fox enemy's Update in a finalizer that logs its state and null
 * reference fields at most twice, with the counter reset before each enemy reset, and then
 * rethrows the exception unchanged. The third, after the first StartOfRound.Start, groups the
 * game's item list by display name and logs every name held by two or more items.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// CodeRebirth : un météore décoratif lance son son sur une source audio
    /// désactivée, ce qu’Unity refuse. On remplace cet appel par le même, lancé
    /// seulement si la source est active (décoratifs : aucun effet en jeu).
    /// </summary>
    internal static class MeteorDecorSilentFix
    {
        /// <summary>
        /// Static count of skipped plays. Only the step from 0 to 1 logs, so the message appears
        /// once for the whole session.
        /// </summary>
        private static int _silenced;

        internal static bool Apply(Harmony h)
        {
            // When the type or its Start method is absent, Apply returns false and installs
            // nothing.
            Type meteors = TypeIndex.Find("CodeRebirth.src.Content.Weathers.Meteors");
            MethodInfo start = meteors != null ? AccessTools.Method(meteors, "Start") : null;
            if (start == null) return false;
            h.Patch(start, transpiler: new HarmonyMethod(typeof(MeteorDecorSilentFix), nameof(Transpiler)));
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Chaque AudioSource.Play() de Meteors.Start passe par PlayIfEnabled.
            MethodInfo play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play),
                Type.EmptyTypes);
            MethodInfo safe = AccessTools.Method(typeof(MeteorDecorSilentFix), nameof(PlayIfEnabled));
            int n = 0;
            foreach (CodeInstruction i in instructions)
            {
                // The C# compiler usually emits callvirt for instance calls, so both opcodes are
                // matched against the parameterless AudioSource.Play overload.
                if ((i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call) && i.operand is MethodInfo m && m == play)
                {
                    // The static wrapper takes the AudioSource already on the evaluation stack as
                    // its only argument, so the stack stays balanced. The opcode must become call
                    // because callvirt cannot target a static method.
                    i.opcode = OpCodes.Call;
                    i.operand = safe;
                    n++;
                }
                yield return i;
            }

            // This runs only once Harmony has enumerated every instruction. Any count other than
            // one still keeps every replacement: for example, 2 means both calls were rewritten,
            // and 0 means nothing changed.
            if (n != 1) Plugin.Log.LogWarning("CodeRebirth météores : " + n + " appel(s) de son trouvés dans Meteors.Start (1 attendu) : code du mod changé ?");
        }

        private static void PlayIfEnabled(AudioSource source)
        {
            // Unity's overloaded == also treats a destroyed source as null, so a destroyed source
            // is skipped silently as well.
            if (source == null) return;
            if (source.isActiveAndEnabled) source.Play();
            else if (++_silenced == 1)
                // Décoratifs : aucun effet de jeu, on trace le silence une fois.
                Plugin.Log.LogInfo("CodeRebirth météores : météore décoratif laissé muet comme le veut le mod (son non lancé sur sa source éteinte).");
        }
    }

    /// <summary>
    /// Renard (Kidnapper Fox) : quand Update lève une exception, on note deux
    /// fois au plus par partie son état et ses champs vides, puis on laisse
    /// passer l’exception.
    /// </summary>
    internal static class BushWolfUpdateDiag
    {
        /// <summary>
        /// Counts the diagnostics written since the last enemy reset, capped at two by the
        /// Finalizer.
        /// </summary>
        private static int _logged;

        internal static bool Apply(Harmony h)
        {
            MethodInfo update = AccessTools.Method(typeof(BushWolfEnemy), "Update");
            MethodInfo reset = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.ResetEnemyVariables));
            if (update == null) return false;
            // Priority.Last orders this finalizer after the other finalizers on Update.
            h.Patch(update, finalizer: new HarmonyMethod(typeof(BushWolfUpdateDiag), nameof(Finalizer)) { priority = Priority.Last });
            // If ResetEnemyVariables is not found, the counter never resets, so at most two
            // diagnostics are written per session.
            if (reset != null) h.Patch(reset, prefix: new HarmonyMethod(typeof(BushWolfUpdateDiag), nameof(Clear)));
            return true;
        }

        private static void Clear()
        {
            _logged = 0;
        }

        private static Exception Finalizer(BushWolfEnemy __instance, Exception __exception)
        {
            // With no exception this returns null, and nothing is thrown.
            if (__exception == null || _logged >= 2) return __exception;
            _logged++;
            try
            {
                List<string> nulls = new List<string>();
                // Walks from the runtime type up to, but not including, MonoBehaviour.
                // DeclaredOnly lists each field once, at the level that declares it.
                for (Type t = __instance.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        // Value-type fields can never be null, and strings are left out of the
                        // report.
                        if (f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                        object v = f.GetValue(__instance);
                        // A field holding a destroyed Unity object passes the plain reference
                        // check, but the overloaded == reports it as null, so it is listed too.
                        if (v != null && !(v is UnityEngine.Object uo && uo == null)) continue;
                        nulls.Add(f.Name);
                    }
                // With no StartOfRound instance, "ship leaving" prints as false and living players
                // as -1.
                StartOfRound som = StartOfRound.Instance;
                Plugin.Log.LogWarning("Renard (Kidnapper Fox) : " + __exception.GetType().Name + " dans Update. État " + __instance.currentBehaviourStateIndex
                    + ", mort " + __instance.isEnemyDead + ", propriétaire " + __instance.IsOwner + ", apparu " + __instance.NetworkObject.IsSpawned
                    + ", vaisseau qui part " + (som != null && som.shipIsLeaving) + ", joueurs vivants " + (som != null ? som.livingPlayers : -1)
                    + ". Champs vides : " + (nulls.Count > 0 ? string.Join(", ", nulls) : "aucun") + ". Pile : " + __exception.StackTrace);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Renard : diagnostic impossible (" + e.Message + ")."); }
            // The exception is returned unchanged on both the success path and the caught-failure
            // path, so the game still sees the original error.
            return __exception;
        }
    }

    /// <summary>
    /// Relevé, une fois par séance, des objets de la liste du jeu qui portent
    /// le même nom affiché, avec leur modèle, leur valeur et leur mod d’origine.
    /// </summary>
    internal static class ItemNameDuplicatesDiag
    {
        /// <summary>
        /// A static flag, so only the first StartOfRound.Start of the session scans the list.
        /// </summary>
        private static bool _done;

        internal static bool Apply(Harmony h)
        {
            MethodInfo start = AccessTools.Method(typeof(StartOfRound), "Start");
            if (start == null) return false;
            // Priority.Last orders this postfix after the other postfixes on Start.
            h.Patch(start, postfix: new HarmonyMethod(typeof(ItemNameDuplicatesDiag), nameof(Postfix)) { priority = Priority.Last });
            return true;
        }

        private static void Postfix(StartOfRound __instance)
        {
            if (_done) return; // une fois par séance
            _done = true;
            try
            {
                // Les modèles réseau enregistrés, pour les signaler dans le journal.
                HashSet<GameObject> modelesReseau = new HashSet<GameObject>();
                // The registered network prefabs are gathered only to tag matching item models in
                // the log. Any null manager, config, list or entry is skipped.
                var nm = Unity.Netcode.NetworkManager.Singleton;
                if (nm != null && nm.NetworkConfig != null && nm.NetworkConfig.Prefabs != null)
                    foreach (Unity.Netcode.NetworkPrefabsList pl in nm.NetworkConfig.Prefabs.NetworkPrefabsLists)
                        if (pl != null) foreach (Unity.Netcode.NetworkPrefab p in pl.PrefabList)
                                if (p != null && p.Prefab != null) modelesReseau.Add(p.Prefab);

                // Keys are trimmed and compared ignoring case, so "Key" and " key" fall into one
                // group.
                Dictionary<string, List<Item>> parNom = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
                foreach (Item it in __instance.allItemsList.itemsList)
                {
                    if (it == null || string.IsNullOrEmpty(it.itemName)) continue;
                    if (!parNom.TryGetValue(it.itemName.Trim(), out List<Item> liste)) parNom[it.itemName.Trim()] = liste = new List<Item>();
                    liste.Add(it);
                }

                int groupes = 0;
                foreach (KeyValuePair<string, List<Item>> kv in parNom)
                {
                    // Names held by a single item are skipped, so the group count covers only
                    // duplicated names.
                    if (kv.Value.Count < 2) continue;
                    groupes++;
                    List<string> lignes = new List<string>();
                    foreach (Item it in kv.Value)
                        lignes.Add("« " + it.name + " » (modèle " + (it.spawnPrefab != null ? it.spawnPrefab.name : "aucun")
                            + (it.spawnPrefab != null && modelesReseau.Contains(it.spawnPrefab) ? ", du jeu de base" : "") + ", " + it.creditsWorth + " $" + (it.isScrap ? ", butin" : "")
                            + ", mod " + NetDiag.ModOf(it.spawnPrefab) + ")");
                    Plugin.Log.LogInfo("Objets au même nom « " + kv.Key + " » : " + string.Join(" ; ", lignes) + ".");
                }
                // This total is the raw list length, including any null or unnamed entries that
                // were skipped.
                Plugin.Log.LogInfo("Objets au même nom : " + groupes + " nom(s) en double dans la liste des objets du jeu (" + __instance.allItemsList.itemsList.Count + " objets).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Objets au même nom : relevé impossible (" + e.Message + ")."); }
        }
    }
}
