/*
 * Rewrites Roulette.PlaceBetClientRpc with a transpiler that redirects its call to
 * UpdateLocalPlayerBetHUD to the static AfficherMise. AfficherMise writes the total scrap value
 * bet on each strategy into HUDManager.loadingText. Apply skips patching when HUDManager still
 * declares a loadingDarkenScreen field. Otherwise it needs PlaceBetClientRpc and a
 * localPlayerBetStrategies field assignable to Dictionary<GrabbableObject, string>. The transpiler
 * runs once, at patch time, while AfficherMise runs on each bet and reads that field from the
 * roulette instance handed over by the redirected call.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace PeldaRex
{
    // ================================================================
    //  LethalCasino : dans Roulette.PlaceBetClientRpc, l'appel à
    //  UpdateLocalPlayerBetHUD lit HUDManager.loadingDarkenScreen,
    //  absent du jeu. L'appel est remplacé par AfficherMise, qui
    //  affiche le total des mises par type dans loadingText.
    // ================================================================
    internal static class RouletteBetHudFix
    {
        private static FieldInfo _mises;
        private static int _dits;

        internal static bool Apply(Harmony h)
        {
            var t = TypeIndex.Find("LethalCasino.Custom.Roulette");
            if (t == null) return false;
            // Inutile si HUDManager a encore loadingDarkenScreen.
            if (typeof(HUDManager).GetField("loadingDarkenScreen", BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance) != null) return false;
            var pose = AccessTools.Method(t, "PlaceBetClientRpc");
            _mises = AccessTools.Field(t, "localPlayerBetStrategies");
            if (pose == null || _mises == null
                || !typeof(Dictionary<GrabbableObject, string>).IsAssignableFrom(_mises.FieldType)) return false;
            h.Patch(pose, transpiler: new HarmonyMethod(typeof(RouletteBetHudFix), "Transpiler"));
            return true;
        }

        // On ne touche que l'appel à UpdateLocalPlayerBetHUD.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var notre = AccessTools.Method(typeof(RouletteBetHudFix), "AfficherMise");
            int n = 0;
            foreach (var i in instructions)
            {
                // The call is matched by method name and by the declaring type's full name, so no
                // compile-time reference to the Roulette type is needed.
                if ((i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt)
                    && i.operand is MethodInfo c && c.Name == "UpdateLocalPlayerBetHUD"
                    && c.DeclaringType != null && c.DeclaringType.FullName == "LethalCasino.Custom.Roulette")
                {
                    // Callvirt becomes Call because AfficherMise is static. The instance already
                    // pushed for the original call becomes its roulette argument, which holds only
                    // when UpdateLocalPlayerBetHUD takes no arguments besides the instance.
                    i.opcode = OpCodes.Call; i.operand = notre; n++;
                }
                yield return i;
            }
            // A count other than one is only logged; the rewritten instructions are still returned
            // and used.
            if (n != 1)
                Plugin.Log.LogWarning("Roulette : appel de UpdateLocalPlayerBetHUD remplacé " + n + " fois (1 attendue) : version de LethalCasino différente ?");
        }

        private static void AfficherMise(Component roulette)
        {
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null || hud.loadingText == null || roulette == null) return;
                var strats = _mises.GetValue(roulette) as Dictionary<GrabbableObject, string>;
                var total = new Dictionary<string, int>();
                var ordre = new List<string>();
                if (strats != null)
                {
                    foreach (var k in strats)
                    {
                        if (k.Key == null || k.Value == null) continue;
                        // ordre records each strategy the first time it appears, so the lines
                        // follow the dictionary's enumeration order. For example, items worth 30
                        // and 50 on "red" and 20 on "odd" give "Bet ■80 on red" and then "Bet ■20
                        // on odd".
                        if (!total.ContainsKey(k.Value)) { total[k.Value] = 0; ordre.Add(k.Value); }
                        total[k.Value] += k.Key.scrapValue;
                    }
                }
                var sb = new StringBuilder();
                foreach (var pari in ordre)
                    sb.Append("Bet ■").Append(total[pari]).Append(" on ").Append(pari).Append('\n');
                // With no bets, or a null dictionary, loadingText is still enabled and its text
                // set to empty.
                hud.loadingText.enabled = true;
                hud.loadingText.text = sb.ToString();
                if (_dits++ < 3)
                    Plugin.Log.LogInfo("Roulette : mise affichée (" + ordre.Count
                        + " type(s) de mise) sans le fond noir disparu en v81 (avant : MissingFieldException loadingDarkenScreen à chaque mise).");
            }
            catch (Exception e) { if (_dits++ < 5) Plugin.Log.LogWarning("RouletteBetHudFix : " + e.Message); }
        }
    }
}
