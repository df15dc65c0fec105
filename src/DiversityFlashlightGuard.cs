using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

namespace PeldaRex
{
    // 'PlayerRevamp.Update' of Diversity Remastered calls 'CheckFlashlight' on the held object
    // ('currentlyHeldObject' / 'currentlyHeldObjectServer'). We replace the held object by null
    // when it is not a 'FlashlightItem', so that check only runs for flashlights.
    // Nothing is changed unless exactly two such places are found.
    internal static class DiversityFlashlightGuard
    {
        private static int _patched;

        internal static bool Apply(Harmony h)
        {
            var revampType = TypeIndex.Find("DiversityRemastered.Player.PlayerRevamp");
            if (revampType == null)
            {
                return false;
            }
            var update = AccessTools.Method(revampType, "Update", Type.EmptyTypes);
            if (update == null)
            {
                return false;
            }
            // Reset before patching, because Harmony runs the transpiler during h.Patch and the
            // transpiler sets this count.
            _patched = 0;
            h.Patch(update, transpiler: new HarmonyMethod(typeof(DiversityFlashlightGuard), nameof(Transpiler)));
            // On any count other than 2, the transpiler has returned the unmodified instructions,
            // so Update behaves as before.
            if (_patched != 2)
            {
                Plugin.Log.LogWarning("Diversity : vérification de lampe pas reconnue (" + _patched + " endroit(s) sur 2), rien n'est modifié.");
                return false;
            }
            return true;
        }

        internal static GrabbableObject FlashlightOrNull(GrabbableObject g)
        {
            // 'as' yields null for non-flashlights and for null. The following op_Implicit then
            // gives false, which skips the check.
            return g as FlashlightItem;
        }

        // After each "ldfld currentlyHeldObject(Server)" followed by "call op_Implicit" in the 40
        // instructions before the last 'CheckFlashlight' call, 'FlashlightOrNull' is inserted.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var fieldHeld = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.currentlyHeldObject));
            var fieldServer = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.currentlyHeldObjectServer));
            var implicitBool = AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit");
            var helper = AccessTools.Method(typeof(DiversityFlashlightGuard), nameof(FlashlightOrNull));
            // FindLastIndex returns -1 when there is no such call. The 'end <= 0' test below then
            // skips every instruction, leaving the count at 0.
            int end = code.FindLastIndex(i => i.operand is MethodInfo m && m.Name == "CheckFlashlight");
            // The search window is the 40 instructions before the call. Example: with end = 100,
            // indices 60 to 99 are searched.
            int start = System.Math.Max(0, end - 40);
            int count = 0;
            var output = new List<CodeInstruction>(code.Count + 2);
            for (int i = 0; i < code.Count; i++)
            {
                output.Add(code[i]);
                // 'i + 1' is looked at next, so the last instruction cannot start a match.
                if (end <= 0 || i < start || i >= end || i + 1 >= code.Count)
                {
                    continue;
                }
                if ((Equals(code[i].operand, fieldHeld) || Equals(code[i].operand, fieldServer)) && Equals(code[i + 1].operand, implicitBool))
                {
                    // The call is added after the ldfld. It takes the held object from the stack
                    // and pushes the filtered one, so the stack depth stays the same and labels
                    // stay on the original instructions.
                    output.Add(new CodeInstruction(OpCodes.Call, helper));
                    count++;
                }
            }
            _patched = count;
            return count == 2 ? output : code;
        }
    }
}
