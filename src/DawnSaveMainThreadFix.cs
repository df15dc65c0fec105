/*
 * Replaces PersistentDataContainer.SaveAsync so the container's dictionary is serialized to JSON
 * on the game thread and the file is written afterwards. A call made on the thread that ran Apply
 * takes a snapshot at once. A call from any other thread joins a per-container Pending in Queued
 * and Order. Runner.Update calls Pump every frame, which snapshots each queued container and
 * completes its task. Each snapshot gets an increasing sequence number. The write holds the
 * container's semaphore and, under Gate, skips any snapshot that is not newer than the one
 * recorded in Written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // DawnLib® : PersistentDataContainer.SaveAsync() est remplacé. Hors du thread du jeu, la
    // demande est mise en file (une par conteneur) ; la sérialisation JSON se fait à l'image
    // suivante sur le thread du jeu (Runner.Update), puis l'écriture du fichier se fait en
    // arrière-plan sous le verrou _saveLock du conteneur. Une photo plus ancienne que la
    // dernière écrite n'écrase jamais le fichier.
    internal static class DawnSaveMainThreadFix
    {
        private static FieldInfo _dict; // DataContainer.dictionary
        private static FieldInfo _path; // PersistentDataContainer._filePath
        private static FieldInfo _lock; // PersistentDataContainer._saveLock
        private static FieldInfo _settingsField; // DawnLib.JSONSettings
        private static MethodInfo _serialize;
        private static object _settings;
        /// <summary>
        /// Managed id of the thread that ran Apply; SaveAsync compares against it to choose between
        /// snapshotting now and queuing.
        /// </summary>
        private static int _mainThread;
        private static GameObject _runner;
        private static readonly object Gate = new object(); // protège la file et les dernières versions écrites
        /// <summary>
        /// Keyed by container, so several off-thread saves before the next frame share one Pending
        /// and one snapshot.
        /// </summary>
        private static readonly Dictionary<object, Pending> Queued = new Dictionary<object, Pending>();
        /// <summary>
        /// Preserves first-request order for Pump.
        /// </summary>
        private static readonly List<Pending> Order = new List<Pending>();
        private static readonly Dictionary<object, long> Written = new Dictionary<object, long>(); // numéro de séquence de la dernière version écrite par conteneur
        /// <summary>
        /// Incremented before use, so the first snapshot gets 1 and 0 is left for failed snapshots.
        /// </summary>
        private static long _seq;
        /// <summary>
        /// Report stops logging once this passes 20.
        /// </summary>
        private static int _reported;

        private sealed class Pending
        {
            internal object Container;
            internal TaskCompletionSource<KeyValuePair<long, string>> Done;
        }

        internal static bool Apply(Harmony h)
        {
            Type pdc = TypeIndex.Find("Dawn.PersistentDataContainer");
            Type dc = TypeIndex.Find("Dawn.DataContainer");
            Type lib = TypeIndex.Find("Dawn.DawnLib");
            Type jc = TypeIndex.Find("Newtonsoft.Json.JsonConvert");
            Type jss = TypeIndex.Find("Newtonsoft.Json.JsonSerializerSettings");
            if (pdc == null || dc == null || lib == null || jc == null || jss == null)
            {
                return false;
            }
            MethodInfo target = AccessTools.Method(pdc, "SaveAsync", Type.EmptyTypes);
            _dict = AccessTools.Field(dc, "dictionary");
            _path = AccessTools.Field(pdc, "_filePath");
            _lock = AccessTools.Field(pdc, "_saveLock");
            _settingsField = AccessTools.Field(lib, "JSONSettings");
            _serialize = AccessTools.Method(jc, "SerializeObject", new Type[] { typeof(object), jss });
            // Checks that SaveAsync returns a plain Task and that _saveLock is a SemaphoreSlim,
            // because Prefix assigns __result and SaveAsync casts the field.
            if (target == null || target.ReturnType != typeof(Task) || _dict == null || _path == null || _lock == null || _lock.FieldType != typeof(SemaphoreSlim) || _settingsField == null || _serialize == null)
            {
                return false;
            }
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            // A hidden GameObject kept across scene loads hosts Runner, so Pump keeps running
            // after scene changes.
            _runner = new GameObject("PeldaRex.SauvegardeDawn");
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            _runner.hideFlags = HideFlags.HideAndDontSave;
            _runner.AddComponent<Runner>();
            // Priority 200 is Harmony's Low, so prefixes at the default priority run first and may
            // already have cleared __runOriginal.
            h.Patch(target, prefix: new HarmonyMethod(typeof(DawnSaveMainThreadFix), nameof(Prefix)) { priority = 200 });
            return true;
        }

        private static bool Prefix(object __instance, ref Task __result, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                // If an earlier prefix cancelled the original, that prefix's __result is left in
                // place.
                return false; // patch antérieur qui remplace
            }
            __result = SaveAsync(__instance);
            return false;
        }

        private static async Task SaveAsync(object container)
        {
            KeyValuePair<long, string> snap;
            if (Thread.CurrentThread.ManagedThreadId == _mainThread)
            {
                snap = Snapshot(container); // déjà sur le thread du jeu : photo immédiate
            }
            else
            {
                Task<KeyValuePair<long, string>> done;
                lock (Gate)
                {
                    if (!Queued.TryGetValue(container, out Pending p))
                    {
                        p = new Pending { Container = container, Done = new TaskCompletionSource<KeyValuePair<long, string>>() };
                        Queued[container] = p;
                        Order.Add(p);
                    }
                    // Every off-thread caller for one container awaits this same task and gets the
                    // same snapshot.
                    done = p.Done.Task;
                }
                // ConfigureAwait(false) : l'écriture qui suit ne revient pas sur le thread du jeu.
                snap = await done.ConfigureAwait(false);
            }
            // A null JSON means Snapshot failed and already logged, so the previous file stays as
            // it was.
            if (snap.Value == null)
            {
                return; // sérialisation ratée (déjà journalisée)
            }
            SemaphoreSlim sem = (SemaphoreSlim)_lock.GetValue(container);
            await sem.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (Gate)
                {
                    // Une photo plus ancienne que la dernière écrite n'écrase pas le fichier.
                    if (Written.TryGetValue(container, out long last) && last >= snap.Key)
                    {
                        return;
                    }
                    // Recorded before writing, so older snapshots stay blocked even if this write
                    // throws.
                    Written[container] = snap.Key;
                }
                File.WriteAllText((string)_path.GetValue(container), snap.Value, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Report(container, e);
            }
            finally
            {
                sem.Release();
            }
        }

        private static void Pump()
        {
            Pending[] batch;
            lock (Gate)
            {
                if (Order.Count == 0)
                {
                    return;
                }
                // Copying and clearing under Gate lets serialization run outside the lock; saves
                // requested meanwhile wait for the next frame.
                batch = Order.ToArray();
                Order.Clear();
                Queued.Clear();
            }
            foreach (Pending p in batch)
            {
                // A failed Snapshot still completes the task, with a null value.
                p.Done.TrySetResult(Snapshot(p.Container));
            }
        }

        private static KeyValuePair<long, string> Snapshot(object container)
        {
            try
            {
                if (_settings == null)
                {
                    // Read lazily on first use; a null value is read again next time.
                    _settings = _settingsField.GetValue(null);
                }
                string json = (string)_serialize.Invoke(null, new object[] { _dict.GetValue(container), _settings });
                // Numéro de séquence assigné au moment de la photo.
                return new KeyValuePair<long, string>(Interlocked.Increment(ref _seq), json);
            }
            catch (Exception e)
            {
                // Unwraps the reflection wrapper so the log shows the serializer's own exception.
                Report(container, e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                return new KeyValuePair<long, string>(0, null);
            }
        }

        private static void Report(object container, Exception e)
        {
            if (Interlocked.Increment(ref _reported) > 20)
            {
                return;
            }
            string name;
            try { name = Path.GetFileName((string)_path.GetValue(container)); } catch { name = "?"; }
            Plugin.Log.LogError("DawnLib : sauvegarde de « " + name + " » ratée (le fichier précédent est gardé) : " + e);
        }

        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Drains the queue every frame on the game thread.
            /// </summary>
            private void Update() { Pump(); }
        }
    }
}
