// Stand-in for the Unity engine (not Unity itself): UnityEngine.Audio's mixer and mixer groups.
// A mixer holds its exposed parameters as plain values: a parameter exists once set.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        // Unity builds mixers from assets; the stand-in lets a host make one.
        public AudioMixer() { }

        public bool SetFloat(string name, float value)
        {
            if (name == null) return false;
            _values[name] = value;
            return true;
        }

        // False when the mixer exposes no parameter of that name.
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name ?? "", out value);
    }

    public partial class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }

        public AudioMixer audioMixer { get; set; }
    }
}
