using System;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Écran de trajet de DawnLib : une étiquette par joueur, avec le nom puis l'avatar Steam demandé
    // par identifiant Steam. Sans Steam (partie en LAN) ou pour un joueur pas encore identifié
    // (identifiant 0), cette demande échouait, avec une erreur cachée à chaque trajet. Elle est
    // sautée dans ces cas : l'étiquette affiche le nom seul.
    internal static class DawnNameplateFix
    {
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            Type plate = TypeIndex.Find("Dawn.Internal.TravelNameplate");
            MethodInfo request = plate != null ? AccessTools.Method(plate, "RequestAvatar") : null;
            if (request == null)
            {
                return false;
            }
            h.Patch(request, prefix: new HarmonyMethod(typeof(DawnNameplateFix), nameof(SkipWithoutSteam)));
            return true;
        }

        // __0: the Steam id the avatar is asked for.
        private static bool SkipWithoutSteam(ulong __0)
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            bool lan = gnm != null && gnm.disableSteam;
            if (__0 != 0 && !lan)
            {
                return true;
            }
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("DawnLib : étiquette de l'écran de trajet sans avatar (" + (lan ? "partie sans Steam" : "joueur pas encore identifié") + ") : nom seul affiché. Message affiché une seule fois.");
            }
            return false;
        }
    }
}
