using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Les sons rangés dans les paquets de Biodiversity sans y être déclarés n'étaient pas chargés et se perdaient à la fermeture du paquet (« File not found »). Correctif : chaque fois qu'un paquet de Biodiversity s'ouvre, les clips que portent ses objets sont chargés aussitôt — les sons en flux ne peuvent pas l'être et sont seulement comptés.
    internal static class BiodiversitySonsCachesFix
    {
        internal static bool Apply(Harmony h)
        {
            Type? plug = TypeIndex.Find("Biodiversity.BiodiversityPlugin");
            MethodInfo? ouverture = plug == null ? null : AccessTools.Method(plug, "LoadBundle", new[] { typeof(string), typeof(bool) });
            // The postfix reads the result as an AssetBundle, so a LoadBundle with any other
            // return type is left unpatched.
            if (ouverture == null || ouverture.ReturnType != typeof(AssetBundle)) return false;
            h.Patch(ouverture, postfix: new HarmonyMethod(typeof(BiodiversitySonsCachesFix), nameof(ApresOuverture)));
            return true;
        }

        /// <summary>
        /// Runs after every LoadBundle call. A null result means no bundle was opened, so there is
        /// nothing to scan.
        /// </summary>
        private static void ApresOuverture(AssetBundle __result)
        {
            if (__result == null) return;
            try
            {
                // A set, so a clip shared by several objects is handled once.
                var sons = new HashSet<AudioClip>();
                foreach (var objet in __result.LoadAllAssets<GameObject>()) SonsDe(objet, sons);
                // les mêmes clips pour plusieurs objets : un seul passage par clip.
                int charges = 0, enFlux = 0;
                string? exemple = null;
                foreach (var clip in sons)
                {
                    // Only clips still Unloaded are touched. Clips Unity preloads itself, and
                    // those already loading, loaded or failed, are skipped.
                    if (clip == null || clip.preloadAudioData || clip.loadState != AudioDataLoadState.Unloaded) continue;
                    // Streaming clips are only counted for the log, never loaded here.
                    if (clip.loadType == AudioClipLoadType.Streaming) { enFlux++; continue; }
                    // A false return from LoadAudioData leaves the clip uncounted. The first clip
                    // that loads gives the example name for the log.
                    if (clip.LoadAudioData()) { charges++; if (exemple == null) exemple = clip.name; }
                }
                if (charges > 0 || enFlux > 0)
                    Plugin.Log.LogInfo($"Biodiversity : {charges} son(s) rangé(s) dans « {__result.name} » sans y être déclaré(s) (ex. « {exemple} ») chargé(s) à l'ouverture du paquet ; sinon ils étaient perdus à sa fermeture (« File not found », B-309).{(enFlux > 0 ? $" {enFlux} son(s) en flux ne peuvent pas l'être." : "")}");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Biodiversity : sons cachés pas chargés ({ex.Message})."); }
        }

        // Sons d'un objet et de ses enfants : le clip de chaque source, et les champs d'un composant de type `AudioClip`, `AudioClip[]` ou `List<AudioClip>`.
        internal static void SonsDe(GameObject g, HashSet<AudioClip> sons)
        {
            // Passing true includes inactive children.
            foreach (var composant in g.GetComponentsInChildren<Component>(true))
            {
                // A missing script shows up as a null entry in this list.
                if (composant == null) continue;
                var source = composant as AudioSource;
                if (source != null) { if (source.clip != null) sons.Add(source.clip); continue; }
                if (!(composant is MonoBehaviour)) continue;
                // Walks from the concrete type up to, but not including, MonoBehaviour.
                // DeclaredOnly makes each level read only its own fields, so private base fields
                // are seen once each.
                for (Type? t = composant.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var champ in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        // Exact type match: fields declared as other collections, interfaces or
                        // base types are not scanned.
                        if (champ.FieldType == typeof(AudioClip))
                        {
                            if (champ.GetValue(composant) is AudioClip c && c != null) sons.Add(c);
                        }
                        else if (champ.FieldType == typeof(AudioClip[]))
                        {
                            if (champ.GetValue(composant) is AudioClip[] tableau)
                                foreach (var c in tableau) if (c != null) sons.Add(c);
                        }
                        else if (champ.FieldType == typeof(List<AudioClip>))
                        {
                            if (champ.GetValue(composant) is List<AudioClip> liste)
                                foreach (var c in liste) if (c != null) sons.Add(c);
                        }
                    }
                }
            }
        }
    }
}
