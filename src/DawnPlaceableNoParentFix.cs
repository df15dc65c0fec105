using System;
using HarmonyLib;

namespace PeldaRex
{
    // DawnLib, SaveDataPatch.OnPlaceableShipObjectAwake : un objet portant le composant des meubles du vaisseau
    // (PlaceableShipObject) sans parent et hors du vaisseau n'est plus suivi comme un meuble du vaisseau
    // (évite « Parent object is null »).
    internal static class DawnPlaceableNoParentFix
    {
        private static int _said;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("Dawn.Internal.SaveDataPatch");
            System.Reflection.MethodInfo m = t != null ? AccessTools.Method(t, "OnPlaceableShipObjectAwake") : null;
            if (m == null)
            {
                return false;
            }

            h.Patch(m, prefix: new HarmonyMethod(typeof(DawnPlaceableNoParentFix), nameof(Prefix)));
            return true;
        }

        // Sans parent et hors du vaisseau : seul orig est appelé et le patch de DawnLib est sauté ; tout le reste
        // va comme avant dans l'original.
        private static bool Prefix(Action<PlaceableShipObject> orig, PlaceableShipObject self)
        {
            try
            {
                // Placeables that have a parent object go through DawnLib's handler as usual.
                if (self == null || self.parentObject != null)
                {
                    return true;
                }

                StartOfRound sor = StartOfRound.Instance;
                // Objects under the ship's elevator are also left to DawnLib.
                if (sor != null && sor.elevatorTransform != null && self.transform.IsChildOf(sor.elevatorTransform))
                {
                    return true;
                }

                // With a null orig nothing is invoked, but DawnLib's handler is still skipped.
                orig?.Invoke(self);
                // Post-increment: only the first three cases are logged, while the counter keeps
                // rising.
                if (_said++ < 3)
                {
                    Plugin.Log.LogInfo("DawnLib : « " + self.name + " » (décor d'intérieur avec le composant des meubles du vaisseau, sans parent) n'est pas suivi comme un meuble du vaisseau (évite « Parent object is null »).");
                }

                return false;
            }
            catch (Exception)
            {
                // Any exception hands the call back to DawnLib's handler.
                return true;
            }
        }
    }
}
