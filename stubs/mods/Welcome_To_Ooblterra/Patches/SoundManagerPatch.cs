// Stand-in for the Welcome To Ooblterra mod (not the mod itself): its prefix on the game's
// SoundManager.PlayRandomOutsideMusic. Ooblterra plays its own music, so the mod empties the game's
// day music list; it does so on every moon, not only on Ooblterra, and the game's day music is gone
// everywhere.
using UnityEngine;

namespace Welcome_To_Ooblterra.Patches
{
    public static class SoundManagerPatch
    {
        public static void ClearVanillaDayMusic(SoundManager __instance)
        {
            __instance.daytimeMusicClips = new AudioClip[0];
        }
    }
}
