/*
 * Installs a set of independent Harmony patches. Each one sits in its own static class whose Apply
 * looks up the target by reflection and returns false, without patching, when the target is absent
 * or has an unexpected shape. Targets are either game types or mod types located by full name
 * through TypeIndex.Find. Most patches are prefixes that adjust the original's arguments or state,
 * or that skip the original after doing a narrower version of its work; one rewrites IL with a
 * transpiler and one swallows exceptions with a finalizer. Each class keeps its own static flags
 * so its log messages appear once or under a count or time limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    internal static class RagdollTagFix
    {
        // constructeur des étiquettes : "PlayerRagdoll" + index ; largeur de la liste Tags
        private static bool _found;
        /// <summary>
        /// Makes the message about an out-of-range player id appear at most once per session.
        /// </summary>
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.DeclaredMethod(typeof(DeadBodyInfo), "Start", Type.EmptyTypes);
            if (m == null) return false;
            // Reset before patching and read right after, because Harmony runs the transpiler
            // inside Patch, so the return value says whether a call was actually rewritten.
            _found = false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(RagdollTagFix), nameof(Transpiler)));
            return _found;
        }

        /// <summary>
        /// Scans the IL of DeadBodyInfo.Start for the tag-format string and redirects the
        /// string.Format(string, object) call that follows it to TagFor. The arguments stay on the
        /// stack unchanged, so the rest of the method is untouched.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var stringFormat = AccessTools.Method(typeof(string), "Format", new Type[] { typeof(string), typeof(object) });
            var tag = AccessTools.Method(typeof(RagdollTagFix), nameof(TagFor));
            var list = new List<CodeInstruction>(instructions);
            bool loadTag = false;
            foreach (var ci in list)
            {
                // Arms the rewrite only after this exact literal, so unrelated Format calls
                // earlier in the method are left alone.
                if (ci.opcode == OpCodes.Ldstr && ci.operand as string == "PlayerRagdoll{0}") loadTag = true;
                else if (loadTag && stringFormat != null && ci.Calls(stringFormat))
                {
                    // TagFor has the same (string, object) -> string shape as the replaced Format
                    // overload, so swapping only the operand keeps the stack balanced. The flag is
                    // cleared so a later Format call needs the literal again.
                    ci.opcode = OpCodes.Call;
                    ci.operand = tag;
                    loadTag = false;
                    _found = true;
                }
            }
            return list;
        }

        /// <summary>
        /// Receives the id already boxed for Format. A non-int value counts as 0. Ids 1 to 3 map
        /// straight to their tag; every other id wraps into the four-entry table.
        /// </summary>
        private static string TagFor(string format, object playerObjectId)
        {
            int id = playerObjectId is int i ? i : 0;
            if (id >= 1 && id < Tags.Length) return Tags[id];
            // Positive modulo, so negative ids also land in range: id 5 gives 5 % 4 = 1,
            // "PlayerRagdoll1"; id -1 gives ((-1 % 4) + 4) % 4 = 3, "PlayerRagdoll3"; id 0 gives
            // index 0, "PlayerRagdoll".
            int j = ((id % Tags.Length) + Tags.Length) % Tags.Length;
            // Only ids of 4 and above are reported; 0 and negative ids are remapped silently.
            if (!_logged && id >= Tags.Length)
            {
                _logged = true;
                Plugin.Log.LogInfo("Corps des joueurs 5 et plus : étiquette PlayerRagdoll" + id + " inexistante, "
                    + Tags[j] + " utilisée à la place (plus d'erreur « Tag ... is not defined »). Message affiché une seule fois.");
            }
            return Tags[j];
        }

        /// <summary>
        /// Index 0 holds the untagged base name, so only indexes 0 to 3 exist and the table length
        /// drives the wrap-around in TagFor.
        /// </summary>
        private static readonly string[] Tags = { "PlayerRagdoll", "PlayerRagdoll1", "PlayerRagdoll2", "PlayerRagdoll3" };
    }

    internal static class ScissorsDiscardFix
    {
        private static FieldInfo _coroutine;
        private static Action<GrabbableObject> _baseDiscard;
        private static bool _loggedError;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("UsualScrap.Behaviors.SizableScissorsScript");
            MethodInfo m = t == null ? null : AccessTools.Method(t, "DiscardItem", Type.EmptyTypes);
            _coroutine = t == null ? null : AccessTools.Field(t, "coroutine");
            // The patch needs DiscardItem declared on the scissors type itself, not inherited, and
            // a Coroutine-typed coroutine field, because the prefix reads that field to decide
            // whether to take over.
            if (m == null || m.DeclaringType != t || _coroutine == null || _coroutine.FieldType != typeof(Coroutine))
            {
                return false;
            }
            // Delegate built from the base-class DiscardItem, so the prefix can run the parent's
            // discard logic without re-entering the patched override; without it the patch is not
            // installed.
            _baseDiscard = ObjetsUtil.DirectCall(ObjetsUtil.BaseMethod(t, "DiscardItem"));
            if (_baseDiscard == null)
            {
                return false;
            }
            h.Patch(m, prefix: new HarmonyMethod(typeof(ScissorsDiscardFix), nameof(Prefix)));
            return true;
        }

        // boucle en cours : comportement normal
        private static bool Prefix(GrabbableObject __instance)
        {
            try
            {
                // A non-null coroutine means a loop is running, so the original override runs and
                // stops it.
                if (__instance == null || _coroutine.GetValue(__instance) != null) return true;
                _baseDiscard(__instance);
                // With no loop to stop, only the base discard runs, and the holder's
                // activatingItem flag is cleared here because the skipped override is not there to
                // do it.
                if (__instance.playerHeldBy != null) __instance.playerHeldBy.activatingItem = false;
            }
            catch (Exception e)
            {
                if (!_loggedError)
                {
                    _loggedError = true;
                    Plugin.Log.LogWarning("UsualScrap : ciseaux, lâcher sans boucle à arrêter impossible (" + e.Message + ").");
                }
            }
            // Reached after success and after a caught exception alike, so the original override
            // is skipped in both cases.
            return false;
        }
    }

    internal static class NearOtherPlayersFix
    {
        // allPlayerScripts peut contenir un emplacement nul (joueur parti sans libération) : comparaison des distances au carré
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(PlayerControllerB), "NearOtherPlayers", new Type[] { typeof(float) });
            // The return type is checked because the prefix writes a bool into __result.
            if (m == null || m.ReturnType != typeof(bool)) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(NearOtherPlayersFix), nameof(Prefix)));
            return true;
        }

        // remplace l'original uniquement s'il existe au moins un emplacement nul
        private static bool Prefix(PlayerControllerB __instance, float __0, ref bool __result)
        {
            // The original keeps running whenever there is no round, no player array or no
            // instance.
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null || __instance == null) return true;
            bool hasNull = false;
            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] == null) { hasNull = true; break; }
            }
            // Without a null slot the original handles the call, so the replacement only runs in
            // the case it exists for.
            if (!hasNull) return true;
            bool near = false;
            Vector3 pos = __instance.transform.position;
            // __0 is the first argument, the radius. Squaring it lets distances be compared
            // without a square root: a radius of 10 is compared against a squared distance of 100.
            float squared = __0 * __0;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                // Empty slots, the calling player and slots not under player control are never
                // counted as nearby.
                if (p == null || p == __instance || !p.isPlayerControlled) continue;
                if ((pos - p.transform.position).sqrMagnitude < squared) { near = true; break; }
            }
            // The result is set from this scan and the original is skipped, so it never walks the
            // array with the null slot.
            __result = near;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Joueurs proches : une place de joueur pointait vers un personnage détruit, elle est ignorée. Message affiché une seule fois.");
            }
            return false;
        }
    }

    internal static class ExplosionWithoutMapFix
    {
        // true = dégâts en orbite conservés (effet graphique inchangé)
        internal static bool HurtInOrbit;
        private static bool _logged, _loggedError;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(Landmine), "SpawnExplosion");
            // Requires the static overload with at least seven parameters so the named prefix
            // parameters can bind to it.
            if (m == null || !m.IsStatic || m.GetParameters().Length < 7) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(ExplosionWithoutMapFix), nameof(Prefix)));
            return true;
        }

        private static void Prefix(Vector3 explosionPosition, ref bool spawnExplosionEffect, ref float killRange,
            ref float damageRange, ref int nonLethalDamage, GameObject overridePrefab)
        {
            if (!spawnExplosionEffect) return;
            var rm = RoundManager.Instance;
            // Only steps in when an effect is requested and no map-props container exists;
            // otherwise the original runs untouched.
            if (rm != null && rm.mapPropsContainer != null) return;
            var sor = StartOfRound.Instance;
            bool inOrbit = sor != null && sor.inShipPhase;
            // Cleared so the original, which still runs afterward since this prefix returns void,
            // does not spawn the effect itself; the prefix spawns it here instead, with no parent.
            spawnExplosionEffect = false;
            try
            {
                GameObject prefab = overridePrefab != null ? overridePrefab : (sor != null ? sor.explosionPrefab : null);
                if (prefab != null)
                {
                    // A supplied override prefab keeps its own orientation, while the default
                    // explosion prefab is turned -90 degrees around X.
                    Quaternion rot = overridePrefab != null ? Quaternion.identity : Quaternion.Euler(-90f, 0f, 0f);
                    var effect = UnityEngine.Object.Instantiate(prefab, explosionPosition, rot);
                    effect.SetActive(true);
                    // The effect has no container to be cleaned up with, so it is destroyed after
                    // 10 seconds.
                    UnityEngine.Object.Destroy(effect, 10f);
                }
            }
            catch (Exception e)
            {
                if (!_loggedError)
                {
                    _loggedError = true;
                    Plugin.Log.LogWarning("Explosion hors lune : effet visuel impossible (" + e.Message + ").");
                }
            }
            // Zeroing the ranges and the non-lethal damage before the original runs leaves it with
            // nothing to damage while the ship is in orbit, unless HurtInOrbit is set.
            if (inOrbit && !HurtInOrbit)
            {
                killRange = 0f;
                damageRange = 0f;
                nonLethalDamage = 0;
            }
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Explosion hors lune (" + (inOrbit ? "en orbite" : "sans carte chargée")
                    + ") : effet créé sans le conteneur de la lune" + (inOrbit && !HurtInOrbit ? ", sans dégâts en orbite" : "")
                    + ". Message affiché une seule fois.");
            }
        }
    }

    internal static class RubberDuckSaveFix
    {
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("Biodiversity.Items.DeveloperItems.RubberDuckBehaviour");
            MethodInfo m = t == null ? null : AccessTools.Method(t, "LoadItemSaveData", new[] { typeof(int) });
            // DeclaringType must match so the prefix is attached to the type's own override and
            // not to an inherited method.
            if (m == null || m.DeclaringType != t)
            {
                return false;
            }
            h.Patch(m, prefix: new HarmonyMethod(typeof(RubberDuckSaveFix), nameof(Prefix)));
            return true;
        }

        // l'hôte a déjà choisi la couleur
        private static bool Prefix()
        {
            // The host runs the original load; any other client skips it entirely and keeps
            // whatever state the host provides.
            if (Plugin.IsHost) return true;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Biodiversity : couleur du canard en caoutchouc laissée à l'hôte à l'arrivée (plus d'erreur _variantIndex). Message affiché une seule fois.");
            }
            return false;
        }
    }

    internal static class AutoinjectorSaveFix
    {
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("UsualScrap.Behaviors.ProductivityAutoinjectorScript");
            // Same lookup rule as the other save fixes: the method must be declared on the located
            // type itself.
            MethodInfo m = t == null ? null : AccessTools.Method(t, "LoadItemSaveData", new[] { typeof(int) });
            if (m == null || m.DeclaringType != t)
            {
                return false;
            }
            h.Patch(m, prefix: new HarmonyMethod(typeof(AutoinjectorSaveFix), nameof(Prefix)));
            return true;
        }

        private static bool Prefix()
        {
            // The host runs the original load; any other client skips it.
            if (Plugin.IsHost) return true;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("UsualScrap : état de l'autoinjecteur laissé à l'hôte à l'arrivée (plus d'erreur usedUp). Message affiché une seule fois.");
            }
            return false;
        }
    }

    internal static class ModDataLibFix
    {
        // GetTypes() du rappel protège la recherche d'attributs d'une dépendance partielle
        private static MethodInfo _registerType;
        private static MethodInfo _deregisterType;
        private static PropertyInfo _values;
        private static bool _loggedSkipped;

        internal static bool Apply(Harmony h)
        {
            var collector = TypeIndex.Find("LethalModDataLib.Features.ModDataAttributeCollector");
            var handler = TypeIndex.Find("LethalModDataLib.Features.ModDataHandler");
            if (collector == null) return false;
            MethodInfo registerAll = AccessTools.Method(collector, "RegisterModDataAttributes", Type.EmptyTypes);
            MethodInfo deregisterAll = AccessTools.Method(collector, "DeRegisterModDataAttributes", Type.EmptyTypes);
            _registerType = AccessTools.Method(collector, "RegisterModDataAttributes", new Type[] { typeof(string), typeof(Type), typeof(object), typeof(string) });
            _deregisterType = AccessTools.Method(collector, "DeRegisterModDataAttributes", new Type[] { typeof(Type) });
            _values = handler != null ? AccessTools.Property(handler, "ModDataValues") : null;
            // The per-type registration overload is required because the replacement calls it for
            // every type. Deregistration and the ModDataValues property are optional: the first is
            // patched only if found, and the second only feeds the log.
            if (registerAll == null || _registerType == null)
            {
                return false;
            }
            h.Patch(registerAll, prefix: new HarmonyMethod(typeof(ModDataLibFix), nameof(RegisterAllPrefix)));
            if (deregisterAll != null && _deregisterType != null)
                h.Patch(deregisterAll, prefix: new HarmonyMethod(typeof(ModDataLibFix), nameof(DeregisterAllPrefix)));
            return true;
        }

        /// <summary>
        /// Returns every type of the assembly. When some types fail to load, it returns the ones
        /// that did load, i.e. the non-null entries of the exception's type array, instead of
        /// throwing.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                var list = new List<Type>();
                foreach (Type t in e.Types) if (t != null) list.Add(t);
                return list;
            }
        }

        private static bool RegisterAllPrefix()
        {
            var missing = new List<string>();
            int parsed = 0;
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                // Plugins without a live instance have no assembly to scan; their GUID is
                // collected for the log, or "?" when even that is unavailable.
                if (info == null || info.Instance == null) { missing.Add(info?.Metadata?.GUID ?? "?"); continue; }
                parsed++;
                foreach (Type type in LoadableTypes(info.Instance.GetType().Assembly))
                {
                    // Registers each type under the owning plugin's GUID, passing null for the
                    // last two arguments.
                    _registerType.Invoke(null, new object[] { info.Metadata.GUID, type, null, null });
                }
            }
            if (!_loggedSkipped)
            {
                _loggedSkipped = true;
                // A value of -1 means the count could not be read, and the count is then left out
                // of the message.
                int values = -1;
                try { if (_values != null && _values.GetValue(null) is ICollection c) values = c.Count; } catch { }
                Plugin.Log.LogInfo("LethalModDataLib : " + parsed + " mods parcourus"
                    + (values >= 0 ? ", " + values + " données de mods enregistrées" : "")
                    + (missing.Count > 0 ? " ; mod(s) sans instance sauté(s) : " + string.Join(", ", missing.ToArray()) : "") + ".");
            }
            // The original whole-registration is always skipped, so the per-type loop above is the
            // only registration path.
            return false;
        }

        private static bool DeregisterAllPrefix()
        {
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (info == null || info.Instance == null) continue;
                foreach (Type type in LoadableTypes(info.Instance.GetType().Assembly))
                {
                    _deregisterType.Invoke(null, new object[] { type });
                }
            }
            // Same plugin and type traversal as registration, and again the original is always
            // skipped.
            return false;
        }
    }

    internal static class ReverbTriggerFix
    {
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(AudioReverbTrigger), "Start");
            if (m == null) return false;
            // VeryHigh priority places this prefix ahead of lower-priority prefixes, so they
            // already see the filtered array.
            h.Patch(m, prefix: new HarmonyMethod(typeof(ReverbTriggerFix), nameof(Prefix)) { priority = Priority.VeryHigh });
            return true;
        }

        // changements sans son retirés du tableau avant l'appel ; la zone reste active (catégorie de réverbération utile)
        private static void Prefix(AudioReverbTrigger __instance)
        {
            try
            {
                if (__instance == null || __instance.audioChanges == null) return;
                var all = __instance.audioChanges;
                int keep = 0;
                // Counts the entries that are non-null and have a clip. When all of them qualify,
                // the array is left as it is.
                for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].audio != null) keep++;
                if (keep == all.Length) return;
                var kept = new switchToAudio[keep];
                int k = 0;
                // Copies the kept entries in their original order: with 5 entries of which 2 lack
                // audio, keep is 3 and the new array holds the other 3.
                for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].audio != null) kept[k++] = all[i];
                __instance.audioChanges = kept;
                string planet = StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null
                    ? StartOfRound.Instance.currentLevel.PlanetName : "?";
                string key = planet + "|" + __instance.name;
                // The Count check comes first, so at most 50 distinct planet and zone pairs are
                // ever logged, and each pair is logged only once.
                if (Logged.Count < 50 && Logged.Add(key))
                    Plugin.Log.LogInfo("Ambiance sonore : " + (all.Length - keep) + " changement(s) sans son retiré(s)"
                        + " de la zone « " + __instance.name + " » (" + planet + ").");
            }
            catch (Exception)
            {
                // non-fatal
            }
        }
    }

    internal static class RemoteSpecialAnimationFix
    {
        // forcé uniquement pour les acteurs distants ; animation locale inchangée
        private static int _count;
        private static float _nextReport;

        internal static bool Apply(Harmony harmony)
        {
            var original = AccessTools.Method(typeof(PlayerControllerB), "UpdateSpecialAnimationValue");
            if (original == null || original.IsStatic) return false;
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(RemoteSpecialAnimationFix), nameof(Prefix)));
            return true;
        }

        // retourne l'original si l'acteur n'est pas un joueur distant correctement synchronisé
        private static bool Prefix(PlayerControllerB __instance)
        {
            try
            {
                NetworkManager manager = __instance != null ? __instance.NetworkManager : null;
                // The original runs for the local owner, and also whenever the object is not
                // spawned or networking is not active.
                if (manager == null || !manager.IsListening || !__instance.IsSpawned || __instance.OwnerClientId == manager.LocalClientId)
                    return true;
                // For a remote player only the rotation reset is done locally and the original is
                // skipped.
                __instance.ResetZAndXRotation();
            }
            catch (Exception)
            {
                // Any failure falls back to running the original.
                return true;
            }
            _count++;
            // _nextReport starts at 0, so the first skip is reported immediately; after that the
            // cumulative count is reported at most once every 600 seconds of unscaled time.
            if (Time.unscaledTime >= _nextReport)
            {
                _nextReport = Time.unscaledTime + 600f;
                Plugin.Log.LogInfo("Animation d'un autre joueur (LethalCCTV, poste de surveillance...) : " + _count
                    + " message(s) réservé(s) à son propriétaire non envoyé(s) jusqu'ici (plus d'erreur « Only the owner »).");
            }
            return false;
        }
    }

    internal static class RemnantsSceneFix
    {
        private static bool logged;

        public static bool Apply(Harmony harmony)
        {
            var type = TypeIndex.Find("Remnants.Behaviours.RegisterItemsBehaviour");
            var method = type != null ? AccessTools.Method(type, "StoreItemsRegisterAsScrap") : null;
            if (method == null) return false;
            // A finalizer runs whether or not the method threw, and receives the exception, if
            // any.
            harmony.Patch(method, finalizer: new HarmonyMethod(typeof(RemnantsSceneFix), nameof(Finalizer)));
            return true;
        }

        // l'exception est rattrapée, le mod suivant (BetterSprayPaint) reçoit son appel
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null && !logged)
            {
                logged = true;
                Plugin.Log.LogWarning("Remnants : erreur au chargement de la scène rattrapée ("
                    + __exception.GetType().Name + " : " + __exception.Message
                    + "). Les mods suivants (dont BetterSprayPaint) s'initialisent quand même.");
            }
            // Returning null tells Harmony to suppress any exception, so callers never see it;
            // only the first one is logged.
            return null;
        }
    }
}
