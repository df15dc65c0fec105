using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeldaRex
{
    // A pulse display for the motion tracker. On each beat of the pulse a
    // ring sweeps out across the screen; every enemy or other player that is
    // moving and that the sweep reaches gets a blip on the disc and one beep,
    // pitched by how far off it is. The distance of the nearest one is shown
    // under the disc.
    internal sealed class PulseRadarScreen : MonoBehaviour
    {
        private MonoBehaviour _tracker;
        private GrabbableObject _item;

        private GameObject _baseRadar;
        private GameObject _blipParent;
        private List<GameObject> _pool;
        private Image _ring;
        private TextMeshProUGUI _text;
        private List<AudioSource> _beeps;
        private int _beepNext;
        private int _wave;
        private const int MaxBeepSources = 8;

        // When the pulse last beat.
        private float _pulseStart = -99f;

        // The movers this wave has found, found once each.
        private readonly HashSet<int> _revealed = new HashSet<int>();

        // The recent blips, with the moment the mover was reached.
        private readonly List<Blip> _blips = new List<Blip>();

        // The last three readings of each candidate's position - see IsMoving.
        private readonly Dictionary<int, Vector3[]> _history =
            new Dictionary<int, Vector3[]>();

        private struct Blip
        {
            public Vector3 World;
            public float Time;
            public float Distance;
        }
        private AudioSource _ping;
        private AudioSource _ledSource;
        private GameObject _led;
        private bool _built;
        private bool _wasOn;
        private bool _said;
        private bool _saidReveal;
        private float _sample;

        internal void Init(MonoBehaviour tracker)
        {
            _tracker = tracker;
            _item = tracker as GrabbableObject;
        }

        private void LateUpdate()
        {
            // With the plugin gone, the screen removes itself.
            if (Plugin.Instance == null)
            {
                Destroy(this);
                return;
            }
            try
            {
                // Nothing runs unless the tracker is a GrabbableObject.
                if (_tracker == null || _item == null) return;

                bool on = _item.isBeingUsed && !_item.isPocketed &&
                          _item.insertedBattery != null && !_item.insertedBattery.empty;
                if (!_built) Build();
                if (!on)
                {
                    if (_wasOn)
                    {
                        // Runs only on the frame the tracker goes off. Contact beeps already
                        // playing are left to finish.
                        Hide();
                        if (PulseMotionTrackerFix.SoundLog)
                            Plugin.Log.LogInfo("Motion Tracker (sons) : t=" +
                                Time.realtimeSinceStartup.ToString("0.000") +
                                " s, détecteur rangé ou éteint (rangé " + _item.isPocketed +
                                ", allumé " + _item.isBeingUsed + ") après l'onde n° " +
                                _wave + " : plus de nouveau bip ; " + PlayingBeeps() +
                                " bip(s) de contact encore en train de finir.");
                    }
                    _wasOn = false;
                    return;
                }
                if (!_wasOn)
                {
                    // Backdating the last beat by one full interval makes the check below fire on
                    // this same frame, so a wave starts the moment the tracker is switched on
                    // instead of one interval later.
                    _pulseStart = Time.time - PulseMotionTrackerFix.Interval;
                    _wasOn = true;
                    if (PulseMotionTrackerFix.SoundLog)
                        Plugin.Log.LogInfo("Motion Tracker (sons) : détecteur allumé en main (" +
                            (_item.playerHeldBy != null ? _item.playerHeldBy.playerUsername : "?") + ").");
                }

                // Range is floored at 5 m, which keeps the blip scaling and the pitch span away
                // from tiny divisors.
                float range = Mathf.Max(5f, PulseMotionTrackerFix.ReadFloat(PulseMotionTrackerFix.Range, 50f));
                // Distances are measured from the radar's base object when
                // there is one, otherwise from this object.
                Vector3 pos = _baseRadar != null ? _baseRadar.transform.position : transform.position;

                SampleMovement();

                float now = Time.time;
                if (now - _pulseStart >= PulseMotionTrackerFix.Interval)
                {
                    _pulseStart = now;
                    _revealed.Clear();
                    _wave++;
                    PlaySweep();
                }

                // p is the sweep's progress: 0 at the beat and 1 when the ring reaches the edge.
                // Sweep is floored at 0.1 s so p never divides by zero. With Sweep 1.5 s and range
                // 50 m, 0.75 s after the beat p = 0.5 and the reveal radius is 25 m. From p > 1
                // until the next beat nothing is revealed and the ring is hidden.
                float p = (now - _pulseStart) / Mathf.Max(0.1f, PulseMotionTrackerFix.Sweep);
                if (p <= 1f) RevealWithin(pos, Mathf.Clamp01(p) * range, range);

                DrawRing(p);
                DrawBlips(pos, range, now);
            }
            catch (Exception ex)
            {
                // Only the first error is logged, so an error that repeats every frame does not
                // flood the log.
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogWarning("Motion Tracker : écran à onde en erreur (" + ex.GetType().Name + " : " + ex.Message + ").");
                }
            }
        }
        // --- Knowing an enemy is moving -------------------------------------

        // Every 0.2 s, remember where each candidate stood, keeping the last
        // three readings.
        private void SampleMovement()
        {
            // Three readings 0.2 s apart put the oldest about 0.4 s back, which is the span
            // IsMoving measures against.
            if (Time.time - _sample < 0.2f) return;
            _sample = Time.time;
            foreach (KeyValuePair<int, Transform> c in Candidates())
            {
                Vector3[] h;
                if (!_history.TryGetValue(c.Key, out h))
                {
                    // A new candidate is seeded with its current position three times, so it reads
                    // as still until it has really moved and can never count as moving on first
                    // sight.
                    h = new[] { c.Value.position, c.Value.position, c.Value.position };
                    _history[c.Key] = h;
                }
                // Shift from the oldest end first so no reading is overwritten before it is
                // copied.
                h[2] = h[1];
                h[1] = h[0];
                h[0] = c.Value.position;
            }
        }

        // Moving if its flat path from the oldest reading to now is at least
        // what the configured speed covers in 0.4 s.
        private bool IsMoving(int id, Transform t)
        {
            Vector3[] h;
            if (!_history.TryGetValue(id, out h)) return false;
            // The oldest reading is two samples back, so the span compared is 0.4 s to just under
            // 0.6 s, depending on how long ago the last sample was taken. With MoveSpeed 2 m/s the
            // threshold is 0.8 m.
            Vector3 d = t.position - h[2];
            d.y = 0f;
            return d.magnitude >= PulseMotionTrackerFix.MoveSpeed * 0.4f;
        }

        // Every living enemy and every other controlled player.
        private IEnumerable<KeyValuePair<int, Transform>> Candidates()
        {
            RoundManager rm = RoundManager.Instance;
            if (rm != null && rm.SpawnedEnemies != null)
                foreach (EnemyAI e in rm.SpawnedEnemies)
                    if (e != null && !e.isEnemyDead && e.gameObject.activeInHierarchy)
                        yield return new KeyValuePair<int, Transform>(e.GetInstanceID(), e.transform);
            StartOfRound sr = StartOfRound.Instance;
            if (sr != null && sr.allPlayerScripts != null)
                foreach (PlayerControllerB p in sr.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead &&
                        p != _item.playerHeldBy)
                        yield return new KeyValuePair<int, Transform>(p.GetInstanceID(), p.transform);
        }

        // Finds the moving candidates within the radius the pulse has come
        // out to, each once per wave, and gives each a blip and a beep. The
        // radius is flat distance; anything more than 30 m above or below
        // is left out.
        private void RevealWithin(Vector3 here, float radius, float range)
        {
            foreach (KeyValuePair<int, Transform> c in Candidates())
            {
                if (_revealed.Contains(c.Key)) continue;
                Vector3 d = c.Value.position - here;
                // Height is checked before the offset is flattened, since flattening discards it.
                if (Mathf.Abs(d.y) > 30f) continue;  // another floor, to be safe
                d.y = 0f;
                float dist = d.magnitude;
                if (dist > radius || dist > range) continue;
                if (!IsMoving(c.Key, c.Value)) continue;   // standing still is not this

                _revealed.Add(c.Key);
                _blips.Add(new Blip { World = c.Value.position, Time = Time.time, Distance = dist });

                // The pitch goes from the highest up close to the lowest at
                // the edge of the range; the volume rises toward the close
                // volume as the pitch rises.
                float minP = PulseMotionTrackerFix.ReadFloat(PulseMotionTrackerFix.MinPitch, 1f);
                float maxP = PulseMotionTrackerFix.ReadFloat(PulseMotionTrackerFix.MaxPitch, 1.3f);
                // Pitch runs from maxP within 1 m down to minP at the range's edge. With range 50,
                // minP 1 and maxP 1.3, 25.5 m gives (24.5 / 49) = 0.5, so pitch 1.15. The Max(1,
                // ...) keeps the divisor from reaching zero.
                float pitch = Mathf.Lerp(maxP, minP, Mathf.Clamp01((dist - 1f) / Mathf.Max(1f, range - 1f)));
                // near recovers closeness (0..1) from the pitch. When maxP is not above minP, the
                // pitch span is empty, so near is 0 and the volume stays at the base level.
                float near = maxP > minP ? Mathf.InverseLerp(minP, maxP, pitch) : 0f;
                float baseV = PulseMotionTrackerFix.ReadFloat(PulseMotionTrackerFix.Volume, 0.5f);
                // The close end is never below the base volume. With base 0.5, CloseVolume 1 and
                // near 0.5, the volume is 0.75.
                float vol = Mathf.Clamp01(Mathf.Lerp(baseV, Mathf.Max(baseV, MotionTrackerProximityVolumeFix.CloseVolume), near));
                AudioClip bip = PulseMotionTrackerFix.ContactClip;
                string source;
                AudioSource src = FreeBeep(out source);
                // With no contact clip, the device's blip is used. If there is no source, Play
                // does nothing, but the blip on the disc still stands.
                Play(src, bip != null ? bip : PulseMotionTrackerFix.DeviceBlip(), pitch, vol,
                    "contact « " + c.Value.name + " » à " + dist.ToString("0.0") + " m", source);
                if (!_saidReveal)
                {
                    _saidReveal = true;
                    Plugin.Log.LogInfo("Motion Tracker : 1re détection de l'onde : « " + c.Value.name +
                        "\u00a0» à " + dist.ToString("0") + " m, bip à la hauteur " + pitch.ToString("0.00") +
                        ", volume " + vol.ToString("0.00") + " (" +
                        (bip != null ? "tracker_contact.wav" : "bip de l'appareil") + ").");
                }
            }
        }
        // --- Drawing --------------------------------------------------------

        // One ring, expanding from the middle across the disc while the sweep
        // runs, then hidden until the next beat.
        private void DrawRing(float p)
        {
            if (_ring == null) return;
            bool on = p <= 1f;
            _ring.gameObject.SetActive(on);
            if (!on) return;
            // A diameter of 90 matches the ±45 the blips are clamped to, so at p = 1 the ring's
            // edge is where a contact at full range is drawn. Alpha falls from 0.95 to 0.35 over
            // the sweep.
            float d = 90f * Mathf.Clamp01(p);
            _ring.rectTransform.sizeDelta = new Vector2(d, d);
            _ring.color = new Color(0.55f, 1f, 0.7f, 0.95f - 0.6f * Mathf.Clamp01(p));
        }

        // A blip fades out over most of a beat. The nearest-distance readout
        // is what makes a blip legible as a distance rather than only a place.
        private void DrawBlips(Vector3 here, float range, float now)
        {
            // A blip lives 95% of an interval, so it is gone just before the next beat and the
            // same mover does not show twice.
            float life = PulseMotionTrackerFix.Interval * 0.95f;
            _blips.RemoveAll(b => now - b.Time > life);

            int used = 0;
            float nearest = float.MaxValue;
            if (_pool != null)
                foreach (Blip b in _blips)
                {
                    // Blips beyond the pool's size are neither drawn nor counted toward the
                    // nearest distance.
                    if (used >= _pool.Count) break;
                    GameObject o = _pool[used++];
                    if (o == null) continue;
                    Vector3 d = b.World - here;
                    // World x/z offsets are scaled so the full range lands at ±45 on the disc and
                    // anything farther is pinned to the edge. With range 50, an offset of 25 m
                    // gives 22.5.
                    o.transform.localPosition = new Vector3(
                        Mathf.Clamp(d.x / range * 45f, -45f, 45f),
                        Mathf.Clamp(d.z / range * 45f, -45f, 45f), -0.1f);
                    Image im = o.GetComponent<Image>();
                    if (im != null)
                    {
                        if (_dot != null) im.sprite = _dot;
                        im.color = new Color(0.75f, 1f, 0.8f, 1f - (now - b.Time) / life);
                    }
                    o.SetActive(true);
                    nearest = Mathf.Min(nearest, b.Distance);
                }
            if (_pool != null)
                for (int i = used; i < _pool.Count; i++)
                    if (_pool[i] != null) _pool[i].SetActive(false);

            if (_text != null)
            {
                _text.gameObject.SetActive(true);
                // Shows "-- m" when no blip is alive.
                _text.text = nearest < float.MaxValue ? Mathf.RoundToInt(nearest) + " m" : "-- m";
            }
        }

        // Hides the ring and the readout and forgets the blips and finds.
        private void Hide()
        {
            if (_ring != null) _ring.gameObject.SetActive(false);
            if (_text != null) _text.gameObject.SetActive(false);
            if (_pool != null)
                foreach (GameObject o in _pool)
                    if (o != null) o.SetActive(false);
            _blips.Clear();
            _revealed.Clear();
        }

        // --- Sounds ---------------------------------------------------------

        // The wave's own sound: the sweep clip when there is one, otherwise
        // the device's blip, lower and quieter.
        private void PlaySweep()
        {
            float v = PulseMotionTrackerFix.ReadFloat(PulseMotionTrackerFix.Volume, 0.5f);
            AudioClip s = PulseMotionTrackerFix.SweepClip;
            if (s != null) Play(_ping, s, 1f, v, "onde", "source de l'onde");
            else Play(_ping, PulseMotionTrackerFix.DeviceBlip(), 0.75f, v * 0.35f, "onde", "source de l'onde");
        }

        // The source to sound one bip on: a free one in round-robin order;
        // when all are busy and there is room, a new one copied from the
        // LED's source; past the most allowed, the next one in turn, stopped.
        // 'how' says which, for the log.
        private AudioSource FreeBeep(out string how)
        {
            how = "pas de source";
            if (_beeps == null || _beeps.Count == 0) return null;
            for (int k = 0; k < _beeps.Count; k++)
            {
                // The search starts after the last source used, so successive beeps spread across
                // the sources in turn.
                int i = (_beepNext + k) % _beeps.Count;
                AudioSource s = _beeps[i];
                if (s != null && !s.isPlaying)
                {
                    _beepNext = (i + 1) % _beeps.Count;
                    how = "source " + i + " libre";
                    return s;
                }
            }
            // A new source is added only while under the cap and only when the LED's source is
            // known to copy from.
            if (_beeps.Count < MaxBeepSources && _led != null && _ledSource != null)
            {
                AudioSource neo = CopySource(_ledSource, _led, "QuareriaBip" + _beeps.Count);
                _beeps.Add(neo);
                how = "source " + (_beeps.Count - 1) + " ajoutée (" + _beeps.Count + " sources)";
                return neo;
            }
            // Every source is busy and no more may be added: the next one in turn is cut off and
            // reused.
            int j = _beepNext % _beeps.Count;
            AudioSource s2 = _beeps[j];
            _beepNext = (j + 1) % _beeps.Count;
            if (s2 != null) s2.Stop();
            how = "source " + j + " coupée puis reprise (" + _beeps.Count + " bips déjà en cours)";
            return s2;
        }

        private int PlayingBeeps()
        {
            int n = 0;
            if (_beeps != null)
                foreach (AudioSource s in _beeps)
                    if (s != null && s.isPlaying) n++;
            return n;
        }

        private void Play(AudioSource s, AudioClip clip, float pitch, float volume, string what, string how)
        {
            if (s == null || clip == null) return;
            // Counted before this source starts, so the count covers only other contact beeps
            // still sounding. The wave source is not in the list.
            int others = PlayingBeeps();
            s.clip = clip;
            s.pitch = pitch;
            s.volume = Mathf.Clamp01(volume);
            s.Play();
            if (PulseMotionTrackerFix.SoundLog)
                Plugin.Log.LogInfo("Motion Tracker (sons) : t=" + Time.realtimeSinceStartup.ToString("0.000") +
                    " s, onde n° " + _wave + ", " + what + " → « " + clip.name + " », hauteur " +
                    pitch.ToString("0.000") + ", volume " + s.volume.ToString("0.000") + " (" + how + ", " +
                    others + " autre(s) bip(s) de contact en cours).");
        }

        // --- Building -------------------------------------------------------

        private void Build()
        {
            // Set first so that a Build failing partway, whose exception LateUpdate catches, is
            // not retried every frame.
            _built = true;
            _baseRadar = PulseMotionTrackerFix.BaseRadar.GetValue(_tracker) as GameObject;
            _blipParent = PulseMotionTrackerFix.BlipParent.GetValue(_tracker) as GameObject;
            _pool = PulseMotionTrackerFix.BlipPool.GetValue(_tracker) as List<GameObject>;
            GameObject led = PulseMotionTrackerFix.Led.GetValue(_tracker) as GameObject;
            MakeSprites();

            // The stock plate gets the green disc with its grid, keeping the
            // original sprite and colour to put back later.
            if (_baseRadar != null)
            {
                Image plate = _baseRadar.GetComponent<Image>();
                // The original sprite and colour are kept only when replaced. OnDestroy puts them
                // back only if the plate still shows this disc.
                if (plate != null && _bg != null)
                {
                    _bgImage = plate;
                    _origBgSprite = plate.sprite;
                    _origBgColor = plate.color;
                    plate.sprite = _bg;
                    plate.color = Color.white;
                }
            }

            // The ring, on the blips' parent and behind them, so it reads as
            // what moves while the blips hold their place.
            if (_blipParent != null)
            {
                GameObject ro = new GameObject("QuareriaOnde", typeof(RectTransform));
                ro.transform.SetParent(_blipParent.transform, false);
                ro.transform.SetAsFirstSibling();
                _ring = ro.AddComponent<Image>();
                _ring.sprite = _ringSprite;
                _ring.raycastTarget = false;
                ((RectTransform)ro.transform).anchoredPosition = Vector2.zero;
                ro.SetActive(false);
            }

            // The nearest-distance readout, under the disc.
            if (_baseRadar != null && _baseRadar.transform.parent != null)
            {
                GameObject t = new GameObject("QuareriaDistance", typeof(RectTransform));
                t.transform.SetParent(_baseRadar.transform.parent, false);
                // Added last, so it draws over the plate.
                t.transform.SetAsLastSibling();
                _text = t.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset font = FindFont();
                if (font != null) _text.font = font;
                _text.fontSize = 9f;
                _text.alignment = TextAlignmentOptions.Center;
                _text.color = new Color(0.6f, 1f, 0.7f, 0.95f);
                _text.raycastTarget = false;
                _text.enableWordWrapping = false;
                RectTransform rt = (RectTransform)t.transform;
                rt.sizeDelta = new Vector2(60f, 12f);
                RectTransform brt = _baseRadar.transform as RectTransform;
                // Placed 38 units below the plate's position.
                rt.anchoredPosition = (brt != null ? brt.anchoredPosition : Vector2.zero) + new Vector2(0f, -38f);
                t.SetActive(false);
            }

            // The LED's AudioSource is the template the bips are built from.
            AudioSource ledAudio = led != null ? led.GetComponent<AudioSource>() : null;
            if (ledAudio != null)
            {
                _led = led;
                _ledSource = ledAudio;
                _beeps = new List<AudioSource>();
                // Three contact sources to start with; FreeBeep adds more up to MaxBeepSources.
                // The wave sound has its own source, so it never takes a contact beep's place and
                // is never cut by one.
                for (int k = 0; k < 3; k++)
                    _beeps.Add(CopySource(ledAudio, led, "QuareriaBip" + k));
                _ping = CopySource(ledAudio, led, "QuareriaOndeBip");
            }

            Plugin.Log.LogInfo("Motion Tracker : écran à onde posé sur l'appareil (onde toutes les " +
                PulseMotionTrackerFix.Interval.ToString("0.0") + " s, en " +
                PulseMotionTrackerFix.Sweep.ToString("0.0") + " s ; fond " + (_bg != null) +
                ", onde " + (_ring != null) + ", distance " + (_text != null) + ", bips " +
                (_beeps != null) + " ; sons : onde « " +
                (PulseMotionTrackerFix.SweepClip != null ? "tracker_sweep.wav" : "bip de l'appareil") +
                " », contact « " +
                (PulseMotionTrackerFix.ContactClip != null ? "tracker_contact.wav" : "bip de l'appareil") + " »).");
        }

        // Another source, with the original's settings, so the copy plays the
        // same way except for the clip and the pitch.
        private static AudioSource CopySource(AudioSource from, GameObject parent, string name)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent.transform, false);
            AudioSource s = o.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.outputAudioMixerGroup = from.outputAudioMixerGroup;
            s.spatialBlend = from.spatialBlend;
            s.rolloffMode = from.rolloffMode;
            s.minDistance = from.minDistance;
            s.maxDistance = from.maxDistance;
            s.dopplerLevel = from.dopplerLevel;
            s.spread = from.spread;
            s.priority = from.priority;
            // Only a custom rolloff has a curve to copy.
            if (from.rolloffMode == AudioRolloffMode.Custom)
                s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            return s;
        }

        // The font for the distance readout: the one the HUD's control tips
        // use, or none if it cannot be found.
        private static TMP_FontAsset FindFont()
        {
            try
            {
                HUDManager hm = HUDManager.Instance;
                if (hm != null && hm.controlTipLines != null && hm.controlTipLines.Length > 0 &&
                    hm.controlTipLines[0] != null)
                    return hm.controlTipLines[0].font;
            }
            catch (Exception) { }
            return null;
        }

        // --- Sprites --------------------------------------------------------
        //
        // The disc with its rings, cross and heading mark; the ring that
        // sweeps out; and the soft dot for a blip. Made once and shared.

        private static Sprite _bg, _dot, _ringSprite;
        private Image _bgImage;
        private Sprite _origBgSprite;
        private Color _origBgColor;

        private static void MakeSprites()
        {
            // The sprites are static and built together, so the first tracker makes them and every
            // later one reuses them.
            if (_bg != null) return;
            const int S = 256;
            // c = 127.5, the centre between the two middle pixels.
            float c = (S - 1) / 2f;
            // The disc's edge radius in the texture's pixels.
            float rimPx = 126f;

            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float dx = x - c, dy = y - c;
                    float rr = Mathf.Sqrt(dx * dx + dy * dy);
                    float v = 0.02f + 0.06f * Mathf.Clamp01(1f - rr / (S * 0.6f));
                    float onRing = 0f;
                    for (int k = 1; k <= 5; k++)
                        onRing = Mathf.Max(onRing, Mathf.Clamp01(1.2f - Mathf.Abs(rr - rimPx * k / 5f)) * 0.35f);
                    if (rr <= rimPx)
                    {
                        // The cross lines are drawn only inside the disc.
                        onRing = Mathf.Max(onRing, Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(dx)),
                                                             Mathf.Clamp01(1f - Mathf.Abs(dy))) * 0.18f);
                    }
                    if (y % 3 == 0) v *= 0.7f;  // scanlines
                    float r = v * 0.3f + onRing * 0.25f;
                    float g = v + onRing * 0.9f;
                    float b = v * 0.5f + onRing * 0.45f;
                    px[y * S + x] = new Color32(
                        (byte)(Mathf.Clamp01(r) * 255f),
                        (byte)(Mathf.Clamp01(g) * 255f),
                        (byte)(Mathf.Clamp01(b) * 255f), 255);
                }
            }
            // The heading mark, a small bright wedge at the top of the disc's
            // vertical middle, so which way the screen is facing reads at a
            // glance.
            for (int k = 0; k < 12; k++)
            {
                // Rows 252 down to 241 widen from 1 to 11 pixels, forming a wedge near the
                // texture's top edge.
                int yy = 252 - k;
                for (int w = -k / 2; w <= k / 2; w++)
                    px[yy * S + (int)c + w] = new Color32(150, 255, 190, 255);
            }
            t.SetPixels32(px);
            // No mipmaps, and the CPU-side copy is released; after this the pixels cannot be read
            // or rewritten.
            t.Apply(false, true);
            _bg = Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);

            Texture2D d = new Texture2D(S, S, TextureFormat.RGBA32, false);
            Color32[] dp = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = x - c, dy = y - c;
                    float rr = Mathf.Sqrt(dx * dx + dy * dy);
                    // A bright narrow ring with a soft wider glow around it.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(rr - (rimPx - 3f)) / 4f)
                            + 0.35f * Mathf.Clamp01(1f - Mathf.Abs(rr - (rimPx - 3f)) / 12f);
                    dp[y * S + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            d.SetPixels32(dp);
            d.Apply(false, true);
            _ringSprite = Sprite.Create(d, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);

            const int Dt = 32;
            float dc = (Dt - 1) / 2f;
            Texture2D blip = new Texture2D(Dt, Dt, TextureFormat.RGBA32, false);
            Color32[] bp = new Color32[Dt * Dt];
            for (int y = 0; y < Dt; y++)
                for (int x = 0; x < Dt; x++)
                {
                    // r is 1 at the dot's edge. Squaring the falloff gives the dot a soft rim.
                    float r = Mathf.Sqrt((x - dc) * (x - dc) + (y - dc) * (y - dc)) / (Dt / 2f);
                    float a = Mathf.Clamp01(1f - r);
                    bp[y * Dt + x] = new Color32(255, 255, 255, (byte)(a * a * 255f));
                }
            blip.SetPixels32(bp);
            blip.Apply(false, true);
            _dot = Sprite.Create(blip, new Rect(0, 0, Dt, Dt), new Vector2(0.5f, 0.5f), 100f);
        }

        private void OnDestroy()
        {
            try
            {
                if (_ring != null) Destroy(_ring.gameObject);
                if (_text != null) Destroy(_text.gameObject);
                // The cloned sources would otherwise stay behind after the
                // item.
                if (_beeps != null)
                    foreach (AudioSource s in _beeps)
                        if (s != null) Destroy(s.gameObject);
                if (_ping != null) Destroy(_ping.gameObject);
                // The pool belongs to the tracker, so its objects are only hidden, not destroyed.
                if (_pool != null)
                    foreach (GameObject o in _pool)
                        if (o != null) o.SetActive(false);
                if (_bgImage != null && _bg != null && _bgImage.sprite == _bg)
                {
                    _bgImage.sprite = _origBgSprite;
                    _bgImage.color = _origBgColor;
                }
            }
            catch (Exception) { }
        }
    }
}
