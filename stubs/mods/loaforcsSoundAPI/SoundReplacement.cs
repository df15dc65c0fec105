// Stand-in for the loaforcsSoundAPI mod (not the mod itself): sound packs and the lookup of a
// replacement clip. A group's clip is loaded in the background and stays null until then; the
// lookup still answers "found" with that null clip, and the caller then fails with "Source does
// not have an audio clip set" (the Online/LAN click is cancelled).
using System.Collections.Generic;
using loaforcsSoundAPI.SoundPacks.Data.Conditions;
using UnityEngine;

namespace loaforcsSoundAPI.SoundPacks.Data
{
    public class SoundPack
    {
        public string Name { get; set; }
    }

    public class SoundReplacementCollection
    {
        public SoundPack Pack { get; set; }
    }

    public class SoundReplacementGroup
    {
        public SoundReplacementCollection Parent { get; set; }
        // "gameObject:audioSource:clip", as in the requested name.
        public string Match { get; set; }
        // Null until the pack's file is loaded.
        public AudioClip Clip { get; set; }
    }
}

namespace loaforcsSoundAPI.SoundPacks
{
    using loaforcsSoundAPI.SoundPacks.Data;

    public static class SoundReplacementHandler
    {
        public static readonly List<SoundReplacementGroup> Groups = new List<SoundReplacementGroup>();

        // name: game object, audio source and clip names of the sound being played.
        public static bool TryGetReplacementClip(string[] name, out SoundReplacementGroup group, out AudioClip clip, IContext context)
        {
            string key = string.Join(":", name);
            foreach (SoundReplacementGroup g in Groups)
            {
                if (g.Match == key)
                {
                    group = g;
                    clip = g.Clip;
                    return true;
                }
            }
            group = null;
            clip = null;
            return false;
        }
    }
}
