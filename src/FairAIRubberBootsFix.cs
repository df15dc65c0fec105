using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// FairAI cherche les bottes en caoutchouc de Lategame Upgrades sous un nom
    /// qu’il ne trouve pas : dans ses sables mouvants et son eau, les bottes
    /// sont ignorées. Si FairAI ne les voit pas, on fait passer la gêne lue et
    /// le compteur de gêne du joueur par les méthodes des bottes.
    /// </summary>
    internal static class FairAIRubberBootsFix
    {
        /// <summary>
        /// Both are set in Apply before any patch, and the shared transpiler reads them.
        /// </summary>
        private static MethodInfo _reduce;
        private static MethodInfo _clear;
        /// <summary>
        /// Counts inserted calls over both methods and is reset on each Apply.
        /// </summary>
        private static int _hits;

        internal static bool Apply(Harmony h)
        {
            Type qs = TypeIndex.Find("FairAI.Patches.QuickSandPatch");
            Type rb = TypeIndex.Find("MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player.RubberBoots");
            Type fp = TypeIndex.Find("FairAI.Plugin");
            if (qs == null || rb == null) return false;
            if (fp != null)
            {
                // FairAI voit déjà les bottes : rien à doubler.
                FieldInfo seen = AccessTools.Field(fp, "rubberBootsType");
                // A non-null rubberBootsType means FairAI already applies the boots itself, and
                // hooking them again would apply them twice.
                if (seen != null && seen.GetValue(null) != null)
                {
                    Plugin.Log.LogInfo("FairAI voit déjà Lategame Upgrades : rien à brancher.");
                    return false;
                }
            }
            // Exact signatures are required because the inserted calls take a float and an int
            // from the stack, so the parameter types must match.
            _reduce = AccessTools.Method(rb, "ReduceMovementHinderance", new Type[] { typeof(float) });
            _clear = AccessTools.Method(rb, "ClearMovementHinderance", new Type[] { typeof(int) });
            MethodInfo sand = AccessTools.Method(qs, "QuicksandEventsForPlayer");
            MethodInfo water = AccessTools.Method(qs, "StopSinkingLocalPlayerPatch");
            if (_reduce == null || _clear == null || sand == null || water == null) return false;
            HarmonyMethod tr = new HarmonyMethod(typeof(FairAIRubberBootsFix), nameof(Transpiler));
            _hits = 0;
            h.Patch(sand, transpiler: tr);
            // Harmony runs the transpiler inside Patch, so this snapshot splits the count between
            // the two methods.
            int a = _hits;
            h.Patch(water, transpiler: tr);
            // 3 points attendus dans chacune des deux méthodes.
            if (a != 3 || _hits != 6) Plugin.Log.LogWarning("FairAI bottes : " + a + " + " + (_hits - a) + " points branchés (3 + 3 attendus) : code de FairAI changé ?");
            else Plugin.Log.LogInfo("FairAI x Lategame Upgrades : bottes en caoutchouc rebranchées dans les sables mouvants et l’eau de FairAI (FairAI cherche LGU sous un autre nom, d’où son avertissement « MoreShipUpgrades assembly not found »).");
            // Reports success when at least one point was hooked, even if the counts differ.
            return _hits > 0;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo qsHindered = AccessTools.Field(typeof(QuicksandTrigger), "movementHinderance");
            FieldInfo playerHindered = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), "isMovementHindered");
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            for (int i = 0; i < list.Count; i++)
            {
                // quicksand.movementHinderance : la valeur lue passe par les bottes.
                if (list[i].opcode == OpCodes.Ldfld && list[i].operand is FieldInfo fi && fi == qsHindered)
                {
                    // The float just read is handed to the boots method, and its result takes its
                    // place. i++ skips the inserted call.
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Call, _reduce)); _hits++; i++;
                }
                // isMovementHindered ± 1 : le compteur passe par les bottes.
                else if (list[i].opcode == OpCodes.Ldfld && list[i].operand is FieldInfo fj && fj == playerHindered
                    && i + 2 < list.Count && list[i + 1].opcode == OpCodes.Ldc_I4_1
                    && (list[i + 2].opcode == OpCodes.Add || list[i + 2].opcode == OpCodes.Sub))
                {
                    // The call goes before the add or sub, so the constant 1 passes through the
                    // boots method, giving field ± Clear(1). i += 2 steps past the constant and
                    // the call.
                    list.Insert(i + 2, new CodeInstruction(OpCodes.Call, _clear)); _hits++; i += 2;
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Son ponctuel d’un Animation Event sans fichier : rien n’est joué au lieu
    /// de lancer un son vide.
    /// </summary>
    internal static class AnimationOneShotNoClipFix
    {
        /// <summary>
        /// _skipped counts every skipped play, while Said limits the log to 8 distinct objects.
        /// </summary>
        private static int _skipped;
        private static readonly HashSet<string> Said = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            int n = 0;
            foreach (string m in new[] { "PlayAudio1Oneshot", "PlayAudio2Oneshot", "PlayAudio3Oneshot" })
            {
                MethodInfo method = AccessTools.Method(typeof(PlayAudioAnimationEvent), m);
                if (method == null) continue;
                // Low priority lets higher-priority prefixes run first. Returning false skips the
                // original.
                h.Patch(method, prefix: new HarmonyMethod(typeof(AnimationOneShotNoClipFix), nameof(Prefix)) { priority = Priority.Low });
                n++;
            }
            // Patches already made stay in place even when a method was missing and false is
            // returned.
            return n == 3;
        }

        private static bool Prefix(PlayAudioAnimationEvent __instance, MethodBase __originalMethod)
        {
            try
            {
                // Events that also make an audible noise are left to the game.
                if (__instance == null || __instance.playAudibleNoise) return true;
                string m = __originalMethod.Name;
                // Any method name other than the first two reads audioClip3.
                AudioClip clip = m == "PlayAudio1Oneshot" ? __instance.audioClip : m == "PlayAudio2Oneshot" ? __instance.audioClip2 : __instance.audioClip3;
                if (clip != null) return true;
                _skipped++;
                string nom = __instance.name + " (" + m + ")";
                // The count test comes first, so once 8 names are logged the set stops growing.
                if (Said.Count < 8 && Said.Add(nom))
                    Plugin.Log.LogInfo("Son ponctuel d’animation sans fichier sur « " + (__instance.transform.parent != null ? __instance.transform.parent.name + "/" : "") + nom + " » : l’intérieur n’en fournit pas, rien joué (" + _skipped + " en tout).");
                return false;
            }
            catch { return true; } // en cas d’erreur, le jeu fait comme avant
        }
    }

    /// <summary>
    /// Avant chaque génération d’étage, un Animation Event sans aucun son reçoit
    /// les sons du modèle du jeu qui utilise le même contrôleur d’animation.
    /// </summary>
    internal static class AnimationSoundDonorFix
    {
        /// <summary>
        /// Seen keeps instance IDs across floors, so each object is filled at most once per
        /// session.
        /// </summary>
        private static int _total;
        private static readonly HashSet<int> Seen = new HashSet<int>();

        internal static bool Apply(Harmony h)
        {
            MethodInfo method = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor));
            if (method == null) return false;
            // First priority sets the clips before other prefixes of GenerateNewFloor run.
            h.Patch(method, prefix: new HarmonyMethod(typeof(AnimationSoundDonorFix), nameof(Prefix)) { priority = Priority.First });
            return true;
        }

        private static string Ctrl(PlayAudioAnimationEvent e)
        {
            Animator a = e.GetComponent<Animator>();
            return (a != null && a.runtimeAnimatorController != null) ? a.runtimeAnimatorController.name : null;
        }

        private static void Prefix()
        {
            try
            {
                // FindObjectsOfTypeAll also returns prefabs and other objects outside any loaded
                // scene.
                PlayAudioAnimationEvent[] all = Resources.FindObjectsOfTypeAll<PlayAudioAnimationEvent>();
                // Donneurs : par contrôleur d’animation, les trois sons des modèles
                // du jeu (objets hors scène) qui les ont tous. S’il y a plusieurs
                // jeux différents pour un même contrôleur, on n’en prend aucun
                // (null mémorisé).
                Dictionary<string, AudioClip[]> donor = new Dictionary<string, AudioClip[]>();
                foreach (PlayAudioAnimationEvent e in all)
                {
                    // Only objects outside a scene that have all three clips can donate.
                    if (e == null || e.gameObject.scene.IsValid() || e.audioClip == null || e.audioClip2 == null || e.audioClip3 == null) continue;
                    string ctrl = Ctrl(e);
                    if (ctrl == null) continue;
                    AudioClip[] k = { e.audioClip, e.audioClip2, e.audioClip3 };
                    if (!donor.TryGetValue(ctrl, out AudioClip[] prev)) donor[ctrl] = k;
                    else if (prev != null && (prev[0].name != k[0].name || prev[1].name != k[1].name || prev[2].name != k[2].name)) donor[ctrl] = null;
                }
                int n = 0;
                string ex = null;
                foreach (PlayAudioAnimationEvent e in all)
                {
                    if (e == null || e.audioClip != null || e.audioClip2 != null || e.audioClip3 != null) continue; // a déjà au moins un son
                    if (e.randomClips != null && e.randomClips.Length > 0) continue; // joue déjà les siens
                    string ctrl = Ctrl(e);
                    if (ctrl == null || !donor.TryGetValue(ctrl, out AudioClip[] k) || k == null) continue;
                    // Tested after the donor lookup, so an object with no donor now can still be
                    // filled on a later floor.
                    if (!Seen.Add(e.GetInstanceID())) continue; // première fois seulement
                    // Prefabs are in the list too, so instances later spawned from a filled prefab
                    // carry these clips.
                    e.audioClip = k[0];
                    e.audioClip2 = k[1];
                    e.audioClip3 = k[2];
                    n++;
                    if (ex == null) ex = (e.transform.parent != null ? e.transform.parent.name + "/" : "") + e.name + " (animation « " + ctrl + " »)";
                }
                if (n > 0)
                {
                    _total += n;
                    Plugin.Log.LogInfo("Sons d’animation absents : " + n + " objet(s) reçoivent les sons du modèle du jeu à la même animation, ex. " + ex + " ; " + _total + " en tout.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sons d’animation absents : " + e.GetType().Name + " : " + e.Message); }
        }
    }

    /// <summary>
    /// YPlay garde ses contrôleurs de boombox et de cruiser dans des
    /// dictionnaires où les objets détruits restent. À la destruction d’un
    /// contrôleur, on retire son entrée ; au branchement, on purge celles déjà
    /// détruites.
    /// </summary>
    internal static class YPlayDestroyedControllerFix
    {
        private static FieldInfo _boom, _cruiser;
        private static int _removed;
        private const int MaxLogged = 3;

        internal static bool Apply(Harmony h)
        {
            Type ctrl = TypeIndex.Find("YPlay.controller.Controller");
            Type boom = TypeIndex.Find("YPlay.BoomboxController");
            Type cruiser = TypeIndex.Find("YPlay.cruiser.CruiserController");
            if (ctrl == null || boom == null) return false;
            _boom = AccessTools.Field(boom, "BoomboxControllers");
            _cruiser = cruiser != null ? AccessTools.Field(cruiser, "CruiserControllers") : null;
            // DeclaredMethod takes only the OnDestroy declared on Controller itself.
            MethodInfo destroy = AccessTools.DeclaredMethod(ctrl, "OnDestroy");
            if (_boom == null || destroy == null) return false;
            // Finalizer : la purge se fait même si l’original lève une exception.
            h.Patch(destroy, finalizer: new HarmonyMethod(typeof(YPlayDestroyedControllerFix), nameof(Finalizer)));
            // Purge(null) removes entries whose value is null or already destroyed.
            int already = Purge(null);
            if (already > 0)
                Plugin.Log.LogInfo("YPlay Boombox : " + already + " boombox(es) déjà détruite(s) retirée(s) de sa liste.");
            return true;
        }

        private static int Purge(UnityEngine.Object gone)
        {
            int removed = 0;
            foreach (FieldInfo f in new[] { _boom, _cruiser })
            {
                IDictionary dict = f != null ? f.GetValue(null) as IDictionary : null;
                if (dict == null) continue;
                // Keys are collected first because a dictionary cannot be changed while it is
                // being enumerated.
                List<object> dead = new List<object>();
                foreach (DictionaryEntry e in dict)
                {
                    UnityEngine.Object o = e.Value as UnityEngine.Object;
                    // With a target, the cast to object compares references, so only that
                    // controller is removed even while it is being destroyed. Without a target,
                    // Unity's == catches destroyed objects, and values that are not Unity objects
                    // are removed too.
                    if (gone != null ? (object)o == gone : o == null) dead.Add(e.Key);
                }
                foreach (object k in dead)
                {
                    dict.Remove(k);
                    removed++;
                }
            }
            return removed;
        }

        private static Exception Finalizer(UnityEngine.Object __instance, Exception __exception)
        {
            try
            {
                // _removed counts destroy events that removed something. The third message states
                // that logging stops there.
                if (Purge(__instance) > 0 && ++_removed <= MaxLogged)
                    Plugin.Log.LogInfo("YPlay Boombox : boombox détruite retirée de sa liste (plus de message réseau envoyé à un objet disparu)" + (_removed == MaxLogged ? " ; message affiché " + MaxLogged + " fois au plus." : "."));
            }
            catch { }
            return __exception;
        }
    }
}
