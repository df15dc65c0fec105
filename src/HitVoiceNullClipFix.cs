using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // « HitEnemy » joue le cri de la créature (« hitEnemyVoiceSFX ») sans condition,
    // y compris quand la créature n'a pas de cri (champ nul) : « PlayOneShot was called with a
    // null AudioClip », à chaque coup porté à une créature sans cri dédié.
    // Correctif : le cri absent, on joue le son du corps (« hitBodySFX ») via le même émetteur et
    // on coupe « playHitSFX » (la suite de la méthode le rejouerait sinon aussitôt).
    internal static class HitVoiceNullClipFix
    {
        /// <summary>
        /// These flags are static and separate for each path, so each log line appears once per
        /// process, whatever the creature.
        /// </summary>
        private static bool _dit;
        private static bool _ditFair;

        internal static bool Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(EnemyAI), "HitEnemy");
            if (m == null) return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(HitVoiceNullClipFix), nameof(Prefix)));
            // « FairAI » passe par sa propre méthode de coup (« BaseHitEnemy »), où la même
            // erreur survient ; le préfixe de HitEnemy ne la voit pas. On la patche donc
            // séparément si elle est présente et que sa signature est reconnue.
            var fair = TypeIndex.Find("FairAI.Patches.EnemyAIPatch");
            var bh = fair != null ? AccessTools.Method(fair, "BaseHitEnemy") : null;
            // Harmony binds prefix arguments by name, so FairAI's method is patched only when "ai"
            // is first and "playHitSFX" is fourth of five. If not, it is skipped and Apply still
            // reports success for HitEnemy.
            if (bh != null && bh.GetParameters().Length == 5
                && bh.GetParameters()[0].Name == "ai" && bh.GetParameters()[3].Name == "playHitSFX")
                h.Patch(bh, prefix: new HarmonyMethod(typeof(HitVoiceNullClipFix), nameof(PrefixFairAI)));
            return true;
        }

        // Signature attendue de FairAI : cinq paramètres, dont « ai » (1er) et « playHitSFX » (4e).
        // Même correction.
        private static bool PrefixFairAI(EnemyAI ai, bool playHitSFX)
        {
            try
            {
                // Returning true runs FairAI's method untouched. Without a voice emitter, no
                // substitute is attempted.
                if (ai == null || ai.enemyType == null || ai.creatureVoice == null) return true;
                if (ai.enemyType.hitEnemyVoiceSFX != null) return true; // cri dédié : inchangé
                var body = ai.enemyType.hitBodySFX;
                // The body sound obeys playHitSFX and the dead flag here. The original is skipped
                // even when nothing was played.
                if (playHitSFX && body != null && !ai.isEnemyDead && ai.creatureSFX != null)
                {
                    ai.creatureSFX.PlayOneShot(body);
                    WalkieTalkie.TransmitOneShotAudio(ai.creatureSFX, body, 1f);
                }
                if (!_ditFair)
                {
                    _ditFair = true;
                    Plugin.Log.LogInfo("Coup sur « " + ai.enemyType.enemyName
                        + " » (fonction de FairAI) : cri absent pas demandé (avant : « PlayOneShot was "
                        + "called with a null AudioClip » à chaque coup, B-356).");
                }
                return false; // la méthode de FairAI n'est pas exécutée
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// This prefix returns nothing, so HitEnemy always runs. Only the by-ref playHitSFX changes
        /// what it does.
        /// </summary>
        private static void Prefix(EnemyAI __instance, ref bool playHitSFX)
        {
            try
            {
                // The checks run in this order so that each early return leaves HitEnemy exactly
                // as the game would run it.
                if (!playHitSFX || __instance == null || __instance.isEnemyDead || __instance.enemyType == null) return;
                var body = __instance.enemyType.hitBodySFX;
                if (body == null || __instance.creatureVoice == null) return; // rien de sûr à jouer à la place
                if (__instance.enemyType.hitEnemyVoiceSFX != null) return; // cri dédié : inchangé
                if (__instance.creatureSFX == null) return;
                // Le son du corps, par le même émetteur que le jeu, une seule fois…
                __instance.creatureSFX.PlayOneShot(body);
                // The sound is also relayed to walkie-talkies at full volume, as for an ordinary
                // hit.
                WalkieTalkie.TransmitOneShotAudio(__instance.creatureSFX, body, 1f);
                // …puis on coupe le cri absent : la suite de la méthode rejouerait sinon
                // aussitôt le son du corps.
                playHitSFX = false;
                if (!_dit)
                {
                    _dit = true;
                    Plugin.Log.LogInfo("Coup sur « " + __instance.enemyType.enemyName
                        + " » : son du corps joué, cri absent pas demandé (avant : « PlayOneShot was "
                        + "called with a null AudioClip » à chaque coup, B-356).");
                }
            }
            catch (Exception) { /* une panne du correctif ne bloque jamais le coup */ }
        }
    }
}
