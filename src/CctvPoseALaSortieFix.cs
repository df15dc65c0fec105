using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

// LethalCCTV - InteriorSupportSpawner.IsSupportSpawnReady : pendant qu'on quitte la partie
// (déconnexion en cours, ou réseau absent ou en cours d'arrêt), on répond « pas prêt » pour que
// les coffres et la console ne soient pas reposés.
internal static class CctvPoseALaSortieFix
{
    /// <summary>
    /// Set after the first blocked answer, so the log line is written once per process.
    /// </summary>
    static bool _dit;

    internal static bool Apply(Harmony h)
    {
        var tGestion = TypeIndex.Find("Y4NGZCompany.Facility.Interior.InteriorSupportSpawner");
        var mPret = tGestion == null ? null : AccessTools.Method(tGestion, "IsSupportSpawnReady");
        if (mPret == null)
        {
            return false;
        }

        h.Patch(mPret, postfix: new HarmonyMethod(typeof(CctvPoseALaSortieFix), nameof(Postfix)));
        return true;
    }

    static void Postfix(ref bool __result)
    {
        // Only a ready answer is ever turned into false; a not-ready answer from the original is
        // never changed.
        if (!__result)
        {
            return;
        }
        // Le réseau se déconnecte, est absent ou s'arrête : on ne (re)pose pas les objets.
        var arret = (GameNetworkManager.Instance != null && GameNetworkManager.Instance.isDisconnecting) ||
                    Unity.Netcode.NetworkManager.Singleton == null ||
                    Unity.Netcode.NetworkManager.Singleton.ShutdownInProgress;
        // A missing NetworkManager counts as stopping, so with no session the answer is always
        // false.
        if (!arret)
        {
            return;
        }
        __result = false;
        if (!_dit)
        {
            _dit = true;
            Plugin.Log.LogInfo("LethalCCTV : coffres et console pas reposés pendant qu'on quitte la partie (avant : relancés pendant l'arrêt du réseau, B-340).");
        }
    }
}
