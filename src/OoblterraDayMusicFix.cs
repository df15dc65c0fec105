using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Welcome To Ooblterra : son préfixe sur SoundManager.PlayRandomOutsideMusic
    // (SoundManagerPatch.ClearVanillaDayMusic) vidait la liste des musiques de jour du jeu sur toutes
    // les lunes, et le jeu tirait ensuite un morceau d'une liste vide (IndexOutOfRangeException). Il
    // ne tourne plus que sur Ooblterra (WTOBase.IsOnOoblterra). La liste est copiée avant qu'Ooblterra
    // la vide, et remise sur la lune suivante. Chez chaque joueur.
    internal static class OoblterraDayMusicFix
    {
        private static MethodInfo _isOn;
        private static AudioClip[] _saved;
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            Type wto = TypeIndex.Find("Welcome_To_Ooblterra.WTOBase");
            Type patch = TypeIndex.Find("Welcome_To_Ooblterra.Patches.SoundManagerPatch");
            _isOn = wto != null ? AccessTools.Method(wto, "IsOnOoblterra") : null;
            MethodInfo clear = patch != null ? AccessTools.Method(patch, "ClearVanillaDayMusic") : null;
            if (_isOn == null || clear == null)
            {
                return false;
            }
            h.Patch(clear, prefix: new HarmonyMethod(typeof(OoblterraDayMusicFix), nameof(Prefix)));
            return true;
        }

        // false = Ooblterra's method is skipped (another moon).
        private static bool Prefix(SoundManager __0)
        {
            try
            {
                AudioClip[] list = __0.daytimeMusicClips;
                if ((bool)_isOn.Invoke(null, null))
                {
                    // Copy of the game's list, taken before Ooblterra empties it.
                    if (list != null && list.Length > 0)
                    {
                        _saved = (AudioClip[])list.Clone();
                    }
                    return true;
                }
                if ((list == null || list.Length == 0) && _saved != null)
                {
                    __0.daytimeMusicClips = (AudioClip[])_saved.Clone();
                }
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogInfo("Ooblterra : musique de jour du jeu gardée hors d'Ooblterra (avant : liste vidée sur toutes les lunes, IndexOutOfRangeException).");
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ooblterra (musique de jour) : " + e.Message + " ; comportement du mod gardé.");
                return true;
            }
        }
    }
}
