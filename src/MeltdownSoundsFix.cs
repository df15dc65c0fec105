/*
 * Finds another assembly's meltdown handler, plugin, shockwave and sound-replacement types by name
 * and caches their reflected members so the runner can read them every frame. Apply must return
 * true before anything else here is used, because every helper reads the members it stores. The
 * default meltdown music is read once and handed to a background thread that builds a stretched,
 * louder copy. FinishMusicIfReady, called from the runner on the main thread, turns the finished
 * samples into an AudioClip. The other helpers make explosion sources audible everywhere, add a
 * companion source that plays the original explosion clip, and swap the shockwave clip for a
 * louder soft-clipped copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Static state shared by every caller; the settings below are read live, so changing them
    /// affects the next frame or the next clip that is built.
    /// </summary>
    internal static class MeltdownSoundsFix
    {
        // ---- réglages -----------------------------------------------------

        internal static bool MusicLayer = true;
        /// <summary>
        /// When true, MakeExplosionHeard sets every explosion source's spatialBlend to 0 so it no
        /// longer fades with distance.
        /// </summary>
        internal static bool ExplosionEverywhere = true;
        /// <summary>
        /// Gates both the preloading of the original explosion clip and the companion sources added
        /// next to each explosion source.
        /// </summary>
        internal static bool OriginalExplosionToo = true;
        /// <summary>
        /// Passed to TimeStretch.AccelerateEnd as the gain applied to the prepared music.
        /// </summary>
        internal static float LayerGain = 3f;
        /// <summary>
        /// StartVolume and EndVolume are the two ends of the runner's lerp over meltdown progress,
        /// before the fade and the user music volume are applied.
        /// </summary>
        internal static float StartVolume = 0.4f;
        internal static float EndVolume = 1f;
        /// <summary>
        /// Length in seconds of the end of the music that AccelerateEnd speeds up.
        /// </summary>
        internal static float RampSeconds = 30f;
        /// <summary>
        /// Playback speed reached at the end of the ramp; 1.15 is logged as "+15 %".
        /// </summary>
        internal static float MaxSpeed = 1.15f;
        /// <summary>
        /// Sample multiplier for the shockwave clip; at 1.001 or below, BoostShockwave leaves the
        /// clip untouched.
        /// </summary>
        internal static float ShockwaveGain = 2f;
        /// <summary>
        /// Length of the closing fade: with 10 s and 5 s left, the envelope is 0.5. Zero or less
        /// turns the fade off.
        /// </summary>
        internal static float FadeOutSeconds = 10f;
        /// <summary>
        /// Multiplier applied to the explosion source's volume to get the companion source's
        /// volume.
        /// </summary>
        internal static float OriginalExplosionVolume = 1f;

        // ---- handles des symboles FacilityMeltdown ------------------------

        internal static PropertyInfo HandlerInstance;
        /// <summary>
        /// Apply requires HandlerInstance, Timer, Started and Explosion; Shockwave and HandlerMusic
        /// may be null, and the runner checks them before use.
        /// </summary>
        internal static FieldInfo Timer;
        internal static FieldInfo Started;
        internal static FieldInfo Explosion;
        internal static FieldInfo Shockwave;
        internal static FieldInfo HandlerMusic;

        /// <summary>
        /// Static properties of the plugin type; _config and _clientConfig may be null, and the
        /// helpers then fall back to defaults.
        /// </summary>
        private static PropertyInfo _assets;
        private static PropertyInfo _config;
        private static PropertyInfo _clientConfig;

        /// <summary>
        /// Both stay null when the shockwave type is absent, and ShockwaveSource then returns null.
        /// </summary>
        private static Type _shockwaveType;
        private static FieldInfo _shockwaveSound;

        /// <summary>
        /// Members of the sound API's per-source data; all four are null when that type is not
        /// loaded, which turns off the replacement checks and the companions.
        /// </summary>
        private static MethodInfo _soundApiGetOrCreate;
        private static PropertyInfo _soundApiDisable;
        private static PropertyInfo _soundApiReal;
        private static PropertyInfo _soundApiReplacedWith;

        // ---- musique préparée hors du jeu ---------------------------------

        internal static AudioClip Processed;
        /// <summary>
        /// Handoff slot between the worker thread and the main thread: written once with
        /// Volatile.Write, read with Volatile.Read, then cleared once the clip exists.
        /// </summary>
        private static float[] _processedSamples;
        /// <summary>
        /// Format of the processed samples; _frames is the per-channel sample count that
        /// AccelerateEnd returns.
        /// </summary>
        private static int _channels;
        private static int _rate;
        private static int _frames;
        private static long _processMs;
        /// <summary>
        /// True from just before the worker starts until the clip is built or the worker fails, so
        /// no second preparation starts meanwhile.
        /// </summary>
        private static bool _preparing;

        /// <summary>
        /// The single hidden object that hosts the runner component.
        /// </summary>
        private static GameObject _runner;
        /// <summary>
        /// Boost cache: _shockBoosted is reused only while the shockwave still starts from the same
        /// clip as _shockOriginal.
        /// </summary>
        private static AudioClip _shockOriginal;
        private static AudioClip _shockBoosted;
        /// <summary>
        /// Cached once it is found; lookups are repeated until then.
        /// </summary>
        private static AudioClip _originalExplosion;

        /// <summary>
        /// Returns false, leaving the feature off, when the handler or plugin type cannot be found
        /// or a required member is missing.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            var handlerType = TypeIndex.Find("FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler");
            var pluginType = TypeIndex.Find("FacilityMeltdown.MeltdownPlugin");
            if (handlerType == null || pluginType == null)
            {
                return false;
            }

            // AccessTools returns null for a missing member, so the required ones are checked
            // together after all the lookups.
            HandlerInstance = AccessTools.Property(handlerType, "Instance");
            Timer = AccessTools.Field(handlerType, "meltdownTimer");
            Started = AccessTools.Field(handlerType, "meltdownStarted");
            Explosion = AccessTools.Field(handlerType, "explosion");
            Shockwave = AccessTools.Field(handlerType, "shockwave");
            HandlerMusic = AccessTools.Field(handlerType, "meltdownMusic");
            _assets = AccessTools.Property(pluginType, "assets");
            _config = AccessTools.Property(pluginType, "config");
            _clientConfig = AccessTools.Property(pluginType, "clientConfig");

            _shockwaveType = TypeIndex.Find("FacilityMeltdown.MeltdownSequence.Behaviours.Shockwave");
            _shockwaveSound = _shockwaveType != null
                ? AccessTools.Field(_shockwaveType, "sound") : null;

            var soundApi = TypeIndex.Find("loaforcsSoundAPI.Core.AudioSourceAdditionalData");
            _soundApiGetOrCreate = soundApi != null
                ? AccessTools.Method(soundApi, "GetOrCreate", new[] { typeof(AudioSource) }) : null;
            _soundApiDisable = soundApi != null ? AccessTools.Property(soundApi, "DisableReplacing") : null;
            _soundApiReal = soundApi != null ? AccessTools.Property(soundApi, "RealClip") : null;
            _soundApiReplacedWith = soundApi != null ? AccessTools.Property(soundApi, "ReplacedWith") : null;

            if (HandlerInstance == null || Timer == null || Started == null
                || Explosion == null || _assets == null)
            {
                return false;
            }

            // This first attempt may stop early while the clip is still loading; the runner
            // retries through FinishMusicIfReady.
            if (MusicLayer)
            {
                PrepareMusic();
            }

            // The runner is created only once; DontDestroyOnLoad keeps it across scene loads, and
            // the hide flags keep it out of the hierarchy and out of saving.
            if (_runner == null)
            {
                _runner = new GameObject("PeldaRex.Fusion");
                UnityEngine.Object.DontDestroyOnLoad(_runner);
                _runner.hideFlags = HideFlags.HideAndDontSave;
                _runner.AddComponent<MeltdownSoundsRunner>();
            }

            return true;
        }

        /// <summary>
        /// Returns at once when the clip is already built or a preparation is running; it reads the
        /// samples on the calling thread and only the processing runs on the worker.
        /// </summary>
        internal static void PrepareMusic()
        {
            if (Processed != null || _preparing)
            {
                return;
            }

            try
            {
                var assets = _assets.GetValue(null);
                var clip = assets != null
                    ? Traverse.Create(assets).Property("defaultMusic").GetValue() as AudioClip : null;
                if (clip == null)
                {
                    return;
                }

                // Asks Unity to load the data and gives up for now; the next FinishMusicIfReady
                // call tries again while MusicLayer is still true.
                if (clip.loadState != AudioDataLoadState.Loaded)
                {
                    clip.LoadAudioData();
                    return;
                }

                // Interleaved buffer: for a 10 s stereo clip at 48 kHz, that is 480000 frames × 2
                // = 960000 floats.
                var src = new float[clip.samples * clip.channels];
                // An unreadable clip turns MusicLayer off, so no retry follows.
                if (!clip.GetData(src, 0))
                {
                    Plugin.Log.LogWarning("Fusion : musique d'origine de FacilityMeltdown illisible ("
                        + clip.loadType + ", " + clip.loadState + ") ; pas de musique continue.");
                    MusicLayer = false;
                    return;
                }

                // Set before the thread starts, because the worker reads _channels and _rate.
                _channels = clip.channels;
                _rate = clip.frequency;
                // Set before starting so that calls made while the worker runs return at the guard
                // above.
                _preparing = true;

                var thread = new Thread(() =>
                {
                    var watch = Stopwatch.StartNew();
                    try
                    {
                        int frames;
                        // _frames and _processMs are written before the release write of the
                        // array, so a reader that sees the array also sees the matching frame
                        // count.
                        var result = TimeStretch.AccelerateEnd(src, _channels, _rate,
                            RampSeconds, MaxSpeed, LayerGain, out frames);
                        _frames = frames;
                        _processMs = watch.ElapsedMilliseconds;
                        Volatile.Write(ref _processedSamples, result);
                    }
                    catch (Exception e)
                    {
                        // Clearing _preparing lets the next FinishMusicIfReady start a fresh
                        // attempt, because MusicLayer stays true.
                        Plugin.Log.LogWarning("Fusion : préparation de la musique continue impossible ("
                            + e.GetType().Name + " : " + e.Message + ").");
                        _preparing = false;
                    }
                })
                {
                    // A background thread does not keep the process alive if the game quits during
                    // processing.
                    IsBackground = true,
                    Name = "Quareria musique fusion"
                };
                thread.Start();
            }
            catch (Exception e)
            {
                // Covers reflection or data-reading errors; MusicLayer is left unchanged here, so
                // the runner keeps retrying.
                Plugin.Log.LogWarning("Fusion : musique d'origine pas lue (" + e.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Called by the runner every frame, so the clip is created on Unity's main thread; it only
        /// retries preparation when no worker is running.
        /// </summary>
        internal static void FinishMusicIfReady()
        {
            if (Processed != null)
            {
                return;
            }

            var samples = Volatile.Read(ref _processedSamples);
            if (samples == null)
            {
                if (!_preparing && MusicLayer)
                {
                    PrepareMusic();
                }

                return;
            }

            // Cleared so the sample array is used only once; from now on a non-null Processed
            // makes every call return at once.
            _processedSamples = null;
            // Created with stream set to false so SetData can fill the whole clip at once.
            var clip = AudioClip.Create("Quareria musique de la fusion", _frames, _channels, _rate, false);
            clip.SetData(samples, 0);
            Processed = clip;
            _preparing = false;
            Plugin.Log.LogInfo("Fusion : musique continue prête (" + clip.length.ToString("0.0")
                + " s : début tel quel, " + RampSeconds.ToString("0")
                + " dernières secondes accélérées jusqu'à +"
                + Mathf.RoundToInt((MaxSpeed - 1f) * 100f)
                + " % sans changer la hauteur, gain ×" + LayerGain.ToString("0.0")
                + " ; calculée en " + _processMs + " ms hors du jeu).");
        }

        /// <summary>
        /// Returns the configured MeltdownTime in seconds, or 120 when the config or the value is
        /// missing or cannot be converted.
        /// </summary>
        internal static float MeltdownSeconds()
        {
            try
            {
                var config = _config != null ? _config.GetValue(null) : null;
                var value = config != null ? Traverse.Create(config).Property("MeltdownTime").GetValue() : null;
                return value != null ? Convert.ToSingle(value) : 120f;
            }
            catch (Exception)
            {
                return 120f;
            }
        }

        /// <summary>
        /// The config stores a percentage: 75 gives 0.75, and 150 is clamped to 1. It returns 1
        /// when the config or the value is missing or unreadable.
        /// </summary>
        internal static float MusicVolume01()
        {
            try
            {
                var config = _clientConfig != null ? _clientConfig.GetValue(null) : null;
                var value = config != null ? Traverse.Create(config).Property("MusicVolume").GetValue() : null;
                return value != null ? Mathf.Clamp01(Convert.ToSingle(value) / 100f) : 1f;
            }
            catch (Exception)
            {
                return 1f;
            }
        }

        /// <summary>
        /// Sets DisableReplacing on the sound API's data for this source so the API does not swap
        /// its clip. It does nothing when the API is absent, and any error is swallowed.
        /// </summary>
        internal static void NoSoundApiReplacement(AudioSource s)
        {
            try
            {
                if (_soundApiGetOrCreate == null || _soundApiDisable == null)
                {
                    return;
                }

                var identity = _soundApiGetOrCreate.Invoke(null, new object[] { s });
                if (identity != null)
                {
                    _soundApiDisable.SetValue(identity, true, null);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes every AudioSource under the explosion, inactive ones included, and logs its state.
        /// It makes the source 2D when needed and adds a (source, companion) pair to the list the
        /// runner keeps in step.
        /// </summary>
        internal static void MakeExplosionHeard(GameObject explosion, List<KeyValuePair<AudioSource, AudioSource>> companions)
        {
            try
            {
                var camera = Camera.main;
                // Falls back to the world origin when there is no main camera; this position is
                // only used for the distance shown in the log.
                var listener = camera != null ? camera.transform.position : Vector3.zero;
                var sources = explosion.GetComponentsInChildren<AudioSource>(true);
                if (sources.Length == 0)
                {
                    Plugin.Log.LogInfo("Fusion : explosion apparue, sans source de son.");
                }

                foreach (var source in sources)
                {
                    var state = "son 3D " + source.spatialBlend.ToString("0.00")
                        + ", distances " + source.minDistance.ToString("0") + "-" + source.maxDistance.ToString("0")
                        + " m (" + source.rolloffMode + "), à "
                        + Vector3.Distance(source.transform.position, listener).ToString("0")
                        + " m de l'écoute, volume " + source.volume.ToString("0.00")
                        + ", joue " + source.isPlaying
                        + ", allumée " + (source.enabled && source.gameObject.activeInHierarchy);

                    // Sources with a blend of 0.01 or less are treated as already 2D and left
                    // alone.
                    var made2D = ExplosionEverywhere && source.spatialBlend > 0.01f;
                    if (made2D)
                    {
                        source.spatialBlend = 0f;
                    }

                    Plugin.Log.LogInfo("Fusion : explosion « " + source.name + " » (" + state + ")"
                        + (made2D
                            ? " → passée en son « partout » : on l'entend aussi depuis le vaisseau."
                            : " ; rien à changer."));

                    var companion = AddOriginalExplosion(source);
                    if (companion != null)
                    {
                        companions.Add(new KeyValuePair<AudioSource, AudioSource>(source, companion));
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Fusion : explosion pas réglée (" + e.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Reads the clip of the first AudioSource in the explosion prefab. A clip whose name
        /// starts with the prefix checked below is not cached, so a replacement clip sitting in the
        /// prefab is not taken as the original, and the lookup runs again on the next call.
        /// </summary>
        internal static AudioClip OriginalExplosionClip()
        {
            if (_originalExplosion != null)
            {
                return _originalExplosion;
            }

            try
            {
                var assets = _assets.GetValue(null);
                var prefab = assets != null
                    ? Traverse.Create(assets).Property("facilityExplosionPrefab").GetValue() as GameObject : null;
                var source = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                var clip = source != null ? source.clip : null;
                if (clip != null && !clip.name.StartsWith("LethalResonance", StringComparison.OrdinalIgnoreCase))
                {
                    _originalExplosion = clip;
                }
            }
            catch (Exception)
            {
            }

            return _originalExplosion;
        }

        /// <summary>
        /// The runner calls this once per meltdown, when it starts, so the clip data can be loaded
        /// before the explosion needs it.
        /// </summary>
        internal static void PrepareOriginalExplosion()
        {
            if (!OriginalExplosionToo)
            {
                return;
            }

            var clip = OriginalExplosionClip();
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
        }

        /// <summary>
        /// Returns null unless companions are on and all the sound API members exist. The companion
        /// is a 2D child of the source, uses the same mixer group, has top priority, and its volume
        /// is scaled by OriginalExplosionVolume.
        /// </summary>
        private static AudioSource AddOriginalExplosion(AudioSource s)
        {
            if (!OriginalExplosionToo || _soundApiGetOrCreate == null
                || _soundApiReal == null || _soundApiReplacedWith == null)
            {
                return null;
            }

            var clip = OriginalExplosionClip();
            if (clip == null)
            {
                Plugin.Log.LogInfo("Fusion : son d'origine de l'explosion introuvable ; rien d'ajouté.");
                return null;
            }

            var go = new GameObject("QuareriaExplosionOrigine");
            go.transform.SetParent(s.transform, false);
            var companion = go.AddComponent<AudioSource>();
            companion.playOnAwake = false;
            companion.loop = false;
            companion.spatialBlend = 0f;
            companion.priority = 0;
            companion.dopplerLevel = 0f;
            companion.bypassReverbZones = true;
            companion.outputAudioMixerGroup = s.outputAudioMixerGroup;
            companion.volume = s.volume * OriginalExplosionVolume;
            string real;
            // Starts muted when the explosion is not currently replaced, so the original is not
            // heard twice; KeepCompanions changes this later.
            companion.mute = !IsReplaced(s, out real);
            // Done before the clip is assigned and played, so the sound API leaves the companion's
            // clip alone.
            NoSoundApiReplacement(companion);
            companion.clip = clip;
            // Plays even when muted, so unmuting later stays in step with the explosion source.
            companion.Play();
            // Lines the companion up with the source: a source at 1.2 s with a 4 s clip puts the
            // companion at 1.2 s. Times past the clip's length are skipped.
            if (s.isPlaying && s.time > 0f && s.time < clip.length)
            {
                companion.time = s.time;
            }

            Plugin.Log.LogInfo("Fusion : explosion d'origine de FacilityMeltdown (« " + clip.name + " », "
                + clip.length.ToString("0.0")
                + " s) jouée en plus, tant que LethalResonance remplace l'explosion"
                + (companion.mute
                    ? " (pas remplacée pour l'instant : muette)."
                    : " (LethalResonance joue « " + real + ", presque que des basses) : mélange des deux."));
            return companion;
        }

        /// <summary>
        /// True only when the sound API's data has a ReplacedWith value and the real clip is not
        /// the original explosion clip. The out text is a fragment that the log messages close with
        /// their own parenthesis. Any error gives false.
        /// </summary>
        internal static bool IsReplaced(AudioSource s, out string real)
        {
            real = null;
            try
            {
                var data = _soundApiGetOrCreate != null
                    ? _soundApiGetOrCreate.Invoke(null, new object[] { s }) : null;
                if (data == null || _soundApiReplacedWith.GetValue(data, null) == null)
                {
                    return false;
                }

                var realClip = _soundApiReal.GetValue(data, null) as AudioClip;
                if (realClip != null && realClip == OriginalExplosionClip())
                {
                    return false;
                }

                real = realClip != null
                    ? realClip.name + " » (" + realClip.length.ToString("0.0") + " s"
                    : "rien » (aucun son";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool IsReplaced(AudioSource s)
        {
            string real;
            return IsReplaced(s, out real);
        }

        /// <summary>
        /// Reads the sound field from the shockwave component on the object; returns null when the
        /// object, the type, the field or the component is missing.
        /// </summary>
        internal static AudioSource ShockwaveSource(GameObject shockwave)
        {
            if (shockwave == null || _shockwaveType == null || _shockwaveSound == null)
            {
                return null;
            }

            var component = shockwave.GetComponent(_shockwaveType);
            if (component == null)
            {
                return null;
            }

            return _shockwaveSound.GetValue(component) as AudioSource;
        }

        /// <summary>
        /// Swaps in a boosted copy of the source's clip and does nothing on null input, a gain at
        /// or below 1.001, or a clip that is already the boosted one. Errors are swallowed, leaving
        /// the clip unchanged.
        /// </summary>
        internal static void BoostShockwave(AudioSource s)
        {
            try
            {
                if (s == null || s.clip == null || ShockwaveGain <= 1.001f || s.clip == _shockBoosted)
                {
                    return;
                }

                // Builds the boosted copy again only when there is none yet or the source now
                // starts from a different clip than the cached one.
                if (_shockBoosted == null || _shockOriginal != s.clip)
                {
                    var clip = s.clip;
                    if (clip.loadState != AudioDataLoadState.Loaded)
                    {
                        clip.LoadAudioData();
                    }

                    var data = new float[clip.samples * clip.channels];
                    if (!clip.GetData(data, 0))
                    {
                        // Unreadable data leaves the original clip in place; the runner calls this
                        // only once per shockwave instance.
                        return;
                    }

                    for (var i = 0; i < data.Length; i++)
                    {
                        // Each sample is multiplied before the soft clip: 0.3 with a gain of 2
                        // becomes 0.6 before TimeStretch.SoftClip is applied.
                        data[i] = TimeStretch.SoftClip(data[i] * ShockwaveGain);
                    }

                    _shockBoosted = AudioClip.Create(clip.name + " (Quareria ×" + ShockwaveGain.ToString("0.0") + ")",
                        clip.samples, clip.channels, clip.frequency, false);
                    _shockBoosted.SetData(data, 0);
                    _shockOriginal = clip;
                }

                s.clip = _shockBoosted;
            }
            catch (Exception)
            {
            }
        }
    }
}
