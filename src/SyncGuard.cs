/*
 * Keeps a client's scene synchronization going at join time when one object's behaviour data is
 * read with the wrong length. Apply uses a transpiler on NetworkObject.AddSceneObject to replace
 * its single SynchronizeNetworkBehaviours call with SafeSync. The same transpiler injects code
 * that records the object's id and hash in static fields. SafeSync forwards to the original method
 * through a cached delegate. When reading, it compares the final reader position with the end
 * announced by a 2-byte length header; on a mismatch or an exception it seeks to that end and
 * calls Report. A prefix and a finalizer on SceneEventData.SynchronizeSceneNetworkObjects reset
 * the counters and log a summary of each join.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;

namespace PeldaRex
{
    /// <summary>
    /// Tolérance des synchros à l'arrivée mal taillées.
    ///
    /// Dans NetworkObject.AddSceneObject, l'appel à SynchronizeNetworkBehaviours est remplacé par SafeSync. Avant la
    /// lecture, la longueur d'entête (2 octets) donne la position attendue de la fin des données de l'objet. Si la
    /// lecture plante ou s'arrête ailleurs, le lecteur est replacé sur cette fin et l'objet est signalé : le reste de
    /// l'arrivée continue au lieu de s'arrêter.
    /// </summary>
    internal static class SyncGuard
    {
        /// <summary>
        /// Members read by reflection. childGetter and varsField may be null, in which case
        /// Describe only gives shorter descriptions.
        /// </summary>
        private static MethodInfo syncDefinition;
        private static MethodInfo childGetter;
        private static FieldInfo varsField;
        /// <summary>
        /// The transpiler counts the calls it rewrites, and Apply accepts exactly one. readerType
        /// is the generic argument taken from that call.
        /// </summary>
        private static int replaced;
        private static Type readerType;
        private static FieldInfo idField, hashField;
        /// <summary>
        /// Written by the injected instructions at the start of each AddSceneObject call, when both
        /// SceneObject fields were found, so Report can name the object being added.
        /// </summary>
        public static ulong currentId;
        public static uint currentHash;

        public static bool Apply(Harmony harmony)
        {
            var add = AccessTools.Method(typeof(NetworkObject), "AddSceneObject");
            syncDefinition = AccessTools.Method(typeof(NetworkObject), "SynchronizeNetworkBehaviours");
            childGetter = AccessTools.PropertyGetter(typeof(NetworkObject), "ChildNetworkBehaviours");
            varsField = AccessTools.Field(typeof(NetworkBehaviour), "NetworkVariableFields");
            // The method must be an open generic definition so it can be closed over the reader
            // type found in the instructions.
            if (add == null || syncDefinition == null || !syncDefinition.IsGenericMethodDefinition) return false;
            var sceneObject = AccessTools.Inner(typeof(NetworkObject), "SceneObject");
            idField = sceneObject != null ? AccessTools.Field(sceneObject, "NetworkObjectId") : null;
            hashField = sceneObject != null ? AccessTools.Field(sceneObject, "Hash") : null;
            replaced = 0;
            readerType = null;
            harmony.Patch(add, transpiler: new HarmonyMethod(typeof(SyncGuard), nameof(Transpiler)));
            // Apply returns false unless exactly one call was rewritten and its reader type was
            // recorded.
            if (replaced != 1 || readerType == null) return false;
            // préparer la trampoline bien avant la première synchro
            Delegate.CreateDelegate(typeof(SyncCall<>).MakeGenericType(readerType), null,
                syncDefinition.MakeGenericMethod(readerType));
            // The counters are scoped to one SynchronizeSceneNetworkObjects run. Without that
            // method, SafeSync still repairs, but received and repaired are never reset or
            // summarised.
            var eventType = TypeIndex.Find("Unity.Netcode.SceneEventData");
            var syncStart = eventType != null ? AccessTools.Method(eventType, "SynchronizeSceneNetworkObjects") : null;
            if (syncStart != null)
                harmony.Patch(syncStart,
                    prefix: new HarmonyMethod(typeof(SyncGuard), nameof(SyncStart)),
                    finalizer: new HarmonyMethod(typeof(SyncGuard), nameof(SyncEnd)));
            // Lists the other Harmony owners of AddSceneObject, excluding ids that start with this
            // plugin's prefix, as a hint in the log. Any failure here is ignored.
            try
            {
                var info = Harmony.GetPatchInfo(add);
                if (info != null)
                {
                    var others = new List<string>();
                    foreach (var owner in info.Owners)
                        if (!owner.StartsWith("QuareriaCompany.PeldaRex", StringComparison.Ordinal)) others.Add(owner);
                    if (others.Count > 0)
                        Plugin.Log.LogInfo("Synchro à l'arrivée : NetworkObject.AddSceneObject est aussi modifié par " + string.Join(", ", others));
                }
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// The recording code goes before the original first instruction. That instruction's labels
        /// move to the new first instruction, so a jump to the method start still runs the
        /// recording.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            bool first = true;
            foreach (var ins in instructions)
            {
                if (first)
                {
                    first = false;
                    if (idField != null && hashField != null)
                    {
                        // noter l'objet visé : identifiant réseau et modèle
                        var note = new CodeInstruction(OpCodes.Ldarg_0);
                        note.labels.AddRange(ins.labels);
                        ins.labels.Clear();
                        yield return note;
                        yield return new CodeInstruction(OpCodes.Ldfld, idField);
                        yield return new CodeInstruction(OpCodes.Stsfld, AccessTools.Field(typeof(SyncGuard), nameof(currentId)));
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Ldfld, hashField);
                        yield return new CodeInstruction(OpCodes.Stsfld, AccessTools.Field(typeof(SyncGuard), nameof(currentHash)));
                    }
                }
                // The instance call becomes a static call to SafeSync<T>, whose first parameter is
                // the NetworkObject. The arguments already on the stack therefore fit unchanged.
                if (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                {
                    var m = ins.operand as MethodInfo;
                    if (m != null && m.Name == "SynchronizeNetworkBehaviours" && m.DeclaringType == typeof(NetworkObject) && m.IsGenericMethod)
                    {
                        readerType = m.GetGenericArguments()[0];
                        ins.opcode = OpCodes.Call;
                        ins.operand = AccessTools.Method(typeof(SyncGuard), nameof(SafeSync)).MakeGenericMethod(readerType);
                        replaced++;
                    }
                }
                yield return ins;
            }
        }

        /// <summary>
        /// Open-instance delegate shape: built with a null target, the NetworkObject is passed as
        /// the first argument, as in SafeSync.
        /// </summary>
        private delegate void SyncCall<T>(NetworkObject obj, ref BufferSerializer<T> serializer, ulong targetClientId) where T : IReaderWriter;
        /// <summary>
        /// Holds one delegate per reader type, created on first access and then reused. It calls
        /// SynchronizeNetworkBehaviours directly, without passing back through the rewritten
        /// AddSceneObject.
        /// </summary>
        private static class Original<T> where T : IReaderWriter
        {
            internal static readonly SyncCall<T> Call =
                (SyncCall<T>)Delegate.CreateDelegate(typeof(SyncCall<T>), null,
                    syncDefinition.MakeGenericMethod(typeof(T)));
        }

        public static void SafeSync<T>(NetworkObject obj, ref BufferSerializer<T> serializer, ulong targetClientId) where T : IReaderWriter
        {
            var sync = Original<T>.Call;
            // Writes pass straight through. Only reads are counted and checked.
            if (!serializer.IsReader) { sync(obj, ref serializer, targetClientId); return; }
            received++;
            // Keeps a description of the first object named Player in this join for the summary
            // line.
            if (firstPlayer == null && obj != null && obj.name == "Player") firstPlayer = Describe(obj);
            var reader = serializer.GetFastBufferReader();
            int start = reader.Position;
            int expected = -1;
            try
            {
                ushort len;
                // Peeks at the 2-byte length before the object's data. For example, start 100 and
                // length 40 give position 102 after the read, so expected is 142. A failed read
                // leaves expected at -1. The reader moves back to start in every case, so the
                // original method reads the header itself.
                reader.ReadValueSafe(out len, default(FastBufferWriter.ForPrimitives));
                expected = reader.Position + len;
            }
            catch (Exception) { }
            reader.Seek(start);
            // Recovery needs a header whose end lies inside the buffer. Without one, an exception
            // from the original method is rethrown unchanged.
            bool repairable = expected >= 0 && expected <= reader.Length;
            Exception thrown = null;
            try { sync(obj, ref serializer, targetClientId); }
            catch (Exception e) { if (!repairable) throw; thrown = e; }
            int got = reader.Position;
            // Worked case: expected 142 and a read that stops at 130, or one that throws. read is
            // 130 − 100 − 2 = 28 against an announced 40, and the reader is then moved to 142.
            if (repairable && (thrown != null || got != expected))
            {
                // Both lengths exclude the 2-byte header, so the example gives announcedLen 40. If
                // 65546 bytes are read against a header of 10, they match modulo 65536, and the
                // position is kept.
                int read = got - start - 2, announcedLen = expected - start - 2;
                // Au-delà de 65535 octets, l'entête sur 16 bits a débordé : la lecture est alors la bonne.
                if (thrown == null && read > 65535 && (read & 65535) == announcedLen)
                    return;
                // Seeking to expected skips this object's unread data, or steps back after an
                // over-read, so the next object starts at its own header.
                reader.Seek(expected);
                Report(obj, announcedLen, read, thrown);
            }
        }

        /// <summary>
        /// Compteurs d'une arrivée : remis à zéro au début de SceneEventData.SynchronizeSceneNetworkObjects et
        /// résumés dans une ligne à la fin, plantage compris.
        /// </summary>
        private static int received, repaired;
        private static string firstPlayer;

        /// <summary>
        /// Runs before SynchronizeSceneNetworkObjects and resets all per-join state, including the
        /// per-name counts that Report uses.
        /// </summary>
        private static void SyncStart()
        {
            received = 0;
            repaired = 0;
            firstPlayer = null;
            PerName.Clear();
        }

        /// <summary>
        /// Runs whether or not the synchronization threw. It returns the exception unchanged, so
        /// Harmony rethrows it after the summary is written.
        /// </summary>
        private static Exception SyncEnd(Exception __exception)
        {
            try
            {
                var text = "Synchro à l'arrivée : " + received + " objets reçus, " + repaired + " recalé(s)"
                    + (__exception != null ? ", puis ARRÊT sur " + __exception.GetType().Name + " : " + __exception.Message : "")
                    + "." + (firstPlayer != null ? " Joueur " + firstPlayer + "." : "");
                // A warning is logged when the join stopped on an exception or any object needed
                // repair. Otherwise the line is logged as information.
                if (__exception != null || repaired > 0) Plugin.Log.LogWarning(text); else Plugin.Log.LogInfo(text);
                NetDiag.EnsureLog();
                NetDiag.Write(text);
                PlayerReports.ClientNote(text);
            }
            catch (Exception) { }
            return __exception;
        }

        /// <summary>
        /// On détaille les 3 premières fois de chaque nom d'objet et 30 fois en tout par arrivée, puis une ligne de
        /// compte à 10, 50 et tous les 200, sans redétailler.
        /// </summary>
        private const int DetailedPerName = 3;
        private const int DetailedTotal = 30;
        /// <summary>
        /// Repair counts per object name within one join, cleared by SyncStart.
        /// </summary>
        private static readonly Dictionary<string, int> PerName = new Dictionary<string, int>();

        private static void Report(NetworkObject obj, int expected, int read, Exception error)
        {
            try
            {
                repaired++;
                var name = obj != null ? obj.name : "?";
                int count;
                PerName.TryGetValue(name, out count);
                PerName[name] = ++count;
                // repaired rises before this test, so the summary also counts repairs that are not
                // detailed. For example, the fourth repair of one name, or the 31st repair
                // overall, gets no detail. Count lines for that name then appear at 10, 50 and
                // each multiple of 200.
                if (count > DetailedPerName || repaired > DetailedTotal)
                {
                    if (count == 10 || count == 50 || count % 200 == 0)
                        Write("Synchro réparée : « " + name + " » déjà " + count + " fois pendant cette arrivée.");
                    return;
                }
                // The bracketed number comes from currentId, recorded for the object being added.
                // HostCompare parses it back out of this text.
                var text = "Synchro réparée [objet n° " + currentId + "] " + Describe(obj) + " : l'hôte a envoyé " + expected
                    + " octets de données pour cet objet, ce jeu en a lu " + read
                    + (error != null ? " puis a planté (" + error.GetType().Name + " : " + error.Message + ")" : "")
                    + ". Lecture recalée sur l'objet suivant, l'arrivée continue.";
                Write(text);
                PlayerReports.ClientNote(text);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Synchro à l'arrivée (rapport) : " + e.Message);
            }
        }

        /// <summary>
        /// Each detailed or count line goes both to the plugin log as a warning and to the NetDiag
        /// log.
        /// </summary>
        private static void Write(string text)
        {
            Plugin.Log.LogWarning(text);
            NetDiag.EnsureLog();
            NetDiag.Write(text);
        }

        /// <summary>
        /// Nom, modèle et composants réseau d'un objet. Lit NetworkObject.ChildNetworkBehaviours puis
        /// NetworkBehaviour.NetworkVariableFields, une propriété et un champ internes.
        /// </summary>
        internal static string Describe(NetworkObject obj)
        {
            // Each internal read sits in its own try, so a failure drops only that part of the
            // text. Entries that are not a NetworkBehaviour appear as (vide).
            if (obj == null) return "« ? »";
            var text = new System.Text.StringBuilder();
            text.Append("« ").Append(obj.name).Append(" »");
            try { text.Append(" (modèle ").Append(obj.PrefabIdHash).Append(')'); } catch (Exception) { }
            try
            {
                var children = childGetter != null ? childGetter.Invoke(obj, null) as System.Collections.IList : null;
                if (children != null)
                {
                    text.Append(", composants réseau : ");
                    if (children.Count == 0) text.Append("aucun");
                    for (int i = 0; i < children.Count; i++)
                    {
                        if (i > 0) text.Append(", ");
                        var b = children[i] as NetworkBehaviour;
                        if (b == null) { text.Append("(vide)"); continue; }
                        text.Append(b.GetType().Name);
                        var vars = varsField != null ? varsField.GetValue(b) as System.Collections.IList : null;
                        if (vars != null && vars.Count > 0) text.Append(" (").Append(vars.Count).Append(" var.)");
                    }
                }
            }
            catch (Exception) { }
            return text.ToString();
        }

        /// <summary>
        /// Côté hôte, décrit l'objet dont le numéro figure dans une ligne de rapport d'un client, pour comparaison.
        /// </summary>
        internal static void HostCompare(string reportText)
        {
            try
            {
                // Takes the number between "[objet n° " and the next ']', as Report writes it; for
                // example, "[objet n° 1234]" gives 1234. Text without that pattern, or with a
                // non-numeric id, is ignored.
                var at = reportText.IndexOf("[objet n° ", StringComparison.Ordinal);
                if (at < 0) return;
                at += "[objet n° ".Length;
                var end = reportText.IndexOf(']', at);
                ulong id;
                if (end < 0 || !ulong.TryParse(reportText.Substring(at, end - at), out id)) return;
                var nm = NetworkManager.Singleton;
                // Nothing is written when there is no NetworkManager or SpawnManager. An unknown
                // id still produces a line saying the object was not found.
                if (nm == null || nm.SpawnManager == null) return;
                NetworkObject obj;
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) && obj != null)
                    NetDiag.Write("[Hôte] le même objet n° " + id + " chez l'hôte : " + Describe(obj));
                else
                    NetDiag.Write("[Hôte] objet n° " + id + " introuvable chez l'hôte (déjà disparu ?).");
            }
            catch (Exception) { }
        }
    }
}
