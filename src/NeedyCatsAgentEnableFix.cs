using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PeldaRex;

/// <summary>
/// Needy Cats allume, dans <c>NeedyCatProp.Update</c>, le <see cref="NavMeshAgent"/> de ses chats (<c>agent.enabled = true</c>). Un chat posé hors de toute surface de navigation fait alors écrire une erreur par Unity à chaque frame.
///
/// Le correctif remplace, dans cette méthode, les appels à <c>Behaviour.enabled</c> dont la cible est un <see cref="NavMeshAgent"/> (reconnu par le plus proche <c>ldfld</c> d'un champ de type <see cref="Behaviour"/> dans les 40 instructions d'avant) par <see cref="Allumer(Behaviour, bool)"/> : un agent éteint n'est allumé que s'il y a une surface de navigation à moins de 2 m. Éteindre un agent ou toute autre cible passent sans changement.
/// </summary>
internal static class NeedyCatsAgentEnableFix
{
    private static int _remplaces;

    internal static bool Apply(Harmony h)
    {
        var type = TypeIndex.Find("NeedyCats.NeedyCatProp");
        var methode = type != null ? AccessTools.Method(type, "Update") : null;
        if (methode == null)
            return false;
        h.Patch(methode, transpiler: new HarmonyMethod(typeof(NeedyCatsAgentEnableFix), nameof(Transpiler)));
        // This succeeds only if the transpiler found at least one enabled setter aimed at a
        // NavMeshAgent.
        return _remplaces > 0;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var setter = AccessTools.PropertySetter(typeof(Behaviour), nameof(Behaviour.enabled));
        var aide = AccessTools.Method(typeof(NeedyCatsAgentEnableFix), nameof(Allumer));
        var liste = new List<CodeInstruction>(instructions);
        for (int i = 0; i < liste.Count; i++)
        {
            if ((liste[i].opcode == OpCodes.Callvirt || liste[i].opcode == OpCodes.Call)
                && liste[i].operand is MethodInfo methode && methode == setter && AgentAvant(liste, i))
            {
                _remplaces++;
                // The instruction is replaced in place, so the list length and the indices that
                // AgentAvant scans for later calls stay the same.
                liste[i] = new CodeInstruction(OpCodes.Call, aide)
                    .MoveLabelsFrom(liste[i]).MoveBlocksFrom(liste[i]);
            }
        }
        return liste;
    }

    /// <summary>
    /// This looks back at most 40 instructions. The nearest field load of Behaviour type decides: a
    /// NavMeshAgent field means yes, and any other Behaviour field means no. Loads of non-Behaviour
    /// fields are skipped. If no such load is in range, the call is not replaced.
    /// </summary>
    private static bool AgentAvant(List<CodeInstruction> c, int i)
    {
        for (int j = i - 1; j >= 0 && j >= i - 40; j--)
        {
            if (c[j].opcode != OpCodes.Ldfld || !(c[j].operand is FieldInfo champ))
                continue;
            if (champ.FieldType == typeof(NavMeshAgent))
                return true;
            if (typeof(Behaviour).IsAssignableFrom(champ.FieldType))
                return false;
        }
        return false;
    }

    private static void Allumer(Behaviour b, bool valeur)
    {
        if (b == null)
            return;
        // Only the off-to-on change is checked. Turning an agent off, enabling one that is already
        // on, and any non-agent Behaviour all reach the normal setter.
        if (valeur && !b.enabled && b is NavMeshAgent agent)
        {
            // The sample stays within 2 m and within the agent's own area mask. A failed sample
            // leaves the agent off, so the check is tried again on the next call.
            if (NavMesh.SamplePosition(agent.transform.position, out _, 2f, agent.areaMask))
                b.enabled = true;
            else if (_dits.Count < 10 && _dits.Add(agent.GetInstanceID()))
                Plugin.Log.LogInfo($"NeedyCats : « {agent.name} » sans sol de navigation sous lui : marcheur laissé éteint (avant : « Failed to create agent »).");
            return;
        }
        b.enabled = valeur;
    }

    private static readonly HashSet<int> _dits = new HashSet<int>();
}
