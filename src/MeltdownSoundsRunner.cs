/*
 * A hidden, persistent component polls the meltdown handler every frame through the members cached
 * in MeltdownSoundsFix. While a meltdown runs, it preloads the original explosion, boosts each new
 * shockwave, and plays the prepared music on its own 2D source. The music position follows the
 * timer so the track ends at the explosion, while the volume rises and fades. Once the explosion
 * object exists, the music stops, the explosion sources are set up once, and companion mutes
 * follow the replacement state each frame. A different handler instance resets all per-meltdown
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeldaRex
{
    internal sealed class MeltdownSoundsRunner : MonoBehaviour
    {
        private AudioSource _layer;
        /// <summary>
        /// The handler these flags belong to; compared by reference to detect a new meltdown.
        /// </summary>
        private object _handler;
        private bool _exploded;
        private bool _saidPlay;
        private bool _saidShockPlay;
        private bool _prepared;
        private AudioSource _shockSource;
        /// <summary>
        /// Number of companion state changes logged so far; logging stops after six.
        /// </summary>
        private int _companionSays;

        /// <summary>
        /// Instance IDs of the shockwaves already boosted, so each one is handled once.
        /// </summary>
        private readonly HashSet<int> _shockSeen = new HashSet<int>();
        private readonly List<KeyValuePair<AudioSource, AudioSource>> _companions = new List<KeyValuePair<AudioSource, AudioSource>>();

        private void Update()
        {
            // When the plugin is gone, the runner stops its music and destroys its own object.
            if (Plugin.Instance == null)
            {
                StopLayer();
                Destroy(gameObject);
                return;
            }

            try
            {
                // Runs before the handler checks so the music clip gets built even when no
                // meltdown is active.
                MeltdownSoundsFix.FinishMusicIfReady();

                var handler = MeltdownSoundsFix.HandlerInstance.GetValue(null);
                var unity = handler as UnityEngine.Object;
                // The cast lets Unity's overloaded equality treat a destroyed handler as null,
                // which the plain reference check would miss.
                if (handler == null || unity == null)
                {
                    StopLayer();
                    _handler = null;
                    return;
                }

                // A new handler instance means a new meltdown, so every one-time flag, the
                // shockwave set and the companion list are reset.
                if (handler != _handler)
                {
                    _handler = handler;
                    _exploded = false;
                    _saidPlay = false;
                    _saidShockPlay = false;
                    _shockSeen.Clear();
                    _companions.Clear();
                    _companionSays = 0;
                    _prepared = false;
                }

                // The explosion takes priority: once it exists, the music stops and only the
                // companions are updated.
                var explosion = MeltdownSoundsFix.Explosion.GetValue(handler) as GameObject;
                if (explosion != null)
                {
                    StopLayer();
                    if (!_exploded)
                    {
                        _exploded = true;
                        _companions.Clear();
                        MeltdownSoundsFix.MakeExplosionHeard(explosion, _companions);
                    }

                    KeepCompanions();
                    return;
                }

                if (!(bool)MeltdownSoundsFix.Started.GetValue(handler))
                {
                    return;
                }

                if (!_prepared)
                {
                    _prepared = true;
                    MeltdownSoundsFix.PrepareOriginalExplosion();
                }

                WatchShockwave(handler);

                if (!MeltdownSoundsFix.MusicLayer || MeltdownSoundsFix.Processed == null)
                {
                    return;
                }

                var remaining = (float)MeltdownSoundsFix.Timer.GetValue(handler);
                if (remaining <= 0f) { StopLayer(); return; }
                var clip = MeltdownSoundsFix.Processed;
                // A 150 s clip with 120 s left resumes at 30 s. With 160 s left the value is
                // negative and nothing plays yet, so the track starts late and still ends at the
                // explosion.
                var resumeTime = clip.length - remaining;
                if (resumeTime < 0f) { return; }
                EnsureLayer(handler);
                if (!_layer.isPlaying)
                {
                    _layer.clip = clip;
                    // Kept 0.05 s short of the end so the seek stays inside the clip.
                    _layer.time = Mathf.Min(resumeTime, clip.length - 0.05f);
                    _layer.Play();
                    if (!_saidPlay)
                    {
                        _saidPlay = true;
                        Plugin.Log.LogInfo("Fusion : musique continue lancée ("
                            + remaining.ToString("0") + " s avant l'explosion, à "
                            + resumeTime.ToString("0.0")
                            + " s du morceau), par-dessus les ambiances.");
                    }
                }
                else if (Mathf.Abs(_layer.time - resumeTime) > 1f)
                {
                    // Resyncs only when playback drifts more than a second from the timer, such as
                    // after a hitch, so small drift does not cause constant seeking.
                    _layer.time = Mathf.Min(resumeTime, clip.length - 0.05f);
                }

                var total = MeltdownSoundsFix.MeltdownSeconds();
                var progress = Mathf.Clamp01(1f - remaining
                    / Mathf.Max(1f, total));
                var envelope = MeltdownSoundsFix.FadeOutSeconds > 0f
                    ? Mathf.Clamp01(remaining / MeltdownSoundsFix.FadeOutSeconds) : 1f;
                // With a total of 120 s and 90 s left, progress is 0.25 and the lerp gives 0.55.
                // With 5 s left of a 10 s fade and a music volume of 0.8, the volume is 0.55 × 0.5
                // × 0.8 = 0.22.
                _layer.volume = Mathf.Lerp(MeltdownSoundsFix.StartVolume,
                                           MeltdownSoundsFix.EndVolume, progress)
                                * envelope
                                * MeltdownSoundsFix.MusicVolume01();
            }
            catch (Exception)
            {
                // Doute : ne jamais casser la partie.
            }
        }

        /// <summary>
        /// Each frame, a companion is muted when its explosion source is not replaced and unmuted
        /// when it is. Pairs with a destroyed side are skipped.
        /// </summary>
        private void KeepCompanions()
        {
            foreach (var pair in _companions)
            {
                if (pair.Key == null || pair.Value == null)
                {
                    continue;
                }

                string real;
                var replaced = MeltdownSoundsFix.IsReplaced(pair.Key, out real);
                // A mute equal to the replaced state means the mute is wrong, so it is flipped and
                // the change is logged.
                if (pair.Value.mute == replaced)
                {
                    pair.Value.mute = !replaced;
                    if (_companionSays++ < 6)
                    {
                        Plugin.Log.LogInfo(replaced
                            ? "Fusion : LethalResonance joue « " + real
                              + ", presque que des basses) à la place de l'explosion : l'explosion"
                              + " d'origine joue en plus (mélange des deux), à "
                              + pair.Value.time.ToString("0.0") + " s."
                            : "Fusion : l'explosion n'est plus remplacée par "
                              + "LethalResonance : l'explosion d'origine en plus"
                              + " est coupée (pas de son en double).");
                    }
                }
            }
        }

        /// <summary>
        /// Boosts a shockwave the first time its instance is seen, then logs once when its sound is
        /// first heard playing.
        /// </summary>
        private void WatchShockwave(object handler)
        {
            var shockwave = MeltdownSoundsFix.Shockwave != null
                ? MeltdownSoundsFix.Shockwave.GetValue(handler) as GameObject : null;
            if (shockwave == null)
            {
                return;
            }

            if (_shockSeen.Add(shockwave.GetInstanceID()))
            {
                _shockSource = MeltdownSoundsFix.ShockwaveSource(shockwave);
                MeltdownSoundsFix.BoostShockwave(_shockSource);
                _saidShockPlay = false;
            }

            if (_shockSource != null && _shockSource.isPlaying && !_saidShockPlay)
            {
                _saidShockPlay = true;
                Plugin.Log.LogInfo("Fusion : onde de choc entendue (son « "
                    + (_shockSource.clip != null ? _shockSource.clip.name : "?")
                    + " », volume " + _shockSource.volume.ToString("0.00")
                    + ", son 3D " + _shockSource.spatialBlend.ToString("0.00") + ").");
            }
        }

        /// <summary>
        /// The music source is created once as a child of the runner, so it lives as long as the
        /// runner. It takes the mixer group of the handler's own music source when that can be
        /// read.
        /// </summary>
        private void EnsureLayer(object handler)
        {
            if (_layer != null)
            {
                return;
            }

            var go = new GameObject("QuareriaMeltdownMusic");
            go.transform.SetParent(transform, false);
            _layer = go.AddComponent<AudioSource>();
            _layer.playOnAwake = false;
            _layer.loop = false;
            _layer.spatialBlend = 0f;
            _layer.priority = 0;
            _layer.bypassReverbZones = true;
            try
            {
                var music = MeltdownSoundsFix.HandlerMusic != null
                    ? MeltdownSoundsFix.HandlerMusic.GetValue(handler) as AudioSource : null;
                if (music != null)
                {
                    _layer.outputAudioMixerGroup = music.outputAudioMixerGroup;
                }
            }
            catch (Exception)
            {
            }

            // Keeps the sound API from swapping the prepared clip on this source.
            MeltdownSoundsFix.NoSoundApiReplacement(_layer);
        }

        private void StopLayer()
        {
            if (_layer != null && _layer.isPlaying)
            {
                _layer.Stop();
            }
        }

        private void OnDestroy()
        {
            StopLayer();
        }
    }
}
