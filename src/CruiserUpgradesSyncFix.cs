using System;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Lategame Company Cruiser Upgrades reconstruit Lategame Upgrades à l'arrivée d'un joueur. Chez
    // le joueur qui rejoint, cela pouvait passer avant que le LguStore de Lategame Upgrades existe,
    // et la reconstruction échouait (NullReferenceException). Elle est sautée tant que LguStore
    // n'existe pas : LguStore la refait lui-même à son démarrage, rien n'est perdu.
    internal static class CruiserUpgradesSyncFix
    {
        private static FieldInfo _store; // LguStore.Instance (static)
        private static int _skipped;

        internal static bool Apply(Harmony h)
        {
            Type patcher = TypeIndex.Find("LategameCompanyCruiserUpgrades.Patches.StartOfRoundPatcher");
            Type store = TypeIndex.Find("MoreShipUpgrades.Managers.LguStore");
            if (patcher == null || store == null)
            {
                return false;
            }
            MethodInfo rebuild = AccessTools.Method(patcher, "RebuildLguUpgrades");
            _store = AccessTools.Field(store, "Instance");
            if (rebuild == null || _store == null)
            {
                return false;
            }
            h.Patch(rebuild, prefix: new HarmonyMethod(typeof(CruiserUpgradesSyncFix), nameof(WaitForStore)));
            return true;
        }

        private static bool WaitForStore()
        {
            try
            {
                // A destroyed store counts as missing, as Unity's == says.
                if ((_store.GetValue(null) as UnityEngine.Object) != null)
                {
                    return true;
                }
                _skipped++;
                if (_skipped <= 3)
                {
                    Plugin.Log.LogInfo("Cruiser Upgrades : LguStore pas encore là, reconstruction de Lategame Upgrades laissée à LguStore (avant : NullReferenceException)" + (_skipped == 3 ? " ; message affiché 3 fois au plus." : "."));
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cruiser Upgrades (reconstruction à l'arrivée) : " + e.Message);
                return true;
            }
        }
    }
}
