/*
 * A second plugin patches other mods' Harmony methods as soon as their assembly loads, so the
 * fixes are in place before those mods apply their own patches. Awake reads the enabled fixes
 * straight from the config file and tries every assembly already loaded. It then listens to
 * AssemblyLoad until each enabled fix is placed. The ScrapPose, TulipPose and TurboPose flags
 * record which early patches exist; ButteRyBalanceScrapFix.Apply reads ScrapPose so that its
 * prefix is not placed twice.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace PeldaRex
{
    // Plugin séparé, chargé avant les autres mods : il pose les correctifs qui visent les
    // patchs d'autres mods dès le chargement de leur assemblage, avant que ces patchs ne
    // s'appliquent.
    [BepInPlugin(Guid, "PeldaRex (avant les autres mods)", "1.3.0")]
    public class PluginAvance : BaseUnityPlugin
    {
        public const string Guid = "0.QuareriaCompany.PeldaRex.Avance";

        private void Awake()
        {
            // Fills the shared log when this plugin wakes first, since the fix classes write
            // through Plugin.Log.
            if (Plugin.Log == null)
                Plugin.Log = Logger;
            Avance.Demarrer(Logger);
        }
    }

    internal static class Avance
    {
        private static ManualLogSource _log;
        private static Harmony _h;
        /// <summary>
        /// Config switches read once in Demarrer; Fini counts a disabled fix as finished.
        /// </summary>
        private static bool _scrap, _tulip, _turbo;

        internal static bool ScrapPose;
        internal static bool TulipPose;
        internal static bool TurboPose;

        internal static void Demarrer(ManualLogSource log)
        {
            _log = log;
            try
            {
                string cfgFichier = Path.Combine(Paths.ConfigPath,
                    "QuareriaCompany.PeldaRex.cfg");
                _scrap = Actif(cfgFichier, "ButteRyBalance", "FixScrapCountWithLategameUpgrades");
                _tulip = Actif(cfgFichier, "EnemySoundFixes", "FixTulipSnakeChuckle");
                _turbo = Actif(cfgFichier, "LategameUpgrades", "FixTurboTankWithButteRyBalance");

                _h = new Harmony("0.QuareriaCompany.PeldaRex.Avance");

                // les mods déjà chargés
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    Essayer(a);

                // ceux qui arrivent encore : on se place juste avant leurs propres patchs
                if (!Fini())
                    AppDomain.CurrentDomain.AssemblyLoad += SurChargement;

                log.LogInfo("Avant les autres mods : recherches corrigées posées pour"
                            + Etat() + (Fini() ? "." : " ; le reste à l'arrivée de ces mods."));
            }
            catch (Exception e)
            {
                log.LogWarning("Avant les autres mods : démarrage impossible (" + e.Message
                               + ") ; le plugin principal s'en chargera.");
            }
        }

        private static void SurChargement(object sender, AssemblyLoadEventArgs e)
        {
            try
            {
                // Snapshots the flags so that the message is logged only when this very assembly
                // caused a new patch.
                bool scrapAvant = ScrapPose, tulipAvant = TulipPose, turboAvant = TurboPose;
                Essayer(e.LoadedAssembly);
                if ((ScrapPose && !scrapAvant) || (TulipPose && !tulipAvant) || (TurboPose && !turboAvant))
                    _log.LogInfo("Avant les autres mods : " + e.LoadedAssembly.GetName().Name
                                 + " chargé, recherche corrigée posée avant ses patchs.");
                // Once every enabled fix is placed, the handler detaches, so later loads no longer
                // go through the name checks.
                if (Fini())
                    AppDomain.CurrentDomain.AssemblyLoad -= SurChargement;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Avant les autres mods : " + ex.Message);
            }
        }

        private static void Essayer(Assembly a)
        {
            // Dynamic assemblies are skipped and each fix is matched by the assembly's simple
            // name. A failed attempt leaves its flag false, so another load with that name tries
            // again.
            if (a == null || a.IsDynamic)
                return;
            string nom = a.GetName().Name;
            if (_scrap && !ScrapPose && nom == "ButteRyBalance")
                ScrapPose = ButteRyBalanceScrapFix.ApplyEarly(_h, a);
            if (_tulip && !TulipPose && nom == "EnemySoundFixes")
                TulipPose = TulipSnakeChuckleFix.ApplyEarly(_h, a);
            if (_turbo && !TurboPose && nom == "LategameCompanyCruiserUpgrades")
                TurboPose = TurboTankFix.ApplyEarly(_h, a);
        }

        private static bool Fini()
        {
            // Example: _scrap true with ScrapPose false gives false and keeps the listener; with
            // _scrap false, the scrap term is true whatever ScrapPose holds.
            return (!_scrap || ScrapPose) && (!_tulip || TulipPose) && (!_turbo || TurboPose);
        }

        private static string Etat()
        {
            // Each part starts with a space because it follows « pour » in the startup message.
            return (ScrapPose ? " scrap (ButteRyBalance)" : "")
                 + (TulipPose ? " serpent (EnemySoundFixes)" : "")
                 + (TurboPose ? " turbo (Cruiser Upgrades)" : "")
                 + (!ScrapPose && !TulipPose && !TurboPose ? " rien encore" : "");
        }

        // lecture directe du .cfg du joueur : disponible dès l'Awake
        private static bool Actif(string fichier, string section, string cle)
        {
            // Without the file, every fix counts as enabled.
            if (!File.Exists(fichier))
                return true;
            string bloc = null;
            foreach (string brut in File.ReadAllLines(fichier))
            {
                string l = brut.Trim();
                // Example: under [EnemySoundFixes], FixTulipSnakeChuckle = False yields false.
                // Only the word false disables a fix, and a key written without a space before =
                // is not matched, so that fix stays enabled.
                if (l.StartsWith("[") && l.EndsWith("]"))
                    bloc = l.Substring(1, l.Length - 2);
                else if (bloc == section && l.StartsWith(cle + " ") && l.Contains("="))
                    return !l.Substring(l.IndexOf('=') + 1).Trim()
                                .Equals("false", StringComparison.OrdinalIgnoreCase);
            }
            // A missing section or key also leaves the fix enabled.
            return true;
        }

        internal static Type Trouver(string nomComplet)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic)
                    continue;
                // Returns the match from the first non-dynamic assembly that has it; GetType with
                // false returns null instead of throwing.
                Type t = a.GetType(nomComplet, false);
                if (t != null)
                    return t;
            }
            return null;
        }
    }
}
