/*
 * Patches Update of a type found by name and replaces each ItemSlots[currentItemSlot] read with a
 * call to Tenu. Tenu also covers special slot 50 and out-of-range indices. Apply returns true only
 * if at least one read was rewritten.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using GameNetcodeStuff;

namespace PeldaRex;

internal static class LegDaySlotFix
{
    static int _remplaces;

    internal static bool Apply(Harmony h)
    {
        Type t = TypeIndex.Find("LCLegDayMod.LegDayBehaviour");
        var m = t != null ? AccessTools.Method(t, "Update") : null;
        if (m == null) return false;
        h.Patch(m, transpiler: new HarmonyMethod(typeof(LegDaySlotFix), nameof(Transpiler)));
        return _remplaces > 0;
    }

    /// <summary>playerController.ItemSlots[playerController.currentItemSlot] devient LegDaySlotFix.Tenu(playerController) : le slot spécial 50 compris, et sans sortir du tableau.</summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var liste = new List<CodeInstruction>(instructions);
        var slots = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.ItemSlots));
        var cur = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.currentItemSlot));
        var tenu = AccessTools.Method(typeof(LegDaySlotFix), nameof(Tenu));
        // Uses a four-instruction window, and i + 3 < Count keeps it inside the list.
        for (int i = 0; i + 3 < liste.Count; i++)
        {
            // The pattern is ldfld ItemSlots on a player already on the stack, any ldsfld, ldfld
            // currentItemSlot, then ldelem.ref. The ldsfld operand is not compared, so Tenu reads
            // both values from the first player reference.
            if (liste[i].LoadsField(slots) && liste[i + 1].opcode == OpCodes.Ldsfld && liste[i + 2].LoadsField(cur) && liste[i + 3].opcode == OpCodes.Ldelem_Ref)
            {
                // Turning the ldfld into a call consumes that player and pushes one element, which
                // is the same net effect as the four instructions.
                liste[i].opcode = OpCodes.Call;
                liste[i].operand = tenu;
                // The rest become nops rather than being removed, so instruction count and labels
                // on them are kept.
                for (int k = 1; k <= 3; k++) { liste[i + k].opcode = OpCodes.Nop; liste[i + k].operand = null; }
                _remplaces++;
            }
        }
        return liste;
    }

    /// <summary>Ce qu'il a en main : le slot spécial (50) s'il est utilisé, sinon le slot qui est sélectionné, avec une protection sur l'index.</summary>
    static GrabbableObject Tenu(PlayerControllerB p)
    {
        if (p == null) return null;
        // For example, currentItemSlot 50 returns ItemOnlySlot. With four slots, 3 gives
        // ItemSlots[3], while 4 or -1 give null.
        if (p.currentItemSlot == 50) return p.ItemOnlySlot;
        if (p.ItemSlots == null || p.currentItemSlot < 0 || p.currentItemSlot >= p.ItemSlots.Length) return null;
        return p.ItemSlots[p.currentItemSlot];
    }
}
