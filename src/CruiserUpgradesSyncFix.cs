using System;
using System.Reflection;
using HarmonyLib;

namespace PeldaRex
{
    // Lategame Company Cruiser Upgrades rebuilds Lategame Upgrades when a player joins. On the
    // joining game this can run before Lategame Upgrades' LguStore exists, and the rebuild then
    // fails (NullReferenceException). The rebuild is skipped until LguStore exists: LguStore
    // rebuilds the upgrades itself when it starts, so nothing is lost.
    internal static class CruiserUpgradesSyncFix
    {
        private static FieldInfo _storeField;
        private static PropertyInfo _storeProperty;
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
            // LguStore.Instance may be a field or a property.
            _storeField = AccessTools.Field(store, "Instance");
            _storeProperty = _storeField == null ? AccessTools.Property(store, "Instance") : null;
            if (rebuild == null || (_storeField == null && _storeProperty == null))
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
                object store = _storeField != null ? _storeField.GetValue(null) : _storeProperty.GetValue(null, null);
                // A destroyed store counts as missing, as Unity's == says.
                bool present = store is UnityEngine.Object u ? u != null : store != null;
                if (present)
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
