using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

namespace PeldaRex
{
    // Diversity : après une téléportation, le Walker (LongBoiAI) indique à chaque client qui
    // poursuivre en envoyant l'identifiant réseau de la cible (actualClientId), que les clients
    // prennent comme indice dans allPlayerScripts : indice hors limites, ou mauvais joueur dès que
    // les identifiants ne suivent plus les places. Dans LongBoiAI.Teleport (côté hôte),
    // actualClientId est lu comme playerClientId, la place du joueur.
    internal static class DiversityLongBoiFix
    {
        private static int _replaced;

        internal static bool Apply(Harmony h)
        {
            var walker = TypeIndex.Find("DiversityRemastered.Monsters.LongBoiAI");
            MethodInfo teleport = walker == null ? null : AccessTools.Method(walker, "Teleport");
            if (teleport == null)
            {
                return false;
            }
            _replaced = 0;
            h.Patch(teleport, transpiler: new HarmonyMethod(typeof(DiversityLongBoiFix), nameof(Transpiler)));
            // Set during Patch: no read of actualClientId means the code has changed.
            return _replaced > 0;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo clientId = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.actualClientId));
            FieldInfo slot = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.playerClientId));
            int count = 0;
            var list = new List<CodeInstruction>(instructions);
            for (int i = 0; i < list.Count; i++)
            {
                // Both fields are ulong, so the stack and the following conversion stay the same.
                if (list[i].opcode == OpCodes.Ldfld && Equals(list[i].operand, clientId))
                {
                    list[i].operand = slot;
                    count++;
                }
            }
            _replaced = count;
            if (count == 0)
            {
                Plugin.Log.LogWarning("Diversity (Walker) : lecture de l'identifiant réseau introuvable dans Teleport ; rien n'est changé.");
            }
            return list;
        }
    }
}
