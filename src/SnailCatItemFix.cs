using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PeldaRex
{
    /// <summary>
    /// CodeRebirth FakeSnailCat : quand il est rangé dans le vaisseau (ou dans
    /// l'ascenseur), son Update ne va plus au-delà de GrabbableObject.Update :
    /// il reste un objet normal et ne se réveille qu'en dehors du vaisseau.
    /// </summary>
    internal static class SnailCatItemFix
    {
        static bool _ok;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("CodeRebirth.src.Content.Items.FakeSnailCat");
            // DeclaredMethod takes only the Update that FakeSnailCat itself declares, not an
            // inherited one.
            MethodInfo m = t != null ? AccessTools.DeclaredMethod(t, "Update", new Type[] { }) : null;
            if (m == null || !typeof(GrabbableObject).IsAssignableFrom(t)) return false;
            _ok = false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(SnailCatItemFix), "Transpiler"));
            return _ok;
        }

        static bool _logged;
        internal static bool StaysItem(GrabbableObject g)
        {
            // Null, or outside both ship room and elevator, returns false and the original body
            // continues.
            if (g == null || (!g.isInShipRoom && !g.isInElevator)) return false;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("CodeRebirth : un SnailCat rangé dans le vaisseau reste un objet (il ne se réveille que dehors). Message affiché une seule fois.");
            }
            return true;
        }

        /// <summary>Insère : si l'objet n'est pas dehors, on s'arrête ici (le corps d'origine, qui le réveille, ne s'exécute pas).</summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo baseUpdate = AccessTools.Method(typeof(GrabbableObject), "Update", new Type[] { });
            // The anchor is the first call to GrabbableObject.Update. The check goes right after
            // it, so the base update still runs every frame.
            int anchor = code.FindIndex(i => i.opcode == OpCodes.Call && object.Equals(i.operand, baseUpdate));
            // With no base call, or nothing after it, the code is returned unchanged and _ok stays
            // false, so Apply reports false.
            if (anchor < 0 || anchor + 1 >= code.Count) return code;
            Label cont = generator.DefineLabel();
            // The label is attached before insertion. After InsertRange it sits on the instruction
            // following the new Ret, so a false result resumes the original body.
            code[anchor + 1].labels.Add(cont);
            code.InsertRange(anchor + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SnailCatItemFix), "StaysItem")),
                new CodeInstruction(OpCodes.Brfalse, cont),
                new CodeInstruction(OpCodes.Ret),
            });
            _ok = true;
            return code;
        }
    }
}
