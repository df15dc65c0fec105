// DunGen, Tile.RecalculateBounds : le message d'erreur de taille nulle passe par ReportZeroBounds, qui tait celui
// des raccords plats (deux portes dos à dos, taille nulle voulue) et laisse passer tous les autres.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Routes the single zero-size LogError in DunGen.Tile.RecalculateBounds through
    /// ReportZeroBounds.
    /// </summary>
    internal static class ThinTileBoundsFix
    {
        private static int _changed;
        private static readonly HashSet<string> _said = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            MethodInfo m = AccessTools.Method(typeof(DunGen.Tile), "RecalculateBounds");
            if (m == null)
            {
                return false;
            }

            // Harmony runs the transpiler during Patch, so _changed already holds the count here.
            // Apply succeeds only when exactly one call was replaced.
            _changed = 0;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(ThinTileBoundsFix), nameof(Transpiler)));
            return _changed == 1;
        }

        // Remplace le seul appel Debug.LogError(message, contexte) de la méthode ; sinon rien n'est changé.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only the (object, Object) overload matches; other LogError overloads are left alone.
            MethodInfo err = AccessTools.Method(typeof(Debug), nameof(Debug.LogError), new[] { typeof(object), typeof(UnityEngine.Object) });
            MethodInfo mine = AccessTools.Method(typeof(ThinTileBoundsFix), nameof(ReportZeroBounds));
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                MethodInfo called = list[i].operand as MethodInfo;
                if (called != null && called == err)
                {
                    // appel statique des deux mêmes valeurs laissées sur la pile (message, contexte), étiquettes et
                    // blocs gardés avec l'appel.
                    list[i] = new CodeInstruction(OpCodes.Call, mine).WithLabels(list[i].labels).WithBlocks(list[i].blocks);
                    n++;
                }
            }

            _changed = n;
            if (n != 1)
            {
                Plugin.Log.LogWarning("DunGen : message de taille nulle introuvable (" + n + " endroit(s) au lieu de 1) ; exception des raccords plats non posée.");
                // With 0 or several matches, the untouched instruction sequence is returned rather
                // than the edited list.
                return instructions;
            }

            return list;
        }

        /// <summary>
        /// Public and static with the same parameters as LogError(object, Object), so the replaced
        /// call consumes exactly the same stack values.
        /// </summary>
        public static void ReportZeroBounds(object message, UnityEngine.Object context)
        {
            GameObject go = context as GameObject;
            if (go != null && IsFlatConnector(go))
            {
                // Each name is logged once, and lines stop after 12 distinct names, although the
                // set keeps growing.
                if (_said.Add(go.name) && _said.Count <= 12)
                {
                    Plugin.Log.LogInfo("DunGen : raccord plat « " + go.name + " » (Haunted Hotel de Lemarin : deux portes dos à dos) : taille nulle voulue, laissée telle quelle ; la génération en a besoin (essais du 12 nov. : avec une épaisseur, Haunted Hotel ne se construit plus).");
                }

                return;
            }

            // Anything other than a flat connector gets the original error unchanged.
            UnityEngine.Debug.LogError(message, context);
        }

        // Raccord plat : objet « doorway » ou « doorway N » portant deux Doorway au même endroit, dos à dos.
        private static bool IsFlatConnector(GameObject go)
        {
            try
            {
                // Accepts "doorway" or "doorway " followed by an integer, such as "doorway 3".
                // "doorway x" and "doorways" are rejected.
                string n = go.name;
                if (n != "doorway")
                {
                    int i;
                    if (!(n.StartsWith("doorway ", StringComparison.Ordinal) && int.TryParse(n.Substring("doorway ".Length), out i)))
                    {
                        return false;
                    }
                }

                DunGen.Doorway[] dws = go.GetComponentsInChildren<DunGen.Doorway>(true);
                if (dws.Length != 2)
                {
                    return false;
                }

                if (Vector3.Distance(dws[0].transform.position, dws[1].transform.position) > 0.01f)
                {
                    return false;
                }

                // Both forwards are unit vectors, so a dot below -0.99 means they differ by more
                // than about 172°.
                return Vector3.Dot(dws[0].transform.forward, dws[1].transform.forward) < -0.99f;
            }
            catch (Exception)
            {
                // On an exception the object is not treated as flat, and its error is logged
                // normally.
                return false;
            }
        }
    }
}
