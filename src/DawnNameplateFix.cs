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
        private static FieldInfo _disableSteam;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            Type plate = TypeIndex.Find("Dawn.Internal.TravelNameplate");
            MethodInfo request = plate != null ? AccessTools.Method(plate, "RequestAvatar") : null;
            // The prefix reads the Steam id as the first argument and returns nothing in its
            // place, so the request must take a ulong first and return void.
            if (request == null || request.ReturnType != typeof(void))
            {
                return false;
            }
            ParameterInfo[] ps = request.GetParameters();
            if (ps.Length < 1 || ps[0].ParameterType != typeof(ulong))
            {
                return false;
            }
            // The game's LAN switch; without it only the Steam id is checked.
            _disableSteam = AccessTools.Field(typeof(GameNetworkManager), "disableSteam");
            h.Patch(request, prefix: new HarmonyMethod(typeof(DawnNameplateFix), nameof(SkipWithoutSteam)));
            return true;
        }

        private static bool SkipWithoutSteam(ulong __0)
        {
            bool lan = false;
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                lan = _disableSteam != null && gnm != null && (bool)_disableSteam.GetValue(gnm);
            }
            catch (Exception)
            {
            }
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
