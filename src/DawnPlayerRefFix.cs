using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

namespace PeldaRex
{
    // DawnLib : PlayerControllerReference redevient un PlayerControllerB par une conversion
    // implicite. Pour la référence « aucun joueur » (la référence vide, que CodeRebirth passe quand
    // un SnailCat apparaît sans propriétaire), cette conversion levait une exception. Elle donne
    // maintenant null, comme le veut une référence vide ; toute autre erreur reste telle quelle.
    internal static class DawnPlayerRefFix
    {
        private static object _empty;
        private static bool _logged;

        internal static bool Apply(Harmony h)
        {
            Type reft = TypeIndex.Find("Dawn.Utils.PlayerControllerReference");
            // The conversion that takes a reference (the other one builds a reference from a player).
            MethodInfo toPlayer = reft != null ? AccessTools.Method(reft, "op_Implicit", new[] { reft }) : null;
            if (toPlayer == null)
            {
                return false;
            }
            // The empty reference: the struct's default value.
            _empty = Activator.CreateInstance(reft);
            h.Patch(toPlayer, finalizer: new HarmonyMethod(typeof(DawnPlayerRefFix), nameof(NullForNoPlayer)));
            return true;
        }

        private static Exception NullForNoPlayer(Exception __exception, object __0, ref PlayerControllerB __result)
        {
            if (__exception == null)
            {
                return null;
            }
            if (!_empty.Equals(__0))
            {
                return __exception;
            }
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("DawnLib : référence « aucun joueur » convertie en null au lieu d'une erreur (" + __exception.GetType().Name + "). Message affiché une seule fois.");
            }
            __result = null;
            return null;
        }
    }
}
