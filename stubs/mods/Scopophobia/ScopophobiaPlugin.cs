// Stand-in for the Scopophobia mod (not the mod itself): its plugin class, and the parsing of its
// ProbabilityCurve setting (the Shy Guy's spawn curve, decimals written with a dot) done in the
// player's culture, so that on a French PC no value parses and the setting is never applied.
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Scopophobia
{
    [BepInPlugin("Scopophobia", "Scopophobia", "1.3.5")]
    public class ScopophobiaPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
        }

        // "0.5, 1.0" -> a curve through those values, evenly spread over 0..1; null (and
        // "Values are empty") when nothing parses. Each part is read in the current culture.
        public static AnimationCurve ParseProbabilityCurve(string values)
        {
            var parsed = new List<float>();
            foreach (string part in (values ?? "").Split(','))
            {
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out float v))
                {
                    parsed.Add(v);
                }
            }
            if (parsed.Count == 0)
            {
                Log?.LogError("Values are empty");
                return null;
            }
            var curve = new AnimationCurve();
            for (int i = 0; i < parsed.Count; i++)
            {
                curve.AddKey(parsed.Count == 1 ? 0f : i / (float)(parsed.Count - 1), parsed[i]);
            }
            return curve;
        }
    }
}
