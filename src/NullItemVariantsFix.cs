using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Certains objets ont leur liste de variantes (<c>meshVariants</c> / <c>materialVariants</c>)
    /// à <c>null</c>, ce qui fait planter <c>SyncScrapValues</c>. On met des listes vides à la place
    /// du null, ce que le jeu sait déjà gérer. On vide aussi les variantes qu'un prefab sans
    /// MeshFilter / MeshRenderer ne peut pas recevoir. Fait au démarrage de la partie, et tout de
    /// suite si elle est déjà chargée.
    /// </summary>
    internal static class NullItemVariantsFix
    {
        internal static bool Apply(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                postfix: new HarmonyMethod(typeof(NullItemVariantsFix), nameof(Run)) { priority = Priority.First });
            // Start has already run in this case, so the postfix would never fire for the current
            // round.
            if (StartOfRound.Instance != null) Run(); // l'objet est déjà chargé si le mod est ajouté en cours de route
            return true;
        }

        private static void Run()
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || sor.allItemsList == null || sor.allItemsList.itemsList == null) return;
                List<string> fixedOnes = new List<string>();
                foreach (Item it in sor.allItemsList.itemsList)
                {
                    if (it == null) continue;
                    bool missing = false;
                    // An empty array stands for "no variants", which the game already handles. A
                    // null array is what fails.
                    if (it.meshVariants == null) { it.meshVariants = new Mesh[0]; missing = true; }
                    if (it.materialVariants == null) { it.materialVariants = new Material[0]; missing = true; }
                    // Des variantes que le prefab ne peut pas afficher (pas de MeshFilter / MeshRenderer) sont remplacées par une liste vide
                    if (it.spawnPrefab != null)
                    {
                        // Length is safe to read here because nulls were replaced just above.
                        if (it.meshVariants.Length > 0 && it.spawnPrefab.GetComponent<MeshFilter>() == null) { it.meshVariants = new Mesh[0]; missing = true; }
                        if (it.materialVariants.Length > 0 && it.spawnPrefab.GetComponent<MeshRenderer>() == null) { it.materialVariants = new Material[0]; missing = true; }
                    }
                    if (missing) fixedOnes.Add(it.itemName);
                }
                if (fixedOnes.Count > 0)
                    Plugin.Log.LogInfo("Objets sans liste de variantes (erreur SyncScrapValues) : listes vides posées pour " + fixedOnes.Count + " objet(s) : " + string.Join(", ", fixedOnes) + ".");
            }
            catch (Exception e)
            {
                // The exception is caught so a failure here does not break StartOfRound.Start.
                Plugin.Log.LogWarning("Variantes des objets : vérification impossible (" + e.Message + ").");
            }
        }
    }

    /// <summary>
    /// Chameleon — portes : <c>DoorMaterialsFixer.Apply</c> lit <c>name</c> sur des modèles ou
    /// matériaux parfois absents. On remplace chaque lecture de <c>name</c> par <see cref="SafeName"/>,
    /// qui renvoie un nom vide pour un objet absent, pour que le reste de la porte soit traité.
    /// </summary>
    internal static class ChameleonDoorNullMeshFix
    {
        private static int _seen;
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("Chameleon.Overrides.DoorMaterialsFixer");
            System.Reflection.MethodInfo m = t == null ? null : AccessTools.Method(t, "Apply");
            if (m == null) return false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(ChameleonDoorNullMeshFix), nameof(Transpiler)));
            return true;
        }
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo getName = AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name");
            System.Reflection.MethodInfo safe = AccessTools.Method(typeof(ChameleonDoorNullMeshFix), nameof(SafeName));
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int repl = 0;
            for (int i = 0; i < list.Count; i++)
            {
                System.Reflection.MethodInfo op = list[i].operand as System.Reflection.MethodInfo;
                if (op != null && op == getName)
                {
                    // SafeName takes the object from the stack and leaves a string, like the
                    // getter, so the stack stays the same. Labels and blocks are kept so branches
                    // and exception blocks still reach this spot.
                    list[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, safe) { labels = list[i].labels, blocks = list[i].blocks };
                    repl++;
                }
            }
            // With no match the method is returned unchanged.
            if (repl == 0) Plugin.Log.LogWarning("Chameleon (portes) : lecture des noms introuvable, correctif sans effet.");
            return list;
        }
        public static string SafeName(UnityEngine.Object o)
        {
            if (o != null) return o.name;
            // Only the first three absent objects are logged. The counter keeps counting after
            // that.
            if (_seen++ < 3) Plugin.Log.LogInfo("Chameleon (portes) : un modèle ou un matériau absent sur une porte est ignoré, la porte est laissée telle quelle (évite l'erreur DoorMaterialsFixer.Apply).");
            return string.Empty;
        }
    }

    /// <summary>
    /// LethalLevelLoader — quand un paquet dont le fichier est déjà ouvert (par un autre mod) va être
    /// ouvert une deuxième fois, on saute l'appel à <c>AssetBundle.LoadFromFileAsync</c>. Si l'entrée
    /// n'est pas encore initialisée, elle est retirée de la liste du chargeur à la frame suivante.
    /// </summary>
    internal static class LllAlreadyLoadedBundleSkip
    {
        private static System.Reflection.FieldInfo _bundle, _init, _state, _this, _infos;
        private static System.Reflection.PropertyInfo _fileName, _loaderInstance;
        internal static bool Apply(Harmony h)
        {
            Type infoT = TypeIndex.Find("LethalLevelLoader.AssetBundles.AssetBundleInfo");
            Type loaderT = TypeIndex.Find("LethalLevelLoader.AssetBundles.AssetBundleLoader");
            if (infoT == null || loaderT == null) return false;
            System.Reflection.MethodInfo load = AccessTools.Method(infoT, "LoadBundleRequest", Type.EmptyTypes);
            System.Reflection.MethodInfo move = load == null ? null : AccessTools.EnumeratorMoveNext(load);
            // The routine's fields for its state and for the entry it runs on. Without them Skip
            // cannot reach the entry, so nothing is patched.
            if (move != null) { _state = AccessTools.Field(move.DeclaringType, "<>1__state"); _this = AccessTools.Field(move.DeclaringType, "<>4__this"); }
            if (_state == null || _this == null) return false;
            _bundle = AccessTools.Field(infoT, "assetBundle");
            _init = AccessTools.Field(infoT, "hasInitialized");
            _fileName = AccessTools.Property(infoT, "AssetBundleFileName");
            _infos = AccessTools.Field(loaderT, "AssetBundleInfos");
            _loaderInstance = AccessTools.Property(loaderT, "Instance");
            if (move == null || _bundle == null || _init == null || _fileName == null || _infos == null || _loaderInstance == null) return false;
            h.Patch(move, transpiler: new HarmonyMethod(typeof(LllAlreadyLoadedBundleSkip), nameof(Transpiler)));
            return true;
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.Emit.ILGenerator il)
        {
            System.Reflection.MethodInfo loadFromFile = AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromFileAsync), new Type[] { typeof(string) });
            System.Reflection.MethodInfo skip = AccessTools.Method(typeof(LllAlreadyLoadedBundleSkip), nameof(Skip));
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);
            int anchor = -1;
            // Starts at 3 because the match reads back to i - 3.
            for (int i = 3; i < list.Count; i++)
            {
                System.Reflection.MethodInfo op = list[i].operand as System.Reflection.MethodInfo;
                // Matches ldarg.0, ldfld, then the call to LoadFromFileAsync(string). The check
                // goes in one instruction before that pair, so that instruction also runs only
                // when the load is kept.
                if (op != null && op == loadFromFile && list[i - 1].opcode == System.Reflection.Emit.OpCodes.Ldfld && list[i - 2].opcode == System.Reflection.Emit.OpCodes.Ldarg_0) { anchor = i - 3; break; }
            }
            if (anchor < 0) { Plugin.Log.LogWarning("LethalLevelLoader (paquet déjà ouvert) : ouverture du fichier introuvable, correctif sans effet."); return list; }
            System.Reflection.Emit.Label keep = il.DefineLabel();
            CodeInstruction first = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            // The labels that pointed at the anchor move to the inserted first instruction, so
            // every jump that reached the load now passes through the check. The anchor takes the
            // keep label, so a false result falls through to the load unchanged.
            first.labels.AddRange(list[anchor].labels); list[anchor].labels.Clear(); list[anchor].labels.Add(keep);
            list.InsertRange(anchor, new[] {
                first,
                new CodeInstruction(System.Reflection.Emit.OpCodes.Call, skip),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Brfalse, keep),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_0),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Ret)
            });
            return list;
        }

        public static bool Skip(object routine)
        {
            try
            {
                object info = _this.GetValue(routine); if (info == null) return false;
                UnityEngine.AssetBundle own = _bundle.GetValue(info) as UnityEngine.AssetBundle; if (own != null && own != null) return false; // cette entrée a déjà son paquet
                string file = _fileName.GetValue(info, null) as string; if (string.IsNullOrEmpty(file)) return false;
                string stem = System.IO.Path.GetFileNameWithoutExtension(file);
                UnityEngine.AssetBundle held = null;
                foreach (UnityEngine.AssetBundle loaded in UnityEngine.AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (loaded == null) continue;
                    string n = loaded.name;
                    // Either the full file name or the name without extension counts, ignoring
                    // case. For example, "moon.bundle" matches a loaded pack named "moon.bundle"
                    // or "moon".
                    if (string.Equals(n, file, StringComparison.OrdinalIgnoreCase) || string.Equals(n, stem, StringComparison.OrdinalIgnoreCase)) { held = loaded; break; }
                }
                // Every false return lets the normal load go ahead.
                if (held == null) return false;
                UnityEngine.MonoBehaviour loader = _loaderInstance.GetValue(null, null) as UnityEngine.MonoBehaviour; if (loader == null) return false;
                // Only an entry that never initialised is dropped. The removal waits a frame so
                // the loader's list does not change during the current step.
                if (!(bool)_init.GetValue(info)) loader.StartCoroutine(RemoveNextFrame(info));
                Plugin.Log.LogInfo("LethalLevelLoader : « " + file + " » est déjà ouvert par un autre mod (paquet « " + held.name + " ») ; pas de deuxième ouverture.");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("LethalLevelLoader (paquet déjà ouvert) : vérification impossible (" + e.Message + ")."); return false; }
        }

        private static System.Collections.IEnumerator RemoveNextFrame(object info)
        {
            // Waits one frame before touching the loader's list.
            yield return null;
            UnityEngine.Object loader = _loaderInstance.GetValue(null, null) as UnityEngine.Object;
            // If the loader or its list is gone by then, the entry is left in place.
            if (loader != null) { System.Collections.IList infos = _infos.GetValue(loader) as System.Collections.IList; if (infos != null) infos.Remove(info); }
        }
    }

    /// <summary>
    /// UniversalRadar — avant <c>CleanComponents</c>, on retire d'abord de la copie les MonoBehaviour
    /// marqués <c>RequireComponent</c>, pour que les composants dont ils dépendent puissent ensuite
    /// être retirés. Les listes de UniversalRadar lui-même (composants gardés, composants désactivés)
    /// sont respectées : ce qui y figure n'est pas touché.
    /// </summary>
    internal static class RadarCopyDependentsFirst
    {
        private static System.Reflection.FieldInfo _keep, _disable;
        private static int _said;
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("UniversalRadar.Patches.RadarContourPatches");
            System.Reflection.MethodInfo m = t == null ? null : AccessTools.Method(t, "CleanComponents", new[] { typeof(GameObject) });
            _keep = t == null ? null : AccessTools.Field(t, "keepTypes");
            _disable = t == null ? null : AccessTools.Field(t, "disableTypes");
            if (m == null || _keep == null || _disable == null) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(RadarCopyDependentsFirst), nameof(Prefix)));
            return true;
        }
        private static void Prefix(GameObject obj)
        {
            if (obj == null) return;
            try
            {
                System.Collections.Generic.HashSet<Type> keep = _keep.GetValue(null) as System.Collections.Generic.HashSet<Type>;
                System.Collections.Generic.HashSet<Type> disable = _disable.GetValue(null) as System.Collections.Generic.HashSet<Type>;
                int n = 0; System.Collections.Generic.List<string> removed = new System.Collections.Generic.List<string>();
                foreach (Component c in obj.GetComponents<Component>())
                {
                    // Every GameObject has a Transform, which cannot be removed.
                    if (c == null || c is Transform) continue;
                    Type ct = c.GetType();
                    // Types on UniversalRadar's own lists are left for it to handle.
                    if (keep != null && keep.Contains(ct)) continue;
                    if (disable != null && disable.Contains(ct)) continue;
                    // DestroyImmediate is used because Destroy only acts at the end of the frame,
                    // and CleanComponents would still see the dependents. Inherited
                    // RequireComponent attributes count too. A component that survives its
                    // destruction compares unequal to null, so it is listed as not removed.
                    if (c is MonoBehaviour && ct.IsDefined(typeof(RequireComponent), true)) { UnityEngine.Object.DestroyImmediate(c); removed.Add(ct.Name + (c == null ? "" : " (PAS retiré)")); n++; }
                }
                // At most 12 log lines over the session.
                if (n > 0 && _said++ < 12) Plugin.Log.LogInfo("Radar (UniversalRadar) : retirés en premier sur la copie « " + obj.name + " » : " + string.Join(", ", removed) + " ; reste : " + string.Join(", ", System.Linq.Enumerable.Select(obj.GetComponents<Component>(), x => x == null ? "?" : x.GetType().Name)) + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Radar (UniversalRadar) : nettoyage préalable impossible (" + e.Message + ")."); }
        }
    }

    /// <summary>
    /// LethalPerformance coupe l'effet de hauteur sur les groupes de voix des joueurs. On remplace
    /// sa décision : l'effet n'est coupé que si la hauteur lue dans le mixeur est proche de 1 ; sinon
    /// (hauteur changée par un autre mod, Little Company par exemple) il est gardé.
    /// </summary>
    internal static class VoicePitchBypassFix
    {
        private static System.Reflection.FieldInfo _groups, _bypass;
        private static System.Reflection.MethodInfo _setBypass;
        private static object _pitchShifter;
        private static bool[] _saidFor;
        private static int _said;

        internal static bool Apply(Harmony h)
        {
            Type soundT = TypeIndex.Find("LethalPerformance.Patches.Patch_SoundManager");
            Type mixerT = TypeIndex.Find("LethalPerformance.Audio.UnityAudioMixerNative");
            Type effectT = TypeIndex.Find("LethalPerformance.Audio.MixerEffect");
            System.Reflection.MethodInfo m = soundT == null ? null : AccessTools.Method(soundT, "ApplyVoiceBypass");
            if (m == null || mixerT == null || effectT == null) return false;
            _groups = AccessTools.Field(soundT, "s_VoiceGroups");
            _bypass = AccessTools.Field(soundT, "s_VoiceBypass");
            _setBypass = AccessTools.Method(mixerT, "TrySetEffectBypass");
            if (_groups == null || _bypass == null || _setBypass == null) return false;
            // Only valid while value 0 of this enum stays the pitch effect.
            _pitchShifter = Enum.ToObject(effectT, 0); // MixerEffect.PitchShifter
            h.Patch(m, prefix: new HarmonyMethod(typeof(VoicePitchBypassFix), nameof(DecideOnMixer)));
            return true;
        }

        // Remplace ApplyVoiceBypass : pour chaque groupe, on lit la hauteur dans le mixeur (à défaut,
        // celle du jeu) et on ne change l'état de l'effet que s'il diffère de celui voulu, ou si le
        // changement est forcé
        private static bool DecideOnMixer(SoundManager __0, bool __1)
        {
            try
            {
                SoundManager sm = __0;
                UnityEngine.Audio.AudioMixerGroup[] groups = (UnityEngine.Audio.AudioMixerGroup[])_groups.GetValue(null);
                bool[] bypass = (bool[])_bypass.GetValue(null);
                if (sm == null || groups == null || bypass == null || sm.diageticMixer == null) return true;
                // Bounded by both arrays, so a mismatch in length never indexes past either one.
                for (int i = 0; i < groups.Length && i < bypass.Length; i++)
                {
                    // A missing pitch array or a player index past its end reads as pitch 1.
                    float scripted = sm.playerVoicePitches != null && i < sm.playerVoicePitches.Length ? sm.playerVoicePitches[i] : 1f;
                    float live;
                    // GetFloat fails when the mixer does not expose this parameter, and then the
                    // game's value is used.
                    if (!sm.diageticMixer.GetFloat("PlayerPitch" + i, out live)) live = scripted;
                    // Within 0.025 of 1 counts as normal pitch, so the effect is bypassed. For
                    // example, 1.02 is bypassed, while 0.9 keeps the effect.
                    bool wanted = Mathf.Abs(live - 1f) <= 0.025f;
                    if (!__1 && wanted == bypass[i]) continue; // l'effet est déjà dans le bon état
                    // When the mixer refuses the change, the stored state is left as is, so the
                    // next call tries again.
                    if (!(bool)_setBypass.Invoke(null, new object[] { groups[i], _pitchShifter, wanted })) continue;
                    bypass[i] = wanted;
                    // Logged only when the mixer differs from 1 while the game's own value is 1,
                    // meaning another mod changed it. This happens once per player and at most 8
                    // times in all.
                    if (!wanted && Mathf.Abs(scripted - 1f) <= 0.025f && _said < 8 && (_saidFor == null || i >= _saidFor.Length || !_saidFor[i]))
                    {
                        // Growing the array drops the flags already set, so those players may be
                        // logged again.
                        if (_saidFor == null || _saidFor.Length < groups.Length) _saidFor = new bool[groups.Length];
                        _saidFor[i] = true; _said++;
                        Plugin.Log.LogInfo("Voix : effet de hauteur gardé pour le joueur " + i + " (hauteur " + live.ToString("0.00") + " dans le mixeur, Little Company par exemple) ; LethalPerformance l'aurait coupé.");
                    }
                }
                // For a Harmony prefix, false skips ApplyVoiceBypass and true lets it run.
                return false; // l'original n'est pas exécuté
            }
            catch (Exception) { return true; } // en cas d'erreur, l'original reprend la main
        }
    }
}
