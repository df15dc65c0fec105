using HarmonyLib;
using UnityEngine;

namespace PeldaRex;

// Boîte cadeau ouverte sans son.
//
// GiftBoxItem.OpenGiftBoxClientRpc et OpenGiftBoxNoPresentClientRpc jouent openGiftAudio sans
// garde : une boîte de mod sans ce son donne « PlayOneShot was called with a null AudioClip » et
// aucun son. Ici : avant ces appels, une boîte sans son reçoit celui de la boîte cadeau du jeu,
// cherché une fois dans la liste des objets (prefab dont le GiftBoxItem est exactement du type
// du jeu).
internal static class GiftBoxOpenAudioFix
{
    static AudioClip _sonDuJeu;
    /// <summary>
    /// Set once a search has run. A miss then stays null for the session and is not retried. Calls
    /// made before the item list exists do not count as a search.
    /// </summary>
    static bool _cherche;
    static bool _dit;
    static bool _ditAbsent;

    internal static bool Apply(Harmony h)
    {
        var ouvre = AccessTools.Method(typeof(GiftBoxItem), "OpenGiftBoxClientRpc");
        var ouvreVide = AccessTools.Method(typeof(GiftBoxItem), "OpenGiftBoxNoPresentClientRpc");
        // Either method may be missing; each one found is patched with the same prefix.
        if (ouvre == null && ouvreVide == null)
        {
            return false;
        }
        var prefix = new HarmonyMethod(typeof(GiftBoxOpenAudioFix), nameof(Prefix));
        if (ouvre != null)
        {
            h.Patch(ouvre, prefix: prefix);
        }
        if (ouvreVide != null)
        {
            h.Patch(ouvreVide, prefix: prefix);
        }
        return true;
    }

    static AudioClip SonDuJeu()
    {
        if (_sonDuJeu != null || _cherche)
        {
            return _sonDuJeu;
        }
        var sor = StartOfRound.Instance;
        if (sor == null || sor.allItemsList == null || sor.allItemsList.itemsList == null)
        {
            return null;
        }
        _cherche = true;
        foreach (var item in sor.allItemsList.itemsList)
        {
            if (item == null || item.spawnPrefab == null)
            {
                continue;
            }
            var boite = item.spawnPrefab.GetComponent<GiftBoxItem>();
            // The exact type check keeps mod subclasses out, because their clip may be the one
            // that is missing.
            if (boite != null && boite.GetType() == typeof(GiftBoxItem) && boite.openGiftAudio != null)
            {
                _sonDuJeu = boite.openGiftAudio;
                break;
            }
        }
        return _sonDuJeu;
    }

    static void Prefix(GiftBoxItem __instance)
    {
        if (__instance == null || __instance.openGiftAudio != null)
        {
            return;
        }
        var son = SonDuJeu();
        if (son == null)
        {
            if (!_ditAbsent)
            {
                _ditAbsent = true;
                Plugin.Log.LogWarning("Boîte cadeau sans son d'ouverture (" + __instance.GetType().FullName + ") : son de la boîte cadeau du jeu introuvable (B-349).");
            }
            return;
        }
        // The clip is written into the box's own field, so later opens of this box pass the first
        // check.
        __instance.openGiftAudio = son;
        if (!_dit)
        {
            _dit = true;
            Plugin.Log.LogInfo("Boîte cadeau « " + __instance.GetType().FullName + " » sans son d'ouverture : son de la boîte cadeau du jeu donné (avant : « PlayOneShot was called with a null AudioClip » et aucun son, B-349).");
        }
    }
}
