/*
 * Before each floor generation, this prefix runs first and copies the three clips of a
 * PlayAudioAnimationEvent whose first clip is named NeonLightOn onto events whose name contains
 * NeonLights and that have no clip at all. The donor clips are held in static fields and are not
 * searched for again once found. Each event is handled once, tracked by instance id. When no donor
 * exists yet, the event's id is removed again so that a later call can retry it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Néons (Sub Systems) dont l'événement d'animation n'a aucun son : on leur donne les sons du néon du jeu
    // (allumage, extinction, grésillement), lus une fois sur l'événement qui joue « NeonLightOn ».
    internal static class NeonLightSoundFix
    {
        /// <summary>
        /// Holds the ids of events already examined, whether or not they were changed, so an event
        /// that already had a clip is never looked at again.
        /// </summary>
        static readonly HashSet<int> Seen = new HashSet<int>();
        static AudioClip _on, _off, _flicker;
        static int _total;
        static bool _noDonorLogged;

        internal static bool Apply(Harmony h)
        {
            var target = AccessTools.Method(typeof(RoundManager), "GenerateNewFloor");
            if (target == null) return false;
            h.Patch(target, prefix: new HarmonyMethod(typeof(NeonLightSoundFix), nameof(Prefix)) { priority = Priority.First });
            return true;
        }

        static void Prefix()
        {
            try
            {
                // Le donneur n'est cherché que tant qu'aucun son n'est tenu.
                var all = Resources.FindObjectsOfTypeAll<PlayAudioAnimationEvent>();
                if (_on == null)
                {
                    foreach (var e in all)
                    {
                        // The first match wins, and its second and third clips are copied as they
                        // are, even when they are null.
                        if (e != null && e.audioClip != null && e.audioClip.name == "NeonLightOn")
                        {
                            _on = e.audioClip; _off = e.audioClip2; _flicker = e.audioClip3;
                            break;
                        }
                    }
                }
                int done = 0;
                string where = null;
                foreach (var e in all)
                {
                    if (e == null || !Seen.Add(e.GetInstanceID())) continue;
                    // The name test is a case-insensitive substring match on the component's
                    // GameObject name.
                    if (e.name.IndexOf("NeonLights", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Any clip already set, even one of the three, leaves the event alone.
                    if (e.audioClip != null || e.audioClip2 != null || e.audioClip3 != null) continue;
                    if (_on == null)
                    {
                        Seen.Remove(e.GetInstanceID()); // le donneur peut paraître plus tard : ce néon sera repris
                        // The warning is written at most once, however many calls find no donor.
                        if (!_noDonorLogged)
                        {
                            _noDonorLogged = true;
                            Plugin.Log.LogWarning("Néons sans son (" + e.name + ") : son du néon du jeu introuvable, rien changé.");
                        }
                        continue;
                    }
                    e.audioClip = _on; e.audioClip2 = _off; e.audioClip3 = _flicker;
                    done++;
                    // Only the first changed event's parent/name pair is kept for the log.
                    if (where == null)
                        where = (e.transform.parent != null ? e.transform.parent.name + "/" : "") + e.name;
                }
                if (done > 0)
                {
                    // The running total adds up changes from every call and appears in each log
                    // line.
                    _total += done;
                    Plugin.Log.LogInfo("Néons sans son (Sub Systems) : " + done + " néon(s) reçoivent les sons du néon du jeu "
                        + "(allumage, extinction, grésillement), ex. " + where + " ; " + _total + " en tout.");
                }
            }
            catch (Exception x) { Plugin.Log.LogWarning("Néons sans son : " + x.GetType().Name + " : " + x.Message); }
        }
    }
}
