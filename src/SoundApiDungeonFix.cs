/*
 * Evaluates two of SoundAPI's dungeon conditions from the current level state and leaves every
 * other condition to the library's own code. Apply resolves the library types and members by name
 * through TypeIndex and caches them in static fields. It then puts prefixes on
 * Conditional.Evaluate, NotCondition.Evaluate and the And and Or gates, and it returns false
 * before patching anything if a required member is missing. Each prefix checks whether a child
 * condition has one of the recognized types. If so, it computes the result through EvaluateBroken
 * and skips the original method; if not, it returns true so the original runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Correctif des conditions d'intérieur de loaforcsSoundAPI.
    ///
    /// Les conditions DungeonNameCondition et LLLTagCondition&lt;ExtendedDungeonFlow&gt; sont repérées lorsqu'elles
    /// se trouvent sous un Conditional, un NOT, un AND ou un OR. Elles sont alors évaluées ici, à partir de l'état
    /// courant : le nom du DungeonFlow du générateur de RoundManager pour DungeonNameCondition, et
    /// DungeonManager.CurrentExtendedDungeonFlow de LethalLevelLoader (TryGetTag) pour la condition de tag.
    /// Les autres conditions suivent le chemin d'origine.
    /// </summary>
    internal static class SoundApiDungeonFix
    {
        /// <summary>
        /// These are exact runtime types compared with a condition's GetType(). _lllDungeonTag
        /// stays null when the generic tag condition or ExtendedDungeonFlow cannot be found, which
        /// turns tag detection off. When _invalid is null, no condition ever matches it.
        /// </summary>
        private static Type _dungeonName, _lllDungeonTag, _invalid;
        private static MethodInfo _evaluate;
        /// <summary>
        /// Getters for the auto-property backing field of Condition on Conditional and on
        /// NotCondition, read directly on the instance without calling the property.
        /// </summary>
        private static AccessTools.FieldRef<object, object> _conditionalChild;
        private static AccessTools.FieldRef<object, object> _notChild;
        private static PropertyInfo _nameValue, _tagValue;
        private static FieldInfo _dungeonGenerator;
        /// <summary>
        /// _generator and _flow are resolved lazily from the runtime type of the first objects
        /// CurrentFlowName sees, then reused. _generator may hold either a FieldInfo or a
        /// PropertyInfo.
        /// </summary>
        private static MemberInfo _generator;
        private static FieldInfo _flow;
        private static PropertyInfo _currentLllFlow;
        private static MethodInfo _tryGetTag;
        /// <summary>
        /// One-shot flags: the informational message and the failure warning are each logged at
        /// most once, however many evaluations follow.
        /// </summary>
        private static bool _loggedUse;
        private static bool _loggedFail;

        internal static bool Apply(Harmony h)
        {
            var condType = TypeIndex.Find("loaforcsSoundAPI.SoundPacks.Data.Conditions.Conditional");
            var baseType = TypeIndex.Find("loaforcsSoundAPI.SoundPacks.Data.Conditions.Condition");
            var notType = TypeIndex.Find("loaforcsSoundAPI.SoundPacks.Conditions.NotCondition");
            var gateType = TypeIndex.Find("loaforcsSoundAPI.SoundPacks.Conditions.LogicGateCondition");
            _invalid = TypeIndex.Find("loaforcsSoundAPI.SoundPacks.Data.Conditions.InvalidCondition");
            _dungeonName = TypeIndex.Find("loaforcsSoundAPI.LethalCompany.Conditions.Dungeon.DungeonNameCondition");
            // Without these core types nothing is patched. The LethalLevelLoader tag types are
            // optional and are checked separately below.
            if (condType == null || baseType == null || notType == null || gateType == null || _dungeonName == null) return false;

            var tagOpen = TypeIndex.Find("loaforcsSoundAPI.LethalCompany.Conditions.OtherMods.LethalLevelLoader.LLLTagCondition`1");
            var lllFlow = TypeIndex.Find("LethalLevelLoader.ExtendedDungeonFlow");
            if (tagOpen != null && lllFlow != null)
            {
                // LLLTagCondition is generic, so the type closed over ExtendedDungeonFlow is built
                // here to allow an exact GetType() comparison.
                _lllDungeonTag = tagOpen.MakeGenericType(lllFlow);
                _tagValue = AccessTools.Property(_lllDungeonTag, "Value");
                var dm = TypeIndex.Find("LethalLevelLoader.DungeonManager");
                // _currentLllFlow or _tryGetTag may stay null. EvaluateBroken then treats a tag
                // condition as a failure and returns false instead of evaluating it.
                _currentLllFlow = dm != null ? AccessTools.Property(dm, "CurrentExtendedDungeonFlow") : null;
                _tryGetTag = AccessTools.Method(lllFlow, "TryGetTag", new[] { typeof(string) });
            }

            _evaluate = AccessTools.Method(baseType, "Evaluate");
            _nameValue = AccessTools.Property(_dungeonName, "Value");
            var condField = AccessTools.Field(condType, "<Condition>k__BackingField");
            var notField = AccessTools.Field(notType, "<Condition>k__BackingField");
            if (condField == null || notField == null) return false;
            _conditionalChild = AccessTools.FieldRefAccess<object>(condType, condField.Name);
            _notChild = AccessTools.FieldRefAccess<object>(notType, notField.Name);
            _dungeonGenerator = AccessTools.Field(typeof(RoundManager), "dungeonGenerator");
            // Every member used on the evaluation paths must be found before any patch is applied,
            // so a partial lookup leaves the library untouched.
            if (_evaluate == null || _nameValue == null || _conditionalChild == null || _notChild == null || _dungeonGenerator == null) return false;

            var condEval = AccessTools.Method(condType, "Evaluate");
            var notEval = AccessTools.Method(notType, "Evaluate");
            var andMethod = AccessTools.Method(gateType, "And");
            var orMethod = AccessTools.Method(gateType, "Or");
            if (condEval == null || notEval == null || andMethod == null || orMethod == null) return false;

            // Each prefix returns false, skipping the original, only when it has produced __result
            // itself.
            h.Patch(condEval, prefix: new HarmonyMethod(typeof(SoundApiDungeonFix), nameof(ConditionalPrefix)));
            h.Patch(notEval, prefix: new HarmonyMethod(typeof(SoundApiDungeonFix), nameof(NotPrefix)));
            h.Patch(andMethod, prefix: new HarmonyMethod(typeof(SoundApiDungeonFix), nameof(AndPrefix)));
            h.Patch(orMethod, prefix: new HarmonyMethod(typeof(SoundApiDungeonFix), nameof(OrPrefix)));

            // Retire le postfixe Reporting de soundapi sur RoundManager.GenerateNewFloor, s'il est présent.
            var rmPatchType = TypeIndex.Find("loaforcsSoundAPI.LethalCompany.Patches.RoundManagerPatch");
            // Only SoundAPI's Reporting postfix is removed, and only when GetPatchInfo shows it
            // attached to GenerateNewFloor. Other patches on that method stay in place.
            var broken = rmPatchType != null ? AccessTools.Method(rmPatchType, "Reporting") : null;
            var genMethod = AccessTools.Method(typeof(RoundManager), "GenerateNewFloor");
            if (broken != null && genMethod != null)
            {
                var info = Harmony.GetPatchInfo(genMethod);
                bool present = false;
                if (info != null)
                    foreach (var p in info.Postfixes)
                        if (p.PatchMethod == broken) { present = true; break; }
                if (present) h.Unpatch(genMethod, broken);
            }

            return true;
        }

        /// <summary>
        /// Matches only the exact recognized types, so subclasses are not intercepted. Null is
        /// never recognized.
        /// </summary>
        private static bool IsBroken(object c)
        {
            if (c == null) return false;
            var t = c.GetType();
            return t == _dungeonName || (_lllDungeonTag != null && t == _lllDungeonTag);
        }

        /// <summary>
        /// When the wrapped condition is recognized, __result receives the local evaluation and the
        /// original Evaluate is skipped. Otherwise returning true lets the original run.
        /// </summary>
        private static bool ConditionalPrefix(object __instance, ref bool __result)
        {
            var inner = _conditionalChild(__instance);
            if (!IsBroken(inner)) return true;
            __result = EvaluateBroken(inner);
            return false;
        }

        private static bool NotPrefix(object __instance, ref bool __result)
        {
            var inner = _notChild(__instance);
            if (!IsBroken(inner)) return true;
            // A NOT over a recognized condition inverts the local value. A failed evaluation
            // returns false, so the NOT then yields true.
            __result = !EvaluateBroken(inner);
            return false;
        }

        /// <summary>
        /// __0 is taken as the array of conditions and __1 as the context passed to each one. The
        /// gate is rebuilt here only if at least one element is recognized. An empty or null array
        /// therefore goes to the original.
        /// </summary>
        private static bool AndPrefix(object __0, object __1, ref bool __result)
        {
            var list = __0 as object[];
            if (!HasBroken(list)) return true;
            // The scan starts at true and stops at the first invalid or false element. For
            // example, [name matches, other condition false] ends false at the second element.
            __result = true;
            foreach (var cond in list)
            {
                if (cond != null && cond.GetType() == _invalid) { __result = false; break; }
                if (!Eval(cond, __1)) { __result = false; break; }
            }
            return false;
        }

        private static bool OrPrefix(object __0, object __1, ref bool __result)
        {
            var list = __0 as object[];
            if (!HasBroken(list)) return true;
            __result = false;
            foreach (var cond in list)
            {
                // An invalid element reached before any true one makes the whole OR false, even
                // when a later element would be true.
                if (cond != null && cond.GetType() == _invalid) { __result = false; break; }
                if (Eval(cond, __1)) { __result = true; break; }
            }
            return false;
        }

        private static bool HasBroken(object[] list)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Length; i++) if (IsBroken(list[i])) return true;
            return false;
        }

        /// <summary>
        /// Evaluates one gate element: null counts as false, recognized conditions use the local
        /// evaluation, and any other condition calls the base Condition.Evaluate by reflection with
        /// the gate's context.
        /// </summary>
        private static bool Eval(object c, object context)
        {
            if (c == null) return false;
            if (IsBroken(c)) return EvaluateBroken(c);
            return (bool)_evaluate.Invoke(c, new[] { context });
        }

        /// <summary>
        /// Évalue une condition d'intérieur repérée : nom du DungeonFlow courant pour DungeonNameCondition,
        /// tag de DungeonManager.CurrentExtendedDungeonFlow (LethalLevelLoader) pour la condition de tag.
        /// En cas d'échec, la condition est considérée fausse.
        /// </summary>
        private static bool EvaluateBroken(object c)
        {
            // Any exception, including one thrown by the reflected TryGetTag or a property getter,
            // becomes a false result with the one-time warning.
            try
            {
                if (!_loggedUse)
                {
                    _loggedUse = true;
                    Plugin.Log.LogInfo("SoundAPI : condition d'intérieur évaluée par le correctif (" + c.GetType().Name + ").");
                }
                if (c.GetType() == _dungeonName)
                {
                    var current = CurrentFlowName();
                    // The name comparison ignores case. If no current flow name can be read, the
                    // condition is false without a warning.
                    return current != null && string.Equals(_nameValue.GetValue(c, null) as string, current, StringComparison.OrdinalIgnoreCase);
                }
                // Only the tag condition reaches this point, because IsBroken recognizes just the
                // two types.
                if (_currentLllFlow == null || _tryGetTag == null) return Fail("tag d'intérieur LethalLevelLoader illisible (DungeonManager.CurrentExtendedDungeonFlow introuvable)");
                var flow = _currentLllFlow.GetValue(null, null);
                // The second test catches a destroyed Unity object, which Unity's overloaded ==
                // reports as null. When there is no current flow, the result is false without a
                // warning.
                if (flow == null || (flow is UnityEngine.Object uf && uf == null)) return false;
                object tag = _tagValue != null ? _tagValue.GetValue(c, null) : null;
                // The condition's Value goes to TryGetTag as its only argument. If Value was not
                // found, null is passed.
                return (bool)_tryGetTag.Invoke(flow, new[] { tag });
            }
            catch (Exception e)
            {
                return Fail(e.GetType().Name + " : " + e.Message);
            }
        }

        private static bool Fail(string why)
        {
            if (!_loggedFail) { _loggedFail = true; Plugin.Log.LogWarning("SoundAPI : condition d'intérieur non évaluée (" + why + "), considérée fausse."); }
            return false;
        }

        /// <summary>
        /// Follows RoundManager.Instance, then its dungeonGenerator field, then that object's
        /// Generator member and then its DungeonFlow field, and returns the flow asset's name. It
        /// returns null at the first missing link.
        /// </summary>
        private static string CurrentFlowName()
        {
            var rm = RoundManager.Instance;
            if (rm == null) return null;
            var dg = _dungeonGenerator.GetValue(rm);
            if (dg == null || (dg is UnityEngine.Object udg && udg == null)) return null;
            // The member is looked up on the first runtime type seen and then reused for later
            // calls without checking the type again.
            if (_generator == null) _generator = (MemberInfo)AccessTools.Field(dg.GetType(), "Generator") ?? AccessTools.Property(dg.GetType(), "Generator");
            var gen = _generator is FieldInfo fg ? fg.GetValue(dg) : (_generator as PropertyInfo)?.GetValue(dg, null);
            if (gen == null) return null;
            if (_flow == null) _flow = AccessTools.Field(gen.GetType(), "DungeonFlow");
            var flow = _flow != null ? _flow.GetValue(gen) as UnityEngine.Object : null;
            return flow != null ? flow.name : null;
        }
    }
}
