/*
 * Patches DiscardItem declared on a type found by name and replaces each
 * playerHeldBy.activatingItem = false store with a call to Relache. Apply returns true only if a
 * store was rewritten.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using GameNetcodeStuff;

namespace PeldaRex;

internal static class LegendaryStickDiscardFix
{
    static int _remplaces;

    internal static bool Apply(Harmony h)
    {
        Type t = TypeIndex.Find("PremiumScraps.CustomEffects.LegendaryStick");
        // DeclaredMethod ignores inherited methods, so a type that doesn't declare DiscardItem
        // itself is left unpatched and Apply returns false.
        var m = t != null ? AccessTools.DeclaredMethod(t, "DiscardItem") : null;
        if (m == null) return false;
        h.Patch(m, transpiler: new HarmonyMethod(typeof(LegendaryStickDiscardFix), nameof(Transpiler)));
        return _remplaces > 0;
    }

    /// <summary>playerHeldBy.activatingItem = false devient LegendaryStickDiscardFix.Relache(this) : le joueur n'est touché que si l'objet est encore tenu, sinon l'accès au joueur absent lèverait une exception.</summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var liste = new List<CodeInstruction>(instructions);
        var held = AccessTools.Field(typeof(GrabbableObject), nameof(GrabbableObject.playerHeldBy));
        var actif = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.activatingItem));
        var relache = AccessTools.Method(typeof(LegendaryStickDiscardFix), nameof(Relache));
        for (int i = 0; i + 2 < liste.Count; i++)
        {
            // The object reference pushed before ldfld playerHeldBy is left in place and becomes
            // Relache's argument.
            if (liste[i].LoadsField(held) && liste[i + 1].opcode == OpCodes.Ldc_I4_0 && liste[i + 2].StoresField(actif))
            {
                // The three instructions pop one reference net, and so does the void
                // Relache(GrabbableObject) call, so the stack stays balanced once the other two
                // become nops.
                liste[i].opcode = OpCodes.Call;
                liste[i].operand = relache;
                liste[i + 1].opcode = OpCodes.Nop; liste[i + 1].operand = null;
                liste[i + 2].opcode = OpCodes.Nop; liste[i + 2].operand = null;
                _remplaces++;
            }
        }
        return liste;
    }

    static void Relache(GrabbableObject o)
    {
        // A discard with no holder does nothing.
        if (o != null && o.playerHeldBy != null) o.playerHeldBy.activatingItem = false;
    }
}
