/*
 * Holds back a PlayerSetBundleStateRpc call made while this game has no local player controller,
 * then sends it again from a coroutine once one exists. Apply looks up the RPC, the implicit
 * conversion from PlayerControllerB to PlayerControllerReference, and the private __rpc_exec_stage
 * field, and installs Prefix only if all three are found. Prefix lets the call through when the
 * stage reads 1 or a local player is present. Otherwise it starts SendLater and skips the original
 * call.
 */
using System;
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;

namespace PeldaRex
{
    // DawnLib® : PlayerSetBundleStateRpc a besoin d'une référence au personnage local. Tant que
    // ce jeu n'a pas reçu son personnage, on retient l'appel et on le renvoie dès qu'il est
    // connu (au plus 60 s d'attente).
    internal static class DawnBundleStateWaitPlayerFix
    {
        private static System.Reflection.MethodInfo _rpc;
        private static System.Reflection.MethodInfo _toRef;
        private static System.Reflection.FieldInfo _stage;
        /// <summary>
        /// Set on the first held call, so the info message is logged only once.
        /// </summary>
        private static bool _said;

        internal static bool Apply(Harmony h)
        {
            Type net = TypeIndex.Find("Dawn.Internal.DawnMoonNetworker");
            Type reft = TypeIndex.Find("Dawn.Utils.PlayerControllerReference");
            if (net == null || reft == null)
            {
                return false;
            }
            _rpc = AccessTools.Method(net, "PlayerSetBundleStateRpc");
            _stage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
            // Keeps the public static implicit operator that takes a PlayerControllerB and returns
            // the reference type; if several match, the last one found wins.
            foreach (System.Reflection.MethodInfo m in reft.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name == "op_Implicit" && m.ReturnType == reft && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(GameNetcodeStuff.PlayerControllerB))
                {
                    _toRef = m;
                }
            }
            // Exactly two parameters are required because Prefix reads the second as __1, and
            // SendLater invokes the RPC with (reference, state).
            if (_rpc == null || _stage == null || _toRef == null || _rpc.GetParameters().Length != 2)
            {
                return false;
            }
            h.Patch(_rpc, prefix: new HarmonyMethod(typeof(DawnBundleStateWaitPlayerFix), nameof(Prefix)));
            return true;
        }

        private static bool Prefix(object __instance, object __1)
        {
            try
            {
                NetworkBehaviour nb = __instance as NetworkBehaviour;
                // When the stage reads 1, or the instance is not a NetworkBehaviour, the original
                // runs untouched.
                if (nb == null || Convert.ToInt32(_stage.GetValue(nb)) == 1)
                {
                    return true;
                }
                if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != null)
                {
                    return true;
                }
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogInfo("DawnLib : état du préchargement de la lune (" + __1 + ") gardé jusqu'à ce que ce jeu reçoive son personnage (avant : « Value cannot be null » chez tous).");
                }
                // The coroutine runs on the same behaviour, so it stops if that object is disabled
                // or destroyed.
                nb.StartCoroutine(SendLater(nb, __1));
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("DawnLib (état du préchargement) : " + e.GetType().Name + " : " + e.Message);
                // If reflection fails, the original call runs as if no prefix were present.
                return true;
            }
        }

        private static IEnumerator SendLater(NetworkBehaviour nb, object state)
        {
            float t0 = Time.realtimeSinceStartup;
            while (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == null)
            {
                // Example: with t0 = 100 s, a frame at 160.1 s gives 60.1 > 60, so the state is
                // dropped without being sent.
                if (Time.realtimeSinceStartup - t0 > 60f)
                {
                    Plugin.Log.LogWarning("DawnLib : toujours pas de personnage après 60 s : état du préchargement (" + state + ") pas envoyé.");
                    yield break;
                }
                yield return null;
            }
            if (nb == null || GameNetworkManager.Instance == null)
            {
                yield break;
            }
            object reference = _toRef.Invoke(null, new object[] { GameNetworkManager.Instance.localPlayerController });
            // By now localPlayerController is set, so this call passes back through Prefix and
            // runs the original RPC.
            _rpc.Invoke(nb, new object[] { reference, state });
            Plugin.Log.LogInfo("DawnLib : état du préchargement (" + state + ") envoyé après " + (Time.realtimeSinceStartup - t0).ToString("0.0") + " s d'attente du personnage.");
        }
    }
}
