/*
 * Ends the TeleportEnemyCoroutine of TeleporterTrap early when its enemy is gone or dead. Apply
 * finds the nested iterator type whose name starts with <TeleportEnemyCoroutine>, and caches its
 * state, enemy and owner fields plus the trap's teleportingAI list. The prefix runs on each
 * MoveNext. At state 1 with the enemy null or dead, it prunes the list, sets the state to -1 and
 * reports the iterator as finished.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Piège Téléporteur (mod LethalThings) : si le monstre attendu par la coroutine de
    // téléportation n'existe plus ou est mort, la coroutine est terminée ici, le monstre est
    // retiré de la liste des téléportations en cours et aucune téléportation n'a lieu.
    internal static class TeleporterTrapGoneEnemyFix
    {
        /// <summary>
        /// _state and _enemy must exist for Apply to patch; _owner and _list are optional, and
        /// Prefix checks them for null.
        /// </summary>
        private static FieldInfo _state;
        private static FieldInfo _enemy;
        private static FieldInfo _owner;
        private static FieldInfo _list;
        private static int _stopped;

        internal static bool Apply(Harmony h)
        {
            Type trap = TypeIndex.Find("LethalThings.MonoBehaviours.TeleporterTrap");
            if (trap == null) return false;

            Type coroutine = null;
            foreach (Type nested in trap.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                // If several nested types match, the last one found is kept.
                if (nested.Name.StartsWith("<TeleportEnemyCoroutine>", StringComparison.Ordinal)) coroutine = nested;
            }
            if (coroutine == null) return false;

            _state  = AccessTools.Field(coroutine, "<>1__state");
            _enemy  = AccessTools.Field(coroutine, "enemy");
            _owner  = AccessTools.Field(coroutine, "<>4__this");
            _list   = AccessTools.Field(trap, "teleportingAI");
            MethodInfo next = AccessTools.Method(coroutine, "MoveNext");
            if (_state == null || _enemy == null || next == null) return false;

            h.Patch(next, prefix: new HarmonyMethod(typeof(TeleporterTrapGoneEnemyFix), "Prefix"));
            return true;
        }

        private static bool Prefix(object __instance, ref bool __result)
        {
            // Only state 1 is examined; every other state, e.g. the first call at state 0, runs
            // unchanged.
            if ((int)_state.GetValue(__instance) != 1) return true;

            EnemyAI enemy = _enemy.GetValue(__instance) as EnemyAI;
            // The comparison uses UnityEngine.Object's equality, so a destroyed enemy also counts
            // as gone.
            bool gone = enemy == null;
            if (!gone && !enemy.isEnemyDead) return true;

            // Nettoyage de la liste des téléportations en cours.
            object owner = _owner != null ? _owner.GetValue(__instance) : null;
            if (owner != null && _list != null && _list.GetValue(owner) is IList list)
            {
                // Iterates backward so RemoveAt does not shift entries not yet visited; removes
                // this enemy and any destroyed entries.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] == _enemy.GetValue(__instance) || list[i] as UnityEngine.Object == null)
                        list.RemoveAt(i);
                }
            }

            // State -1 with a false result ends the iterator, so Unity stops stepping the
            // coroutine.
            _state.SetValue(__instance, -1);
            __result = false;
            if (_stopped++ < 20)
            {
                Plugin.Log.LogInfo("Piège téléporteur (LethalThings) : le monstre "
                    + (gone ? "a été retiré" : "« " + enemy.enemyType?.enemyName + " » est mort")
                    + " pendant la charge : téléportation annulée.");
            }
            return false;
        }
    }
}
