/*
 * Bounds the revived-player waits in StartOfRound's EndOfGame coroutine. Apply installs a
 * transpiler that swaps each `new WaitUntil(Func<bool>)` for a call to Timed. Timed returns a
 * WaitUntil that also ends once Timeout real seconds have passed. If no such construction is
 * found, a warning is logged and the code is left as is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Puts a time limit on the end-of-game wait for revived players
    internal static class EndOfGameWaitFix
    {
        // Seconds the end of game waits for revived players before going on
        internal static float Timeout = 10f;

        internal static bool Apply(Harmony h)
        {
            var orig = AccessTools.Method(typeof(StartOfRound), "EndOfGame");
            // EndOfGame's body runs in its enumerator's MoveNext, so that is the method patched;
            // false means a lookup failed and nothing was patched.
            var target = orig == null ? null : AccessTools.EnumeratorMoveNext(orig);
            if (target == null) return false;
            h.Patch(target,
                transpiler: new HarmonyMethod(typeof(EndOfGameWaitFix), nameof(Transpiler)));
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var ctor = AccessTools.Constructor(typeof(WaitUntil), new[] { typeof(Func<bool>) });
            var timed = AccessTools.Method(typeof(EndOfGameWaitFix), nameof(Timed));
            int hits = 0;
            foreach (var ins in instructions)
            {
                if (ins.opcode == OpCodes.Newobj && Equals(ins.operand, ctor))
                {
                    hits++;
                    // Timed takes the same Func<bool> and returns a WaitUntil, so the stack stays
                    // balanced; labels and blocks move over so jumps into this spot still land.
                    yield return new CodeInstruction(OpCodes.Call, timed)
                        .WithLabels(ins.labels).WithBlocks(ins.blocks);
                    continue;
                }
                yield return ins;
            }
            if (hits == 0)
                Plugin.Log.LogWarning("Fin de manche : attente des joueurs ranimés introuvable (jeu changé ?), rien modifié.");
        }

        // The game waits for all players revived: if one never comes back, the ship stays stuck in orbit for ever
        private static WaitUntil Timed(Func<bool> condition)
        {
            // The deadline is set when each wait starts, in real time, so the time scale has no
            // effect; e.g. at 100 s with Timeout 10 it gives up at 110 s.
            float end = Time.realtimeSinceStartup + Timeout;
            bool logged = false;
            return new WaitUntil(() =>
            {
                // The condition is tested first, so a wait that finishes in time never logs.
                if (condition()) return true;
                if (Time.realtimeSinceStartup < end) return false;
                if (!logged)
                {
                    logged = true; // one message, not one per frame
                    var s = StartOfRound.Instance;
                    Plugin.Log.LogWarning("Fin de manche : attente des joueurs ranimés arrêtée au bout de " + Timeout.ToString()
                        + " s (ranimés " + (s != null ? Traverse.Create(s).Field("playersRevived").GetValue<int>().ToString() : "?")
                        + ", joueurs " + (s != null ? (s.connectedPlayersAmount + 1).ToString() : "?")
                        + ") : le vaisseau continue au lieu de rester bloqué.");
                }
                return true;
            });
        }
    }
}
