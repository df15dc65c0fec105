using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    ///     Impulsion pour le mod Motion Tracker : son scan continu (Physics.OverlapCapsuleNonAlloc dans
    ///     MotionTrackerScript.Update) est remplacé par un retour vide, et un écran d'impulsion (PulseRadarScreen) est
    ///     attaché à chaque appareil. Ses réglages (portée, volume, hauteurs du bip) se lisent par réflexion sur sa
    ///     classe de configuration. NoScan garde son type (int) sur la pile.
    /// </summary>
    internal static class PulseMotionTrackerFix
    {
        internal static bool WavSounds;
        internal static bool SoundLog;

        internal static float Interval = 1.5f;
        internal static float Sweep = 1f;
        internal static float MoveSpeed = 0.3f;

        internal static Type Script;
        internal static FieldInfo BaseRadar, BlipParent, Led, BlipClip, Range, Volume, MinPitch, MaxPitch, BlipPool;

        private static int _changed;

        // --- sons d'essai : deux fichiers posés dans le dossier du plugin .dll, chargés si WavSounds est actif.
        //     Le fichier manquant, illisible ou refusé ramène à l'ORIGINAL : le bip de l'appareil. (Chaîne de lecture
        //     commune : WavReader.cs)
        internal const string SweepFile = "tracker_sweep.wav";
        internal const string ContactFile = "tracker_contact.wav";
        internal static AudioClip SweepClip, ContactClip;
        private static bool _wavLoaded;

        internal static bool Apply(Harmony h)
        {
            Script = TypeIndex.Find("MotionTracker.Patches.MotionTrackerScript");
            var configClass = TypeIndex.Find("MotionTrackerConfig");
            var update = Script != null ? AccessTools.Method(Script, "Update") : null;
            if (update == null || configClass == null) return false;
            BaseRadar = AccessTools.Field(Script, "baseRadar");
            BlipParent = AccessTools.Field(Script, "blipParent");
            Led = AccessTools.Field(Script, "LED");
            BlipClip = AccessTools.Field(Script, "trackerBlipClip");
            BlipPool = AccessTools.Field(Script, "blipPool");
            Range = AccessTools.Field(configClass, "MotionTrackerRange");
            Volume = AccessTools.Field(configClass, "MotionTrackerVolume");
            MinPitch = AccessTools.Field(configClass, "MotionTrackerMinPitch");
            MaxPitch = AccessTools.Field(configClass, "MotionTrackerMaxPitch");
            // Volume, MinPitch and MaxPitch may stay null; readers go through ReadFloat, which
            // then returns its fallback.
            if (BaseRadar == null || BlipParent == null || Led == null || BlipClip == null || BlipPool == null || Range == null) return false;
            if (WavSounds) LoadWavs();
            _changed = 0;
            h.Patch(update, postfix: new HarmonyMethod(typeof(PulseMotionTrackerFix), nameof(AttachRadar)),
                transpiler: new HarmonyMethod(typeof(PulseMotionTrackerFix), nameof(Transpiler)));
            // The transpiler runs inside Patch and sets _changed, so this reports whether exactly
            // one scan call was replaced. The reset above keeps a count from an earlier Apply from
            // leaking in.
            return _changed == 1;
        }

        // Le scan du balayage continu devient un retour vide gardant le type de l'original (int), où qu'il apparaisse dans
        // Update ; s'il n'y a pas exactement un endroit, Update reste inchangé.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var noScan = AccessTools.Method(typeof(PulseMotionTrackerFix), nameof(NoScan));
            var changed = 0;
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Call && list[i].opcode != OpCodes.Callvirt) continue;
                var m = list[i].operand as MethodInfo;
                // The five-parameter overload is required because NoScan must consume exactly
                // those five stack values and push the same int.
                if (m == null || m.Name != "OverlapCapsuleNonAlloc" || m.DeclaringType != typeof(Physics) || m.GetParameters().Length != 5) continue;
                // Labels and exception blocks move to the new call so branches and try regions
                // that targeted the old instruction still land on it.
                list[i] = new CodeInstruction(OpCodes.Call, noScan) { labels = list[i].labels, blocks = list[i].blocks };
                changed++;
            }
            _changed = changed;
            if (changed != 1)
            {
                Plugin.Log.LogWarning("Motion Tracker : recherche continue pas trouvée (" + changed + " endroit(s) au lieu de 1) ; appareil inchangé.");
                // Returning the untouched sequence leaves the scan in place; Apply then returns
                // false.
                return instructions;
            }
            return list;
        }

        /// <summary>
        /// The signature mirrors the replaced overload. A result of 0 hits means the caller never
        /// reads the results array.
        /// </summary>
        public static int NoScan(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask)
        {
            return 0;
        }

        // Postfix sur Update : attache l'écran d'impulsion une seule fois par appareil.
        private static void AttachRadar(MonoBehaviour __instance)
        {
            try
            {
                // Update runs every frame, so the component check limits attachment to once per
                // tracker.
                if (__instance != null && __instance.GetComponent<PulseRadarScreen>() == null)
                    __instance.gameObject.AddComponent<PulseRadarScreen>().Init(__instance);
            }
            catch (Exception) { }
        }

        internal static float ReadFloat(FieldInfo f, float fallback)
        {
            // Static fields are read with a null target. Any missing field, failed read or failed
            // conversion yields the fallback.
            try { return f != null ? Convert.ToSingle(f.GetValue(null)) : fallback; } catch (Exception) { return fallback; }
        }

        internal static AudioClip DeviceBlip()
        {
            // A missing or non-AudioClip value gives null.
            try { return BlipClip != null ? BlipClip.GetValue(null) as AudioClip : null; } catch (Exception) { return null; }
        }

        // Les deux sons d'essai, depuis le dossier du plugin .dll ;
        // manquant : ORIGINAL annoncé au log, illisible ou refusé : ORIGINAL annoncé en WARNING, retour à l'original
        internal static void LoadWavs()
        {
            if (_wavLoaded) return;
            // The flag is set before loading, so the files are read at most once, even when both
            // fail.
            _wavLoaded = true;
            var folder = PluginFolder();
            SweepClip = LoadClip(folder, SweepFile, "l'onde (balayage)");
            ContactClip = LoadClip(folder, ContactFile, "chaque contact");
        }

        private static string PluginFolder()
        {
            try
            {
                var location = Plugin.Instance != null && Plugin.Instance.Info != null ? Plugin.Instance.Info.Location : null;
                // When the plugin info gives no location, the assembly's own path is used.
                if (string.IsNullOrEmpty(location)) location = typeof(Plugin).Assembly.Location;
                return string.IsNullOrEmpty(location) ? null : System.IO.Path.GetDirectoryName(location);
            }
            catch (Exception) { return null; }
        }

        private static AudioClip LoadClip(string dir, string file, string role)
        {
            var path = dir != null ? System.IO.Path.Combine(dir, file) : file;
            // With no folder, the reader gets null instead of a bare file name; path is then only
            // shown in messages.
            var result = WavReader.Read(dir != null ? path : null);
            if (result.Mono == null)
            {
                var msg = "Motion Tracker : son d'essai « " + file + " » " + result.Error + " (" + path + ") : bip de l'appareil pour " + role + ".";
                // A missing file is expected and only logged as info; unreadable files warn.
                if (result.Missing) Plugin.Log.LogInfo(msg); else Plugin.Log.LogWarning(msg);
                return null;
            }
            try
            {
                // One channel with a non-streamed clip, so the sample count equals the mono buffer
                // length.
                var clip = AudioClip.Create("Quareria " + System.IO.Path.GetFileNameWithoutExtension(file), result.Mono.Length, 1, result.Rate, false);
                if (!clip.SetData(result.Mono, 0))
                {
                    Plugin.Log.LogWarning("Motion Tracker : son d'essai « " + file + " » refusé par Unity (SetData) : bip de l'appareil pour " + role + ".");
                    // A rejected clip is destroyed so it is not left behind unused.
                    UnityEngine.Object.Destroy(clip);
                    return null;
                }
                Plugin.Log.LogInfo("Motion Tracker : son d'essai « " + file + " » chargé pour " + role + " (" + Mathf.RoundToInt(result.Seconds * 1000f) + " ms, " + result.Rate + " Hz, " + result.Bits + " bits" + (result.Channels > 1 ? ", " + result.Channels + " canaux ramenés en mono" : "") + ").");
                return clip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Motion Tracker : son d'essai « " + file + " » pas créé (" + e.GetType().Name + " : " + e.Message + ") : bip de l'appareil pour " + role + ".");
                return null;
            }
        }
    }
}
