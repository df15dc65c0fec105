using System;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // ScienceBirdTweaks® : le drapeau statique spinnerAdded du patch des projecteurs du vaisseau
    // survit à un retour au menu ou à une reconnexion. Au début d'une partie, si le drapeau est
    // levé mais que le vaisseau n'a pas le contrôleur des projecteurs, on le remet à zéro pour
    // que le mod le rajoute.
    internal static class ScienceBirdFloodlightFlagFix
    {
        private static System.Reflection.FieldInfo _flag;
        private static Type _ctrl;

        internal static bool Apply(Harmony h)
        {
            Type target = TypeIndex.Find("ScienceBirdTweaks.Patches.ShipFloodlightsPatch");
            _ctrl = TypeIndex.Find("ScienceBirdTweaks.Scripts.ShipFloodlightController");
            if (target == null || _ctrl == null)
            {
                return false;
            }
            _flag = AccessTools.Field(target, "spinnerAdded");
            if (_flag == null || _flag.FieldType != typeof(bool))
            {
                return false;
            }
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), prefix: new HarmonyMethod(typeof(ScienceBirdFloodlightFlagFix), nameof(Prefix)));
            return true;
        }

        private static void Prefix(StartOfRound __instance)
        {
            try
            {
                // spinnerAdded is static, so it is read with a null instance. If it is already
                // down, nothing is done.
                if (__instance == null || !(bool)_flag.GetValue(null))
                {
                    return;
                }
                // The controller is present, so the mod already attached it to this ship and the
                // flag is correct.
                if (__instance.gameObject.GetComponent(_ctrl) != null)
                {
                    return;
                }
                // The flag is only ever lowered here, never raised.
                _flag.SetValue(null, false);
                Plugin.Log.LogInfo("ScienceBirdTweaks : nouveau vaisseau sans contrôleur des projecteurs (retour au menu ou reconnexion) : drapeau remis à zéro, le mod le rajoute.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ScienceBirdTweaks (projecteurs) : " + e.GetType().Name + " : " + e.Message);
            }
        }
    }
}
