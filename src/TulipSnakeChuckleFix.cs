/*
 * Changes the integer constant pushed just before the tulip snake chuckle RPC's call to
 * RoundManager.PlayRandomClip from 5 to 4. One path is a prefix on the EnemySoundFixes transpiler
 * method: instead of letting it run, the prefix returns the instruction list with that constant
 * rewritten, or left as is when it is already 4. Apply also adds a last-priority transpiler on
 * MakeChuckleClientRpc that makes the same rewrite if it is still needed, and logs the outcome
 * once. Both paths use FindMaxIndex, which locates the call by the constant before it and a nearby
 * audioClips load. ApplyEarly or Apply must run first, since they fill the cached handles the
 * patches read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PeldaRex
{
    // Rire du serpent tulipe : indice 4 de la banque audio, pas 5 (bruit d'ailes).

    internal static class TulipSnakeChuckleFix
    {
        /// <summary>
        /// Field whose load marks the chuckle call; set by ApplyEarly or Apply and read by
        /// FindMaxIndex.
        /// </summary>
        private static FieldInfo _audioClips;

        private static MethodInfo _playRandomClip;

        /// <summary>
        /// Makes Check log only on its first run.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// How many instructions back from the call the audioClips load is searched for.
        /// </summary>
        private const int Window = 16;

        // Variante appelée avec l'assembly d'EnemySoundFixes.
        internal static bool ApplyEarly(Harmony h, Assembly a)
        {
            // If the type or any handle is missing, it returns false and nothing is patched.
            Type host = a.GetType("EnemySoundFixes.Patches.Enemies.TulipSnakePatches", false);
            MethodInfo theirs = host == null ? null : AccessTools.Method(host, "FlowerSnakeEnemy_Trans_MakeChuckleClientRpc");
            _audioClips = AccessTools.Field(typeof(EnemyType), "audioClips");
            _playRandomClip = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayRandomClip));
            if (theirs == null || _audioClips == null || _playRandomClip == null)
            {
                return false;
            }

            h.Patch(theirs, prefix: new HarmonyMethod(typeof(TulipSnakeChuckleFix), nameof(TheirTranspilerPrefix)));
            return true;
        }

        internal static bool Apply(Harmony h)
        {
            // Resolves the EnemySoundFixes type by name through TypeIndex rather than from a given
            // assembly.
            Type theirHost = TypeIndex.Find("EnemySoundFixes.Patches.Enemies.TulipSnakePatches");
            MethodInfo theirs = theirHost == null ? null : AccessTools.Method(theirHost, "FlowerSnakeEnemy_Trans_MakeChuckleClientRpc");
            MethodInfo rpc = AccessTools.Method(typeof(FlowerSnakeEnemy), "MakeChuckleClientRpc");
            _audioClips = AccessTools.Field(typeof(EnemyType), "audioClips");
            _playRandomClip = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayRandomClip));
            if (theirs == null || rpc == null || _audioClips == null || _playRandomClip == null)
            {
                return false;
            }

            // The prefix on the EnemySoundFixes method is added only when Avance.TulipPose is
            // false; the transpiler on the RPC is always added.
            if (!Avance.TulipPose)
            {
                h.Patch(theirs, prefix: new HarmonyMethod(typeof(TulipSnakeChuckleFix), nameof(TheirTranspilerPrefix)));
            }

            // Transpiler en dernier : ne change rien si l'indice est déjà le bon.
            h.Patch(rpc, transpiler: new HarmonyMethod(typeof(TulipSnakeChuckleFix), nameof(Check)) { priority = Priority.Last });
            return true;
        }

        /// <summary>
        /// Returning false makes Harmony skip the EnemySoundFixes transpiler and use __result
        /// instead; returning true, when the call is not found or an exception occurs, lets their
        /// transpiler run normally.
        /// </summary>
        private static bool TheirTranspilerPrefix(IEnumerable<CodeInstruction> instructions, ref IEnumerable<CodeInstruction> __result)
        {
            try
            {
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                bool mineDone;
                int i = FindMaxIndex(codes, out mineDone);
                if (i < 0)
                {
                    return true;
                }

                if (!mineDone)
                {
                    SetFour(codes[i]);
                }

                __result = codes;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EnemySoundFixes : remplacement du transpiler du serpent tulipe impossible ({e.Message}).");
                return true;
            }
        }

        /// <summary>
        /// Works on a copy of the list; on an exception it returns the untouched input
        /// instructions.
        /// </summary>
        private static IEnumerable<CodeInstruction> Check(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            try
            {
                int i = FindMaxIndex(codes, out bool mineDone);
                if (i >= 0 && !mineDone)
                {
                    SetFour(codes[i]);
                }

                if (!_logged)
                {
                    _logged = true;
                    if (i >= 0)
                    {
                        // The suffix tells whether the constant was already 4 or had to be changed
                        // here.
                        Plugin.Log.LogInfo($"EnemySoundFixes : le serpent tulipe ne joue plus le bruit d'ailes à la place de son rire{(mineDone ? "." : " (changement fait par le correctif).")}");
                    }
                    else
                    {
                        Plugin.Log.LogWarning("EnemySoundFixes : appel du rire du serpent tulipe introuvable, rien n'a été changé.");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EnemySoundFixes : vérification du rire du serpent tulipe impossible ({e.Message}).");
                return instructions;
            }

            return codes;
        }

        // Index de la constante passée à PlayRandomClip pour le rire, -1 s'il est introuvable ; done indique qu'elle vaut déjà 4.
        private static int FindMaxIndex(List<CodeInstruction> codes, out bool done)
        {
            done = false;
            // Starts at 1 because the constant is read from the instruction before each call.
            for (int i = 1; i < codes.Count; i++)
            {
                if (codes[i].opcode != OpCodes.Call || !Equals(codes[i].operand, _playRandomClip))
                {
                    continue;
                }

                int idx = IntConstant(codes[i - 1]);
                // Only the constants 4 and 5 qualify; any other value, including the int.MinValue
                // returned for non-constants, moves on to the next call.
                if (idx != 5 && idx != 4)
                {
                    continue;
                }

                // La banque audio (ldfld audioClips) doit être chargée peu avant l'indice.
                for (int j = i - 2; j >= 0 && j >= i - Window; j--)
                {
                    if (codes[j].opcode == OpCodes.Ldfld && Equals(codes[j].operand, _audioClips))
                    {
                        done = idx == 4;
                        // The first qualifying call wins; the returned position is that of the
                        // constant, not the call.
                        return i - 1;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Recognises only these four encodings and returns int.MinValue for anything else.
        /// </summary>
        private static int IntConstant(CodeInstruction ci)
        {
            if (ci.opcode == OpCodes.Ldc_I4_4)
            {
                return 4;
            }

            if (ci.opcode == OpCodes.Ldc_I4_5)
            {
                return 5;
            }

            if (ci.opcode == OpCodes.Ldc_I4_S && ci.operand is sbyte b)
            {
                return b;
            }

            return ci.opcode == OpCodes.Ldc_I4 && ci.operand is int n ? n : int.MinValue;
        }

        private static void SetFour(CodeInstruction ci)
        {
            // ldc.i4.4 takes no operand. Changing the instruction object in place keeps any labels
            // and blocks attached to it.
            ci.opcode = OpCodes.Ldc_I4_4;
            ci.operand = null;
        }
    }
}
