using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace PeldaRex;

// Kidnapper Fox - BushWolfEnemy.Update - la langue du renard allumée au bruit de traction.
//
// Le renard joue le son de sa langue alors que celle-ci est encore éteinte : « Can not play a
// disabled audio source » et pas de son. Le son de tir peut aussi être vide (tongueShootSFX).
// Ici : les appels PlayOneShot et Play de Update passent par des petites aides qui allument la
// langue avant de jouer sa source, et qui ne demandent pas à Unity un son vide.
internal static class FoxTongueAudioFix
{
    /// <summary>
    /// Counts calls rewritten by Transpiler, which runs inside Patch; reset in Apply before each
    /// patch.
    /// </summary>
    static int _remplaces;
    static int _dits;

    internal static bool Apply(Harmony h)
    {
        _remplaces = 0;
        var cible = AccessTools.Method(typeof(BushWolfEnemy), "Update");
        if (cible == null)
        {
            return false;
        }

        h.Patch(cible, transpiler: new HarmonyMethod(typeof(FoxTongueAudioFix), nameof(Transpiler)));
        // Fewer than two rewritten calls means Update does not hold the expected sound calls, and
        // this is reported as a failure.
        return _remplaces >= 2;
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var one = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new System.Type[] { typeof(AudioClip) });
        var play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), System.Type.EmptyTypes);
        var aideOne = AccessTools.Method(typeof(FoxTongueAudioFix), nameof(JouerUneFois));
        var aidePlay = AccessTools.Method(typeof(FoxTongueAudioFix), nameof(Jouer));
        foreach (var instruction in instructions)
        {
            // Every PlayOneShot(AudioClip) and Play() in Update is rewritten, on any source. The
            // helpers are static and take the source first, so the stack the original call used
            // fits them unchanged.
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                && instruction.operand is System.Reflection.MethodInfo methode && (methode == one || methode == play))
            {
                _remplaces++;
                // Labels and exception blocks move to the new call so that jumps aimed at the old
                // call still land on it.
                yield return new CodeInstruction(OpCodes.Call, methode == one ? aideOne : aidePlay)
                    .MoveLabelsFrom(instruction)
                    .MoveBlocksFrom(instruction);
            }
            else
            {
                yield return instruction;
            }
        }
    }

    // Allume la langue du renard si la source jouée est sa source de langue et qu'elle est éteinte.
    static void AllumerLangue(AudioSource src)
    {
        // Only an inactive source that is this fox's tongueAudio and whose tongue object is off
        // makes the tongue turn on.
        if (src == null || src.gameObject.activeInHierarchy)
        {
            return;
        }
        var renard = src.GetComponentInParent<BushWolfEnemy>(true);
        if (renard == null || renard.tongue == null || renard.tongueAudio != src || renard.tongue.gameObject.activeSelf)
        {
            return;
        }
        renard.tongue.gameObject.SetActive(true);
        if (_dits++ < 3)
        {
            Plugin.Log.LogInfo("Renard (Kidnapper Fox) : langue allumée au moment de son bruit de traction (le jeu ne l'allumait qu'après, en fin d'image : « Can not play a disabled audio source » et bruit de traction jamais joué, B-342).");
        }
    }

    // Un son vide n'est pas demandé à Unity.
    static void JouerUneFois(AudioSource src, AudioClip clip)
    {
        if (src == null)
        {
            return;
        }
        // A null clip skips both the play and the tongue activation.
        if (clip == null)
        {
            if (_dits++ < 3)
            {
                Plugin.Log.LogInfo("Renard (Kidnapper Fox) : son de tir de langue absent du modèle du jeu (tongueShootSFX vide) : pas demandé à Unity (B-342).");
            }
            return;
        }
        // The tongue must be active before the play, or Unity refuses the disabled source.
        AllumerLangue(src);
        src.PlayOneShot(clip);
    }

    static void Jouer(AudioSource src)
    {
        if (src == null)
        {
            return;
        }
        AllumerLangue(src);
        src.Play();
    }
}
