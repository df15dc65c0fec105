using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeldaRex
{
    /// <summary>
    /// Diagnostic : écrit une fois, avec la pile d'appels, quelques messages de Unity
    /// (reconstruction de graphique pendant une reconstruction, son lancé sur une
    /// source éteinte, son demandé sans son, agent créé hors du maillage), un par
    /// appelant, ainsi que les sons d'animation joués sur une source éteinte, un par
    /// objet.
    /// </summary>
    static class CaretRebuildDiagnostic
    {
        /// <summary>
        /// Caps for each message kind: rebuild errors 2, disabled-source warnings 6, null-clip
        /// warnings 4, animation sounds 6, off-mesh agents 6. Once a cap is reached, that kind is
        /// no longer inspected or written.
        /// </summary>
        static int _caret;
        static int _audio;
        static int _nullClip;
        static int _anim;
        static int _navAgent;
        /// <summary>
        /// Three message kinds share this set. The "vide|" and "nav|" prefixes keep the same caller
        /// counted separately for each kind. Entries are never removed.
        /// </summary>
        static readonly HashSet<string> _callers = new HashSet<string>();
        static readonly HashSet<string> _animSeen = new HashSet<string>();
        static bool _hooked;

        internal static bool Apply(Harmony h)
        {
            // Apply may run more than once. The flag keeps OnLog subscribed a single time, so each
            // message is not handled twice.
            if (!_hooked)
            {
                Application.logMessageReceived += OnLog;
                _hooked = true;
            }

            // À chaque son joué par une animation, on note (une fois par objet) si
            // la source de son est éteinte ou absente.
            var before = new HarmonyMethod(typeof(CaretRebuildDiagnostic), "BeforeAnimationSound");
            // Only parameterless PlayAudio* methods declared on this class itself are patched.
            // Inherited methods and overloads with parameters are left alone.
            foreach (var m in typeof(PlayAudioAnimationEvent).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (m.Name.StartsWith("PlayAudio", StringComparison.Ordinal) && m.GetParameters().Length == 0)
                    h.Patch(m, prefix: before);
            }
            return true;
        }

        static void BeforeAnimationSound(PlayAudioAnimationEvent __instance, MethodBase __originalMethod)
        {
            try
            {
                if (_anim >= 6 || __instance == null || __originalMethod == null) return;
                string which = __originalMethod.Name;
                // PlayAudio2RandomClip and the PlayAudioB* methods use the second source. Every
                // other method uses the first.
                AudioSource src = which == "PlayAudio2RandomClip" || which.StartsWith("PlayAudioB", StringComparison.Ordinal)
                    ? __instance.audioToPlayB : __instance.audioToPlay;
                if (src != null && src.enabled && src.gameObject.activeInHierarchy) return;
                // Hors PlayAudio2, le son n'est joué que si enableAudio est vrai : on
                // n'écrit que quand le son se serait vraiment joué.
                if (!__instance.enableAudio && which != "PlayAudio2") return;
                string path = PathOf(__instance.transform);
                // The key is path plus method, so one object using two PlayAudio methods can be
                // written twice. Two objects with the same path are written only once between
                // them.
                if (!_animSeen.Add(path + "|" + which)) return;
                _anim++;
                Plugin.Log.LogWarning("Diagnostic (son d'animation sur une source éteinte) : objet « " + path + " » (scène " + __instance.gameObject.scene.name + "), " + which + ", source " + (src == null ? "aucune" : "« " + PathOf(src.transform) + " » (composant allumé " + src.enabled + ", objet actif " + src.gameObject.activeInHierarchy + ")") + ", objet de l'animation actif " + __instance.gameObject.activeInHierarchy + ".");
            }
            catch (Exception) { }
        }

        static string PathOf(Transform t)
        {
            string path = t.name;
            int depth = 0;
            // At most ten ancestors are prepended. A deeper object shows a path cut off at the
            // top.
            for (Transform p = t.parent; p != null && depth < 10; p = p.parent, depth++)
                path = p.name + "/" + path;
            return path;
        }

        // Repère les messages surveillés ; l'écriture attend l'image suivante.
        static void OnLog(string condition, string stackTrace, LogType type)
        {
            // Output goes through a coroutine on Plugin.Instance. Messages arriving before it
            // exists are dropped without being counted.
            if (condition == null || Plugin.Instance == null) return;
            string what = null;
            string stack = null;
            if (type == LogType.Error && _caret < 2 && condition.IndexOf("for graphic rebuild while we are already inside a graphic rebuild loop", StringComparison.Ordinal) >= 0)
            {
                _caret++;
                what = "curseur du terminal";
                // The stack is taken inside the log callback. At the next frame it would show only
                // the coroutine.
                stack = Environment.StackTrace;
            }
            else if (type == LogType.Warning && _audio < 6 && condition.IndexOf("Can not play a disabled audio source", StringComparison.Ordinal) >= 0)
            {
                stack = Environment.StackTrace;
                string caller = FirstModFrame(stack);
                // une seule écriture par appelant
                if (!_callers.Add(caller)) return;
                _audio++;
                what = "son lancé sur une source éteinte, appelant " + caller;
            }
            else if (type == LogType.Warning && _nullClip < 4
                && condition.IndexOf("PlayOneShot was called with a null AudioClip", StringComparison.Ordinal) >= 0)
            {
                // un son demandé sans son : on veut savoir qui le demande
                stack = Environment.StackTrace;
                string caller = FirstModFrame(stack);
                // une seule écriture par appelant
                if (!_callers.Add("vide|" + caller)) return;
                _nullClip++;
                what = "son demandé sans son, appelant " + caller;
            }
            else if (type == LogType.Warning && _navAgent < 6
                && condition.IndexOf("Failed to create agent because it is not close enough to the NavMesh", StringComparison.Ordinal) >= 0)
            {
                // un ennemi créé hors du maillage : la pile et la dernière apparition
                // vue par OutsideSpawnOffNavMeshFix disent d'où il vient
                stack = Environment.StackTrace;
                string caller = FirstModFrame(stack);
                if (!_callers.Add("nav|" + caller)) return;
                _navAgent++;
                what = "agent de déplacement créé hors du maillage, appelant " + caller;
                if (caller.IndexOf("Spawn", StringComparison.Ordinal) >= 0 && OutsideSpawnOffNavMeshFix.Last != null)
                    what += " ; dernière apparition vue par le correctif 28 : " + OutsideSpawnOffNavMeshFix.Last;
            }
            if (what != null)
                Plugin.Instance.StartCoroutine(WriteNextFrame(what, condition, stack));
        }

        // Première ligne de la pile qui ne vient ni de Unity, ni du système, ni de
        // MonoMod, ni de ce diagnostic : c'est à ce niveau qu'on classe les appelants
        static string FirstModFrame(string stack)
        {
            foreach (var raw in stack.Split('\n'))
            {
                string line = raw.Trim();
                // Only frames like "at Ns.Type.Method (args) ..." are considered. Cutting at " ("
                // turns "at Ns.Type.Play (System.Single x) [0x0]" into "Ns.Type.Play", so
                // overloads count as one caller.
                if (!line.StartsWith("at ", StringComparison.Ordinal)) continue;
                string name = line.Substring(3);
                int space = name.IndexOf(" (", StringComparison.Ordinal);
                if (space > 0) name = name.Substring(0, space);
                if (name.StartsWith("UnityEngine.", StringComparison.Ordinal) || name.StartsWith("System.", StringComparison.Ordinal)
                    || name.StartsWith("MonoMod.", StringComparison.Ordinal) || name.Contains("CaretRebuildDiagnostic")
                    || line.Contains("(wrapper")) continue;
                return name;
            }
            // "?" is returned when every frame is filtered out. All such callers then share one
            // key, so only the first of them is written.
            return "?";
        }

        // Écrit le message et la pile relevée à l'image suivante
        static System.Collections.IEnumerator WriteNextFrame(string what, string condition, string stack)
        {
            yield return null;
            Plugin.Log.LogWarning("Diagnostic (" + what + ") : « " + condition + " » ; pile au moment du message :\n" + stack);
        }
    }
}
