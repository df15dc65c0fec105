// Stand-in for the Unity engine (not Unity itself): AudioClip with real sample data and load
// states, and AudioSource with simulated playback. Nothing is heard: a source "plays" from Play
// until its clip's length has passed in Time.time (for ever when it loops). As in Unity, a source
// refuses a null clip and a disabled source, with Unity's messages.
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public sealed partial class AudioClip : Object
    {
        // Interleaved samples (frames × channels), as an asset's file holds them.
        private float[] _data = new float[0];
        // Set when the asset bundle the clip came from was closed before its data was loaded.
        internal bool fileGone;

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        // Read-only in Unity (import settings); settable here so a host can build a clip as an
        // asset would arrive.
        public AudioClipLoadType loadType { get; set; } = AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState { get; set; } = AudioDataLoadState.Loaded;
        public bool preloadAudioData { get; set; } = true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                loadState = AudioDataLoadState.Loaded,
            };
        }

        // Starts the load: the clip is Loading now and Loaded at the next frame.
        public bool LoadAudioData()
        {
            if (loadState == AudioDataLoadState.Loaded || loadState == AudioDataLoadState.Loading) return true;
            if (fileGone)
            {
                loadState = AudioDataLoadState.Failed;
                Debug.LogError("Error: Cannot create FMOD::Sound instance for clip \"" + name + "\" (FMOD error: File not found )", this);
                return false;
            }
            loadState = AudioDataLoadState.Loading;
            EngineHost.Later(0f, () => { if (loadState == AudioDataLoadState.Loading) loadState = AudioDataLoadState.Loaded; });
            return true;
        }

        // Frees the samples; a later LoadAudioData loads them again.
        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }

        // The samples can be read only once loaded, and never from a streamed clip. A read past
        // the end wraps to the start of the clip.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (loadState != AudioDataLoadState.Loaded || loadType == AudioClipLoadType.Streaming || _data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (loadState != AudioDataLoadState.Loaded || loadType != AudioClipLoadType.DecompressOnLoad || _data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            // Copy on write: a copy made by Instantiate keeps its own samples.
            var copy = (float[])_data.Clone();
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) copy[(start + i) % copy.Length] = data[i];
            _data = copy;
            return true;
        }
    }

    public partial class AudioBehaviour : Behaviour { }

    public partial class AudioSource : AudioBehaviour
    {
        private AudioClip _clip;
        private bool _playing;
        // Position (seconds) at _since; while playing it advances with Time.time × pitch.
        private float _position;
        private float _since;
        // Time.time at which the last one-shot still sounding ends.
        private float _oneShotUntil = float.NegativeInfinity;
        private AnimationCurve[] _curves = new AnimationCurve[4];

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public bool bypassReverbZones { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Changing the clip stops what the source plays.
        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (ReferenceEquals(_clip, value)) return;
                _clip = value;
                _playing = false;
                _position = 0f;
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing || Time.time < _oneShotUntil;
            }
        }

        public float time
        {
            get
            {
                Advance();
                if (!_playing) return _position;
                float p = Position();
                return loop && _clip != null && _clip.length > 0f ? p % _clip.length : p;
            }
            set => Seek(value, _clip != null && value >= 0f && value < _clip.length);
        }

        public int timeSamples
        {
            get => _clip != null ? (int)(time * _clip.frequency) : 0;
            set => Seek(_clip != null && _clip.frequency > 0 ? (float)value / _clip.frequency : 0f, _clip != null && value >= 0 && value < _clip.samples);
        }

        // Unity cannot seek in a clip whose data is not there yet, nor outside the clip: it logs
        // "invalid seek position" and the source goes back to the start.
        private void Seek(float seconds, bool inClip)
        {
            if (_clip == null) return;
            Advance();
            bool readable = _clip.loadType == AudioClipLoadType.DecompressOnLoad || _clip.loadState == AudioDataLoadState.Loaded;
            if (!readable || !inClip)
            {
                Debug.LogError("invalid seek position", this);
                seconds = 0f;
            }
            _position = seconds;
            _since = Time.time;
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source", this);
                return;
            }
            if (_clip == null)
            {
                Debug.LogWarning("Only custom filters can be played. Please add a custom filter or an audioclip to the audiosource (" + name + ").", this);
                return;
            }
            Advance();
            // Play restarts a playing source; a stopped one starts where time was set.
            if (_playing) _position = 0f;
            _playing = true;
            _since = Time.time;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source", this);
                return;
            }
            float end = Time.time + clip.length / Math.Max(Math.Abs(pitch), 0.01f);
            if (end > _oneShotUntil) _oneShotUntil = end;
        }

        public void Stop()
        {
            _playing = false;
            _position = 0f;
            _oneShotUntil = float.NegativeInfinity;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves[(int)type] ?? new AnimationCurve();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            // Copy on write: a copy made by Instantiate keeps its own curves.
            var curves = (AnimationCurve[])_curves.Clone();
            curves[(int)type] = curve;
            _curves = curves;
        }

        private float Position() => _position + (Time.time - _since) * pitch;

        // A clip that does not loop ends once its length has passed; the source is then stopped
        // at the start.
        private void Advance()
        {
            if (!_playing || loop || _clip == null) return;
            if (Position() >= _clip.length)
            {
                _playing = false;
                _position = 0f;
            }
        }

        // Play On Awake: Unity plays the source each time it becomes enabled.
        private void OnEnable()
        {
            if (playOnAwake) Play();
        }

        private void OnDisable() => Stop();
    }
}
