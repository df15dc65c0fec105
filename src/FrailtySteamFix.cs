/*
 * Acts only when a type named Frailty.Patches.SteamValveHazardPatch is loaded. It wraps
 * SteamValveHazard.Update with a prefix ordered first and ahead of "Chaos.Frailty", plus a
 * finalizer. While a valve is both repaired and burst, the prefix clears valveHasBurst, so Update
 * and any later prefixes see an unburst valve. The finalizer then sets the flag back.
 */
using System;
using HarmonyLib;

namespace PeldaRex;

internal static class FrailtySteamFix
{
    /// <summary>
    /// Field references are built once in Apply, and they let the prefix and finalizer assign the
    /// fields directly.
    /// </summary>
    static AccessTools.FieldRef<SteamValveHazard, bool> _repare, _eclatee;

    internal static bool Apply(Harmony h)
    {
        if (TypeIndex.Find("Frailty.Patches.SteamValveHazardPatch") == null) return false;
        var update = AccessTools.Method(typeof(SteamValveHazard), "Update");
        // Both fields must exist before FieldRefAccess is called, otherwise Apply returns false
        // without patching.
        if (update == null || AccessTools.Field(typeof(SteamValveHazard), nameof(SteamValveHazard.valveHasBeenRepaired)) == null || AccessTools.Field(typeof(SteamValveHazard), nameof(SteamValveHazard.valveHasBurst)) == null) return false;
        _repare = AccessTools.FieldRefAccess<SteamValveHazard, bool>(nameof(SteamValveHazard.valveHasBeenRepaired));
        _eclatee = AccessTools.FieldRefAccess<SteamValveHazard, bool>(nameof(SteamValveHazard.valveHasBurst));

        h.Patch(update, prefix: new HarmonyMethod(typeof(FrailtySteamFix), nameof(Prefix)) { priority = Priority.First, before = new[] { "Chaos.Frailty" } },
            finalizer: new HarmonyMethod(typeof(FrailtySteamFix), nameof(Finalizer)));
        return true;
    }

    static void Prefix(SteamValveHazard __instance, out bool __state)
    {
        __state = false;
        try
        {
            if (__instance != null && _repare(__instance) && _eclatee(__instance))
            {
                _eclatee(__instance) = false;
                // __state tells the finalizer to restore the flag. Example: repaired true, burst
                // true gives burst false and __state true here.
                __state = true;
            }
        }
        catch (Exception) { }
    }

    static void Finalizer(SteamValveHazard __instance, bool __state)
    {
        // A finalizer runs even when Update throws, so the hidden burst flag is always put back.
        // Returning void means any exception is rethrown unchanged.
        if (__state && __instance != null) _eclatee(__instance) = true;
    }
}
