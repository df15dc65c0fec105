using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Several game methods search the scene with FindObjectOfType(AudioReverbPresets) each time they run.
    // We replace the search by a cached instance of the presets object.
    internal static class ReverbZoneSpeedFix
    {
        /// <summary>
        /// One cache shared by every T. Only _presetsType is ever passed.
        /// </summary>
        private static UnityEngine.Object _presets;
        private static System.Type _presetsType;
        internal static MethodInfo StayMethod;
        private static int _fixedCalls;
        private static int _lateSaid; // number of late-entry reports so far

        internal static bool Apply(Harmony h)
        {
            _presetsType = TypeIndex.Find("AudioReverbPresets");
            StayMethod = AccessTools.Method(typeof(AudioReverbTrigger), "OnTriggerStay", new[] { typeof(Collider) });
            var start = AccessTools.Method(typeof(AudioReverbTrigger), "Start");
            if (_presetsType == null || StayMethod == null || start == null) return false;
            var targets = new List<MethodBase>
            {
                AccessTools.Method(typeof(AudioReverbTrigger), "ChangeAudioReverbForPlayer"),
                AccessTools.Method(typeof(EntranceTeleport), "SetAudioPreset"),
                AccessTools.Method(typeof(JetpackItem), "ActivateJetpack"),
                AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "SetSpectatedPlayerEffects"),
                AccessTools.Method(typeof(ShipTeleporter), "TeleportPlayerOutWithInverseTeleporter"),
            };
            var beamUp = AccessTools.Method(typeof(ShipTeleporter), "beamUpPlayer");
            // beamUpPlayer is a coroutine, so its MoveNext is patched.
            if (beamUp != null) targets.Add(AccessTools.EnumeratorMoveNext(beamUp)); // the search sits in the coroutine
            var transpiler = new HarmonyMethod(typeof(ReverbZoneSpeedFix), nameof(Transpiler));
            foreach (var t in targets)
                if (t != null) h.Patch(t, transpiler: transpiler);
            h.Patch(StayMethod, prefix: new HarmonyMethod(typeof(ReverbZoneSpeedFix), nameof(StayPrefix)));
            h.Patch(start, prefix: new HarmonyMethod(typeof(ReverbZoneSpeedFix), nameof(StartPrefix)));
            // Harmony runs the transpilers during Patch, so the count is final here.
            Plugin.Log.LogInfo("Zones d'écho : " + _fixedCalls + " recherche(s) des réglages d'écho remplacées par la copie en mémoire.");
            return true;
        }

        /// <summary>Replaces FindObjectOfType<AudioReverbPresets>() by Presets<AudioReverbPresets>() (cached).</summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var cached = AccessTools.Method(typeof(ReverbZoneSpeedFix), nameof(Presets));
            foreach (var ins in instructions)
            {
                var m = ins.operand as MethodInfo;
                // Only the generic, parameterless FindObjectOfType of the presets type matches.
                // Other searches stay as they are.
                bool isCall = (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && m != null && m.Name == "FindObjectOfType" && m.IsGenericMethod
                    && m.GetParameters().Length == 0 && m.GetGenericArguments()[0] == _presetsType;
                if (isCall)
                {
                    _fixedCalls++;
                    // Presets is static, so a plain call replaces call or callvirt alike.
                    yield return new CodeInstruction(OpCodes.Call, cached.MakeGenericMethod(_presetsType))
                        .WithLabels(ins.labels).WithBlocks(ins.blocks);
                    continue;
                }
                yield return ins;
            }
        }

        /// <summary>Cached equivalent of FindObjectOfType<T>() : searched again only when the cached object is gone.</summary>
        public static T Presets<T>() where T : UnityEngine.Object
        {
            // A destroyed object compares equal to null in Unity, so the search runs again after
            // the presets go away. Until then, the first instance found is kept.
            if (_presets == null) _presets = UnityEngine.Object.FindObjectOfType<T>();
            return _presets as T;
        }

        private static void StartPrefix(AudioReverbTrigger __instance)
        {
            if (__instance != null && __instance.GetComponent<ReverbZoneEnterGate>() == null)
                __instance.gameObject.AddComponent<ReverbZoneEnterGate>().Trigger = __instance; // one per zone, never removed
        }

        /// <summary>The zone's stay handler only runs when called from the enter gate, except for the local
        /// player who has no sound zone yet.</summary>
        private static bool StayPrefix(AudioReverbTrigger __instance, Collider other)
        {
            var gate = __instance != null ? __instance.GetComponent<ReverbZoneEnterGate>() : null;
            // Allow is true only while the gate is invoking. Zones whose Start has not run yet
            // have no gate and keep running the stay handler every frame.
            if (gate == null || gate.Allow) return true;          // new entry: the vanilla function decides
            // Colliders that are not players never run the stay handler outside an entry.
            if (other == null || !other.CompareTag("Player")) return false;
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // A local player already inside the zone without any sound zone set gets it from this stay event
            bool late = player != null && player.currentAudioTrigger == null && player.isPlayerControlled
                && other.gameObject == player.gameObject;
            // Only the first three late fills are logged.
            if (late && _lateSaid++ < 3)
                Plugin.Log.LogInfo("Zones d'écho : zone de son du joueur local renseignée après sa connexion (« " + __instance.name + " »).");
            // Once the local player has a sound zone set, later stay events are skipped.
            return late;
        }
    }

    /// <summary>Runs the zone's stay handler once when something enters the zone.</summary>
    internal sealed class ReverbZoneEnterGate : MonoBehaviour
    {
        internal AudioReverbTrigger Trigger;
        internal bool Allow;
        private static bool _said;
        private void OnTriggerEnter(Collider other)
        {
            if (Trigger == null || ReverbZoneSpeedFix.StayMethod == null) return;
            // Allow is set before Invoke so StayPrefix lets this call through. The finally block
            // clears it, even if the call throws.
            Allow = true;
            try
            {
                // One array is reused by every gate, so no allocation happens on each entry. It is
                // cleared afterwards so the collider is not held.
                Args[0] = other;
                ReverbZoneSpeedFix.StayMethod.Invoke(Trigger, Args);
            }
            catch (System.Exception e)
            {
                // A single warning for all gates together.
                if (!_said)
                {
                    _said = true;
                    // Invoke wraps errors in TargetInvocationException, so the inner message is
                    // the useful one.
                    Plugin.Log.LogWarning("Zones d'écho : vérification à l'entrée impossible (" + (e.InnerException ?? e).Message + ").");
                }
            }
            finally { Allow = false; Args[0] = null; }
        }
        private static readonly object[] Args = new object[1];
    }
}
