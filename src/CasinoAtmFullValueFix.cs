using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // LethalCasino's ATM refuses some scrap in its BuyChipsServerRpc ("Scrap is already worth ..."),
    // on a comparison of the item's scrapValue with the method's value argument. That comparison is
    // replaced with "false", so the refusal is never taken.
    internal static class CasinoAtmFullValueFix
    {
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("LethalCasino.Custom.AtmMachine")
                  ?? TypeIndex.Find("LethalCasino.AtmMachine");
            MethodInfo m = t != null ? AccessTools.Method(t, "BuyChipsServerRpc") : null;
            if (m == null) return false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(CasinoAtmFullValueFix), nameof(Transpiler)));
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo scrapValue = AccessTools.Field(typeof(GrabbableObject), "scrapValue");
            int changed = 0;
            // gate: ldfld scrapValue; ldarg.2 (value); ceq → replace the comparison with "false"
            for (int i = 2; i < code.Count && changed == 0; i++)
            {
                if (code[i].opcode != OpCodes.Ceq) continue;
                if (!code[i - 2].LoadsField(scrapValue) || !code[i - 1].IsLdarg(2)) continue;
                // confirm the refuse message nearby, so an unrelated two-operand compare against an
                // argument is never the one patched
                bool refuse = false;
                // Looks at most 29 instructions past the ceq for the refusal string.
                for (int k = i + 1; k < Math.Min(code.Count, i + 30); k++)
                {
                    if (code[k].opcode != OpCodes.Ldstr) continue;
                    if (!(code[k].operand is string s0 && s0.Contains("Scrap is already worth"))) continue;
                    refuse = true;
                    break;
                }
                if (!refuse) continue;
                // The ceq becomes pop, pop, ldc.i4.0: both operands are discarded and 0 (false) is
                // pushed, so the stack depth is unchanged. The first pop takes over the ceq's
                // labels and blocks, so jumps to the ceq still land on the same place.
                CodeInstruction pop = new CodeInstruction(OpCodes.Pop) { labels = code[i].labels, blocks = code[i].blocks };
                code[i] = new CodeInstruction(OpCodes.Ldc_I4_0);
                code.Insert(i, new CodeInstruction(OpCodes.Pop));
                code.Insert(i, pop);
                changed++;
            }
            Plugin.Log.LogInfo(changed == 1
                ? "Casino : le distributeur accepte de convertir toute la valeur d'un objet (règle de LethalCasinoAtmFix, écrite par Fixes)."
                : "Casino : règle du distributeur pas appliquée (séquence introuvable : déjà changée par LethalCasinoAtmFix, ou autre version) : rien changé.");
            // With no match, the list goes back unchanged.
            return code;
        }
    }
}
