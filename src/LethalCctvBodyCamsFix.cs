/*
 * Turns off a set of methods in another mod's compatibility type with Harmony prefixes, then
 * removes every patch registered under that mod's Harmony ID. Apply looks the type up by full name
 * and needs Tick, GetMainBodyCam and SuppressShipMonitor to exist; otherwise it patches nothing
 * and returns false. Prefixes that return false skip the original outright, while PasLeGrandEcran
 * skips only calls aimed at the camera GetMainBodyCam currently returns. RemoveCctvHooks runs at
 * the end of Apply and can also be called on its own.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Le module de compatibilité OpenBodyCams de LethalCCTV coupe le grand écran du vaisseau, retire
    // des entrées du magasin et règle la caméra torse principale. Ici ces méthodes sont neutralisées
    // (la caméra principale n'est plus touchée) et les crochets Harmony posés par LethalCCTV sont retirés.
    internal static class LethalCctvBodyCamsFix
    {
        internal const string CctvHarmonyId = "com.y4ngz.company.lethalcctv.OpenBodyCamsCompat";

        /// <summary>
        /// Running total of patched methods removed over all RemoveCctvHooks calls.
        /// </summary>
        private static int _unpatched;
        /// <summary>
        /// Invoked with no target and no arguments, so it is used as a static parameterless method.
        /// </summary>
        private static MethodInfo _getMain;
        /// <summary>
        /// Keeps the refusal message to a single log line.
        /// </summary>
        private static bool _dit;

        internal static bool Apply(Harmony h)
        {
            Type cctv = TypeIndex.Find("Y4NGZCompany.Core.Compat.OpenBodyCamsCompat");
            // Tick is only a presence check; without it nothing is patched and Apply reports
            // false.
            if ((cctv != null ? AccessTools.Method(cctv, "Tick") : null) == null) return false;
            _getMain = AccessTools.Method(cctv, "GetMainBodyCam");
            MethodInfo suppress = AccessTools.Method(cctv, "SuppressShipMonitor");
            // This check comes before any Patch call, so a type lacking either method is left
            // entirely unpatched.
            if (_getMain == null || suppress == null) return false;

            // Le grand écran du vaisseau n'est plus éteint, le magasin et le récepteur restent tels quels.
            h.Patch(suppress, prefix: new HarmonyMethod(typeof(LethalCctvBodyCamsFix), nameof(Non)));
            foreach (string name in new[] { "SuppressOpenBodyCamsStoreEntries", "SetOpenBodyCamsReceiverAvailable" })
            {
                MethodInfo method = AccessTools.Method(cctv, name);
                if (method != null) h.Patch(method, prefix: new HarmonyMethod(typeof(LethalCctvBodyCamsFix), nameof(Non)));
            }

            // Réglages refusés seulement pour la caméra du grand écran.
            foreach (string name in new[] { "SetForceEnableCamera", "SetBodyCamBehaviourEnabled", "SetBodyCamCameraEnabled", "ApplyBodyCamRenderBudget" })
            {
                MethodInfo method = AccessTools.Method(cctv, name);
                if (method != null) h.Patch(method, prefix: new HarmonyMethod(typeof(LethalCctvBodyCamsFix), nameof(PasLeGrandEcran)));
            }

            foreach (string name in new[] { "EnsureScreenMaterialPatch", "EnsureMapCameraConditionsPatch", "EnsureMainBodyCamSettingsPatch" })
            {
                MethodInfo method = AccessTools.Method(cctv, name);
                if (method != null) h.Patch(method, prefix: new HarmonyMethod(typeof(LethalCctvBodyCamsFix), nameof(Non)));
            }

            RemoveCctvHooks();
            return true;
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the original, so each method patched with it
        /// does nothing; a non-void original then returns its type's default value.
        /// </summary>
        private static bool Non()
        {
            return false;
        }

        /// <summary>
        /// Harmony fills bodyCam by parameter name. The original still runs for a null camera, when
        /// GetMainBodyCam throws, or for any other camera, and is skipped only for the current main
        /// camera, compared by reference.
        /// </summary>
        private static bool PasLeGrandEcran(object bodyCam)
        {
            if (bodyCam == null) return true;
            object main;
            try
            {
                main = _getMain.Invoke(null, null);
            }
            catch
            {
                return true;
            }
            if (bodyCam != main) return true;
            if (!_dit)
            {
                _dit = true;
                Plugin.Log.LogInfo("Bodycams : LethalCCTV voulait régler la caméra du grand écran du vaisseau : refusé (la console garde ses propres vues des joueurs, avec le son).");
            }
            return false;
        }

        internal static void RemoveCctvHooks()
        {
            try
            {
                // Retire seulement les hooks que LethalCCTV a posés (propriétaire
                // com.y4ngz.company.lethalcctv.OpenBodyCamsCompat).
                int removed = 0;
                // The count only decides whether to unpatch and what to log; one UnpatchSelf call
                // removes that owner's patches from all the methods counted.
                foreach (var method in Harmony.GetAllPatchedMethods())
                {
                    Patches patches = Harmony.GetPatchInfo(method);
                    if (patches != null && patches.Owners.Contains(CctvHarmonyId)) removed++;
                }
                if (removed > 0)
                {
                    // A new Harmony instance with the same ID is enough, because UnpatchSelf
                    // removes patches by owner ID.
                    new Harmony(CctvHarmonyId).UnpatchSelf();
                    _unpatched += removed;
                    Plugin.Log.LogInfo("Bodycams : " + removed + " crochet(s) de LethalCCTV retiré(s) d'OpenBodyCams : la vue du joueur suivi revient sur le grand écran du vaisseau ; la console de LethalCCTV garde les caméras de l'usine.");
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so Apply still returns true with its own prefixes in
                // place.
                Plugin.Log.LogWarning("Bodycams : crochets de LethalCCTV pas retirés (" + e.GetType().Name + ").");
            }
        }
    }
}
