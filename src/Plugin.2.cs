/*
 * Registers the plugin with BepInEx and, in Awake, binds every configuration entry, copies the
 * values that correction classes need into their static fields, and hands each correction to
 * Apply, either at once or queued through ApplyLate for Start. Apply gives each correction its own
 * Harmony instance named from a short id and runs the correction's patch method. It logs whether
 * the correction is active, disabled, not needed or failed, and unpatches that instance whenever
 * the method did not return true. Queued corrections are kept as closures in Late and their ids in
 * LateIds, and Start runs them in queue order. When Awake finds a round object already present it
 * treats the load as a reload: only the queued corrections are applied again, while OnDestroy of
 * the outgoing copy unpatches the late ids unless the game is quitting.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    // BepInPlugin takes the three constants below as id, display name and version. Each soft
    // BepInDependency makes BepInEx load the named plugin before this one when it is installed,
    // without refusing to load when it is absent, so the corrections applied directly in Awake can
    // already find types from those plugins.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("Lega.LegaFusionCore", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Lega.StrangerThings", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TestAccount666.GoodItemScan", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Chaos.Diversity", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Darkbrewery.Emblem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Scopophobia", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mattymatty.LobbyControl", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Xilef992.NightmareFoxy", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("KawaiiBone.Remnants", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.darmuh.LethalConstellations", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MaxWasUnavailable.LethalModDataLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("DiggC.CruiserImproved", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("OreoM.FairerFireExits", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("LCBetterSaves", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        // Also the prefix of every Harmony id built in Apply and OnDestroy, which writes the same
        // text as a literal followed by a dot and the correction id.
        public const string Guid = "QuareriaCompany.PeldaRex";
        public const string Name = "PeldaRex";
        public const string Version = "1.3.0";
        public const string Build = "1.3.0 (build v31c du 18 nov. 2026, candidate de publication, pas encore testée en essai complet ; effet de météo progressive reçu en retard chez le joueur (B-360) ; oiseau retiré du réseau sourd aux bruits (B-357) ; coup sur un monstre sans cri (B-356) ; position décidée par le serveur pas envoyée par un joueur (B-355) ; téléportation de la Mistress (B-352) ; copie de l'objet ramassé sans agent de déplacement (B-350) ; boîte cadeau des mods sans son d'ouverture (B-349) ; larme de lune arrivée après le départ de la lune (B-348) ;bouches d’aération détruites retirées au déchargement (B-347) ; sources sans son lancées à la pose (B-344) ; renard : bruit de la langue (B-342) ; Baboon Hawk mis au repos avant son démarrage (B-241) ; neige : terrain remis avec sa couche de rendu d’origine (B-255) ; monstres posés sur le sol de navigation à l'apparition (B-341) ; LethalCCTV ne repose plus coffres et console en quittant (B-340) ; sous-émetteurs de particules cohérents (B-339) ; explosions de CodeRebirth : distance mesurée pour toutes les formes (B-251) ; sons cachés de Biodiversity chargés à l'ouverture du paquet (C-0054 refait, ne touche plus le code générique partagé) ; campagne de Wesley active dès le lancement (liste lue au premier usage) ; écrans du vaisseau synchronisés chez le joueur (B-337) ; console et coffres de Y4NGZ dans les grottes (B-323 relief) ; diagnostic des objets réseau détruits juste après leur création ; sons cachés de Biodiversity (B-309), sons du Poltergeist (B-334), balai du Butler ; objets des autres contrats de Lategame Upgrades jamais envoyés au réseau (B-332) ; sons vides d'étourdissement et de poche (B-257) ; bas de l'ascenseur de la Mineshaft pour Y4NGZ (B-323) ; effet VFX de la Creepy Doll ; campagne de Wesley avec LethalConstellations (B-318) ; remises du magasin après LCGoldScrapMod (B-333) ; lampes et points de passage détruits pendant la génération retirés avant l'allumage (B-331) ; manuel du Cruiser hors de la sauvegarde de DawnLib (B-329) ; mention IA dans la DLL (B-321) ; lot 21 : plugin « avant les autres mods » (scrap, serpent, turbo sans erreur au lancement, B-326), roulette sans avertissement HarmonyX (B-327) ; lot 20 : mise de la roulette LethalCasino (sans Compat) ; lot 19 : sons d'ambiance d'une autre lune, corps caché par un Démogorgon (B-320), icônes RuntimeIcons d'objets détruits (B-189), Butler et joueur sorti (B-311), porte du Foyer pour ImmersiveEntrance (B-302), sortie de secours reposée (B-322), console LethalCCTV avec la vue des joueurs (B-299) et sans cosmétiques devant (B-304), secteur LethalConstellations au chargement (B-324), colère du Bracken, Menstalker, boîtes de scan, zone d’écho, son d’état vide, chat NeedyCats, réserve du transport LAN ; lot 18 : Masked Compagnie, Watcher (attente du corps sans limite), LegDay, bâton, orage, Foxy, vapeur Frailty, noms du log ; pas encore testé)";
        // Assigned at the start of Awake, so anything that logs through it before Awake has run
        // sees null.
        internal static ManualLogSource Log;
        // Set to the running component in Awake; after a reload it points at the newest copy.
        internal static Plugin Instance;
        // Reset to null by Apply just before each correction's patch method runs and read right
        // after it returns false: a non-null value is logged as an information line giving the
        // reason, instead of the warning about a missing or different target mod.
        internal static string NotNeeded; // raison du dernier refus

        // Closures queued by ApplyLate, run in insertion order by Start and then cleared, so a
        // second Start would find the list empty and return at once.
        private static readonly List<Action> Late = new List<Action>();
        // Ids of late corrections, added by each queued closure when it runs in Start, whether or
        // not the correction is enabled. OnDestroy walks this list to unpatch them on a reload; it
        // is never cleared in the code shown.
        private static readonly List<string> LateIds = new List<string>();
        // Started at the top of Awake and read in the final log line of Awake to report how long
        // the immediate corrections took.
        private static Stopwatch _awakeWatch;
        // True only while a queued closure is running inside Start; it lets Apply go ahead in
        // reload mode, where immediate corrections are skipped.
        private static bool _inLate;
        // Decided once in Awake from whether a round object already exists; while true, Apply
        // skips every call not made from a queued closure.
        private static bool _reloadMode;
        // Set by the Application.quitting handler registered in Awake; when true, OnDestroy keeps
        // all patches in place.
        private static bool _quitting; // true quand le jeu se ferme vraiment
        // Written by Apply on entry, so after a queued closure finishes it holds that closure's
        // label; Start uses it to name slow sections.
        private static string _lastLabel;

        // Binds each setting, then calls Apply or ApplyLate in source order. Every static field a
        // correction reads is assigned before the Apply or ApplyLate call that uses it, for
        // example the ScrapBalance fields before the scrap correction. ApplyLate captures the
        // enabled flag now, as a plain bool, so a setting changed later in the file on disk does
        // not change what Start does. Apply calls placed between ApplyLate calls still run
        // immediately, before any queued correction.
        private void Awake()
        {
            // Measures the whole of Awake, including every immediate Apply call, for the summary
            // logged at the end.
            _awakeWatch = Stopwatch.StartNew();
            Log = Logger;
            Instance = this;
            // à la fermeture vraie du jeu, OnDestroy ne retire pas les patchs.
            UnityEngine.Application.quitting += () => { _quitting = true; };
            // chargement à chaud (un autre mod recharge les plugins pendant une partie, avec AutoReload) :
            // les correctifs immédiats, déjà posés par la copie précédente, sont sautés ; les correctifs tardifs sont reposés.
            _reloadMode = StartOfRound.Instance != null;
            // On a reload the immediate corrections are still bound and logged through Apply, but
            // Apply returns before touching Harmony; only the queued list is patched again in
            // Start.
            if (_reloadMode)
            {
                Log.LogWarning("Fixes RECHARGÉ en pleine partie (AutoReload, test) : seuls les correctifs tardifs sont reposés.");
            }
            // Config.Bind creates or reads the entry in this plugin's configuration file under the
            // given section and key and returns the stored value, or the default when the key is
            // new; the value is read further down when the correction is passed to Apply.
            var stThings = Config.Bind("StrangerThings", "UpsideDownOnlyWithDemogorgonOrHenry", true,
                "Monde à l'envers à la demande. Les objets du Monde à l'envers, leurs copies miroir et les créatures du Monde à l'envers n'apparaissent qu'au moment où un Démogorgon ou Henry Creel ouvre les portails. Sans eux, la manche se joue sans Monde à l'envers. Réglage lu par l'hôte.");
            var gis = Config.Bind("GoodItemScan", "HideOtherDimensionFromScan", true,
                "Le scan (clic droit) ignore les objets et monstres cachés parce qu'ils sont dans l'autre dimension. Dans le monde normal on ne scanne pas le Monde à l'envers, et inversement.");
            var dv = Config.Bind("Diversity", "FixBrackenLightsList", true,
                "Répare le Bracken de Diversity en v81. À partir de la 2e manche d'une partie, Diversity gardait une liste de lumières vide : le Bracken ne faisait plus clignoter ni éteindre les lumières, ne réagissait plus aux joueurs proches ni aux radar boosters, et provoquait environ 50 erreurs par seconde. Le correctif lui redonne la vraie liste des lumières à chaque manche.");
            var em = Config.Bind("Emblem", "RandomLoadingTips", true,
                "Astuces de l'écran de chargement vraiment tirées au hasard. Emblem tirait toujours la même au premier chargement, parce que le générateur aléatoire du jeu repart du même état à chaque lancement. Le correctif ne touche qu'au tirage de l'astuce.");
            var flBind = Config.Bind("Diversity", "MuteFlashlightDesyncError", true,
                "Répare la vérification de lampe de Diversity (fin de PlayerRevamp.Update) : elle testait « objet tenu pas vide » au lieu de « est une lampe ». Pendant un changement d'objet (client et serveur pas encore d'accord), Diversity plantait à chaque image (jusqu'à 15 000 erreurs par soirée) et sa fonction lampe/Bracken ne tournait pas. Le type de lampe vient maintenant du côté qui tient vraiment la lampe.");
            var pen = Config.Bind("Equilibrage", "ScaleDeathPenaltyWithPlayers", true,
                "Pénalité de fin de journée proportionnelle au nombre de joueurs. D'origine, chaque mort non ramené coûte 20 % des crédits et chaque corps ramené 8 %, quel que soit le nombre de joueurs : à 10, cinq morts = 100 %. Avec ce réglage, les pourcentages sont divisés par (joueurs connectés / joueurs de référence) : un équipage entier perdu coûte toujours la même part qu'à 4 joueurs.");
            // AcceptableValueRange makes BepInEx clamp the stored value into 1..50, so a file
            // value of 0 reaches DeathPenalty as 1 and 80 as 50. The value is copied once here;
            // editing the file during play does not change the static field.
            DeathPenalty.ReferencePlayers = Config.Bind("Equilibrage", "PenaltyReferencePlayers", 4,
                new ConfigDescription("Nombre de joueurs pour lequel la pénalité d'origine est gardée telle quelle. En dessous de ce nombre, rien ne change.", new AcceptableValueRange<int>(1, 50))).Value;
            var scrap = Config.Bind("Equilibrage", "ScaleScrapWithPlayers", true,
                "Plus d'objets (scrap) quand il y a plus de joueurs que la référence. Réglage lu par l'hôte.");
            // Clamped by BepInEx into 1..3. It only counts when the ScaleScrapWithPlayers toggle
            // is on, because the assignment to ScrapBalance.MultiplierAt10 below replaces it with
            // 1 otherwise.
            var scrapMult = Config.Bind("Equilibrage", "ScrapMultiplierAt10Players", 1.5f,
                new ConfigDescription("Nombre d'objets multiplié par cette valeur à 10 joueurs, proportionnellement entre les deux (1,5 = +8,3 % par joueur au-delà de 4 : x1,17 à 6, x1,33 à 8, x1,5 à 10).", new AcceptableValueRange<float>(1f, 3f)));
            // Clamped into 1..9, which keeps the reference strictly below the 10 players at which
            // the multiplier above is reached.
            var scrapRef = Config.Bind("Equilibrage", "ScrapReferencePlayers", 4,
                new ConfigDescription("Jusqu'à ce nombre de joueurs, le nombre d'objets ne change pas.", new AcceptableValueRange<int>(1, 9)));
            var scrapKeep = Config.Bind("Equilibrage", "ExtraScrapKeepsTotalValue", true,
                "Les objets ajoutés (minimum par taille de donjon et bonus de joueurs) ne rajoutent pas d'argent : la valeur de chaque objet est divisée par le même facteur, donc la valeur totale de la lune reste celle d'origine, juste mieux répartie. Mettre false pour que les objets ajoutés rajoutent aussi de l'argent.");
            var scrapMin = Config.Bind("Equilibrage", "MinScrapPerDungeonSize", 7f,
                new ConfigDescription("Minimum d'objets par unité de taille de donjon (taille = celle que LethalLevelLoader affiche, 1,5 sur Experimentation, 3,3 sur Titan). Remplit les lunes custom trop vides pour la taille de leur donjon (Acheron : 10 objets pour une taille de 2,3). 0 = désactivé.", new AcceptableValueRange<float>(0f, 20f)));
            ScrapBalance.MultiplierAt10 = scrap.Value ? scrapMult.Value : 1f;
            // These four assignments happen before Apply for "scrap" runs, since
            // ScrapBalance.Apply is called within Awake a few lines below and may read them.
            ScrapBalance.ReferencePlayers = scrapRef.Value;
            ScrapBalance.KeepTotalValue = scrapKeep.Value;
            ScrapBalance.MinPerSize = scrapMin.Value;
            // Its value is stored in ScrapBalance.SharesEnabled, which is one of the four
            // conditions that enable the scrap correction.
            var shares = Config.Bind("Equilibrage", "ScrapSharesByMod", true,
                "Une part par mod pour les objets (règle du 11 nov.) : à chaque atterrissage, une fois les poids du jeu calculés (intérieur et temps compris), les mods trop présents sont baissés et le butin ordinaire est remonté ; les autres ne bougent pas (objets précieux, objets liés à un monstre ou à une lune). Dans un mod, les proportions entre ses objets ne changent pas. Réglage lu par l'hôte.");
            // A single comma-separated string; it is split into names by
            // ScrapSharesMath.ParseNames before being stored.
            var lowered = Config.Bind("Equilibrage", "ScrapSharesLoweredMods", "nuclear_foxsmilingcritters, usual_scrap, lethal_company",
                "Mods baissés, par leur nom chez DawnLib, séparés par des virgules (jouets de H, UsualScrap, objets du jeu de base).");
            var raised = Config.Bind("Equilibrage", "ScrapSharesRaisedMods", "premiumscraps, chillaxscraps, heavyitemscps, piggysvarietymod, nikkismod, cookiecaker_sigurdsscrap, lethalthings",
                "Mods remontés (butin ordinaire), par leur nom chez DawnLib, séparés par des virgules.");
            // Clamped into 1..3 by BepInEx and stored unchanged in ScrapBalance.HomeBonus.
            var vanillaHome = Config.Bind("Equilibrage", "ScrapSharesVanillaHomeBonus", 1.33f,
                new ConfigDescription("Sur ses 12 lunes, le jeu de base vise une part un peu plus grande (×1,33).", new AcceptableValueRange<float>(1f, 3f)));
            // Entered as a percentage, clamped into 0.1..10, and divided by 100 when stored.
            var itemCapPercent = Config.Bind("Equilibrage", "ScrapSharesItemCapPercent", 1.5f,
                new ConfigDescription("Part maximale d'un objet seul d'un mod baissé ou remonté, en %.", new AcceptableValueRange<float>(0.1f, 10f)));
            var moneyByRisk = Config.Bind("Equilibrage", "ScrapMoneyByRisk", true,
                "Argent selon le risque (règle du 11 nov.) : sur toutes les lunes, modées comprises, la valeur des objets tirés est réglée pour que leur total moyen vaille taille du donjon × tarif de la difficulté de la lune ; le temps garde son bonus. Les objets posés à part (appareil, ruches, Remnants, objets du temps ou des monstres) s'y ajoutent. Quand ce réglage est activé, il remplace ExtraScrapKeepsTotalValue. Réglage lu par l'hôte.");
            // The default text lists the same four numbers as the fallback array given to
            // ParseNumbers when the value is stored.
            var tariffs = Config.Bind("Equilibrage", "ScrapMoneyTariffs", "475, 625, 800, 950",
                "Tarifs en $ par unité de taille du donjon, pour les lunes faciles (Safe, D, C), moyennes (B), difficiles (A) et très difficiles (S et plus), séparés par des virgules.");
            // Set together with the other ScrapBalance fields, and, like them, before the call to
            // ScrapBalance.Apply.
            ScrapBalance.SharesEnabled = shares.Value;
            // Both mod lists are parsed here, once, from the raw configuration strings.
            ScrapBalance.LoweredMods = ScrapSharesMath.ParseNames(lowered.Value);
            ScrapBalance.RaisedMods = ScrapSharesMath.ParseNames(raised.Value);
            ScrapBalance.HomeBonus = vanillaHome.Value;
            // The percent becomes a fraction: the default 1.5 is stored as 0.015, the lowest
            // allowed 0.1 as 0.001 and the highest 10 as 0.1.
            ScrapBalance.ItemCap = itemCapPercent.Value / 100.0;
            ScrapBalance.MoneyByRisk = moneyByRisk.Value;
            // The array passed in holds the same four tariffs as the default configuration text.
            ScrapBalance.Tariffs = ScrapSharesMath.ParseNumbers(tariffs.Value, new double[] { 475, 625, 800, 950 });
            // Its value both decides whether NetDiag.Apply runs and is separate from
            // HideRiskyObjects, which is stored just below whatever this toggle says.
            var netDiag = Config.Bind("Reseau", "NetworkDiagnostic", true,
                "Journal réseau pour trouver pourquoi un joueur qui rejoint reste dans le brouillard : liste des modèles réseau connus au menu (BepInEx/PeldaRex-prefabs.txt), modèles ajoutés pendant la partie, objets inconnus reçus, type de chaque objet qui apparaît. Tout est écrit dans BepInEx/PeldaRex-reseau.log.");
            // Stored as a plain bool straight from the entry, independent of the NetworkDiagnostic
            // toggle; this method does not link the two.
            NetDiag.HideRiskyObjects = Config.Bind("Reseau", "DontSendUnknownObjectsToJoiningPlayers", true,
                "Côté hôte : un objet dont le modèle n'est déclaré nulle part n'est plus envoyé aux joueurs (ils ne peuvent pas le créer), et un objet dont le modèle a été ajouté pendant la partie n'est pas envoyé aux joueurs arrivés après cet ajout. Évite qu'ils restent bloqués dans le brouillard ; au pire ils ne voient pas cet objet. Nécessite NetworkDiagnostic.").Value;
            // Passed to Apply for the "syncguard" correction further down.
            var joinSync = Config.Bind("Reseau", "RepairJoinSync", true,
                "Côté joueur : quand on rejoint, on reçoit tous les objets de la partie à la suite. Si un seul objet n'a pas les mêmes données réseau chez l'hôte et chez soi, Netcode se décale, abandonne la synchronisation et on reste dans le brouillard. Le correctif se recale sur l'objet suivant (l'hôte indique la taille de chaque objet) et note l'objet en cause dans BepInEx/PeldaRex-reseau.log et dans le rapport envoyé à l'hôte.");
            var remnants = Config.Bind("Remnants", "CatchSceneLoadError", true,
                "Cause du brouillard pour les joueurs qui rejoignent après un atterrissage. À l'arrivée dans le vaisseau, Remnants plante dans SceneManager.sceneLoaded (nom d'objet interdit dans sa config) et empêche les mods abonnés après lui de s'initialiser, dont BetterSprayPaint : ses composants réseau n'arrivent sur les joueurs de l'hôte qu'au premier atterrissage, et jamais chez un joueur qui rejoint ensuite. Le correctif rattrape l'erreur de Remnants. À avoir chez tout le monde.");
            LanTimeout.Seconds = Config.Bind("Reseau", "LanDisconnectTimeoutSeconds", 0,
                "Mode LAN seulement : délai (secondes) avant de couper un joueur qui ne répond plus. 0 = réglage du jeu (30 s). Sert aux tests à deux jeux sur le même PC, où le jeu qui rejoint peut rester figé plus de 30 s en chargeant. Sans effet en partie Steam.").Value;
            var shyGuyFix = Config.Bind("Scopophobia", "FixShyGuyTargets", true,
                "Corrige le Shy Guy (Scopophobia 1.3.5) qui restait figé en rage : il confondait la place des joueurs et leur numéro de connexion (différents dès que quelqu'un s'est reconnecté), ne retirait pas ses cibles mortes, et le tableau visait le mauvais joueur. Signale aussi dans le journal un Shy Guy en rage qui ne bouge plus.");
            var shyGuyCurveFix = Config.Bind("Scopophobia", "FixSpawnCurveDecimals", true,
                "Lit la courbe d'apparition du Shy Guy (ProbabilityCurve) au format des configs (1.0) même sur un PC en français : sinon la liste sort vide (« Values are empty ») et le réglage de la config n'est jamais appliqué. Côté hôte.");
            var shyGuyMoonsFix = Config.Bind("Scopophobia", "SkipMoonsWithoutEnemies", true,
                "Sur une lune sans monstres (Gordion, Galetry), Scopophobia cherchait des réglages qu'il ne prépare pas pour ces lunes et affichait « EnemyData is null » : cette étape est sautée là où aucun monstre n'apparaît. Côté hôte.");
            var lobbyResetFix = Config.Bind("LobbyControl", "FixResetPlayerValuesMessage", true,
                "Filet de sécurité : le code de LobbyControl 2.6.0 envoyait « remettre à zéro le joueur qui rejoint » (correctif des joueurs invisibles) sous le nom du message « réordonner le radar ». La 2.6.0 de Thunderstore est déjà corrigée : le correctif le vérifie au lancement et ne modifie rien. Il n'agit que si une version fautive est installée. À avoir chez l'hôte.");

            // From here to the first ApplyLate call, each Apply patches immediately during Awake,
            // except in reload mode, where Apply returns early.
            Apply("Monde à l'envers à la demande", "upsidedown", stThings.Value, UpsideDownGate.Apply);
            Apply("Scan sans l'autre dimension (GoodItemScan)", "scan", gis.Value, ScanFilter.Apply);
            Apply("Lumières du Bracken (Diversity)", "bracken", dv.Value, BrackenFix.Apply);
            Apply("Erreur lampe/objet tenu (Diversity)", "flashlight", flBind.Value, DiversityFlashlightGuard.Apply);
            Apply("Astuces de chargement aléatoires (Emblem)", "tips", em.Value, RandomLoadingTip.Apply);
            Apply("Pénalité de mort proportionnelle au nombre de joueurs", "penalty", pen.Value, DeathPenalty.Apply);
            // The scrap correction is enabled when at least one part has something to do. With the
            // defaults (multiplier 1.5, minimum 7, shares on, money by risk on) every test is
            // true; with all four turned off or neutral (toggle off, minimum 0, shares off, money
            // off) Apply logs it as disabled.
            Apply("Objets selon le nombre de joueurs et la taille du donjon, parts par mod, argent selon le risque", "scrap", ScrapBalance.MultiplierAt10 > 1f || ScrapBalance.MinPerSize > 0f || ScrapBalance.SharesEnabled || ScrapBalance.MoneyByRisk, ScrapBalance.Apply);
            var playerReports = Config.Bind("Rapports", "SendMyErrorsToHost", true,
                "Quand vous rejoignez une partie, votre jeu envoie à l'hôte : ses erreurs pendant votre arrivée (puis en nombre limité pendant la partie), les étapes de votre arrivée, de temps en temps la mémoire qu'il utilise, et au lancement qui suit un crash le résumé laissé par Unity. L'hôte comprend ainsi un brouillard ou un crash sans vous demander vos fichiers. Les chemins qui contiennent votre nom d'utilisateur Windows sont retirés. Rien n'est envoyé ailleurs qu'à l'hôte de la partie que vous rejoignez.");
            var reportsHost = Config.Bind("Rapports", "WritePlayerReports", true,
                "Côté hôte : écrit les rapports reçus des joueurs, et vos propres erreurs pendant qu'un joueur arrive, dans BepInEx/PeldaRex-reseau.log.");
            // Both flags are stored before PlayerReports.Apply runs a few lines below.
            PlayerReports.SendEnabled = playerReports.Value;
            PlayerReports.ReceiveEnabled = reportsHost.Value;
            var foxyBind = Config.Bind("NightmareFoxy", "SkipBrokenConfigSync", true,
                "NightmareFoxy essaie d'envoyer la config de l'hôte à chaque joueur qui arrive et échoue toujours (« Could not serialize the host configuration ») : cet envoi n'a jamais marché dans ce mod. Le correctif fait le vrai envoi (13 réglages, sur un message de Fixes) : le joueur applique ceux de l'hôte en mémoire, sa config sur disque ne change pas.");
            // Runs with the "netdiag" id; HideRiskyObjects has already been stored above.
            Apply("Diagnostic réseau (brouillard en rejoignant)", "netdiag", netDiag.Value, NetDiag.Apply);
            Apply("Synchro à l'arrivée réparée (brouillard en rejoignant)", "syncguard", joinSync.Value, SyncGuard.Apply);
            Apply("Erreur de Remnants au chargement du vaisseau (brouillard après atterrissage)", "remnants", remnants.Value, RemnantsSceneFix.Apply);
            // The label is built from the stored seconds, so the log shows the value in use.
            // Example: 45 → enabled with "45 s" in the label; 0 → logged as disabled.
            Apply("Délai de déconnexion en LAN (" + LanTimeout.Seconds + " s)", "lantimeout", LanTimeout.Seconds > 0, LanTimeout.Apply);
            // One correction serves both sides: it is applied when this player sends reports, when
            // this host writes them, or both.
            Apply("Rapports des joueurs (erreurs, étapes d'arrivée, crashs)", "reports", playerReports.Value || reportsHost.Value, PlayerReports.Apply);
            Apply("NightmareFoxy : réglages de l'hôte envoyés aux joueurs (13 valeurs)", "foxy", foxyBind.Value, NightmareFoxyFix.Apply);
            Apply("Shy Guy figé en rage (Scopophobia)", "shyguy", shyGuyFix.Value, ShyGuyFix.Apply);
            Apply("Courbe d'apparition du Shy Guy lue sur un PC en français (Scopophobia)", "shyguycurve", shyGuyCurveFix.Value, CultureFixes.ApplyScopophobia);
            Apply("Fausse alerte sur les lunes sans monstres (Scopophobia)", "shyguymoons", shyGuyMoonsFix.Value, ScopophobiaMoonsFix.Apply);
            Apply("Message « remise à zéro du joueur » (LobbyControl)", "lobbyreset", lobbyResetFix.Value, LobbyControlResetFix.Apply);
            var sectorsFix = Config.Bind("Secteurs", "PaidOnlyOnce", true,
                "Secteurs (LethalConstellations) : un secteur déjà payé devient gratuit pour toute l'équipe, même après avoir rechargé la partie. Le prix d'un secteur pas encore payé dépend de la distance depuis le secteur actuel (réglage CostPerDistanceUnit de LethalConstellations). Corrige LethalConstellations 0.3.3, qui faisait payer de nouveau la distance à chaque trajet. À avoir chez tout le monde.");
            // Stored as a bool before SectorsFix.Apply runs two lines below.
            SectorsFix.ResetWhenFired = Config.Bind("Secteurs", "ResetWhenFired", true,
                "Quand l'équipe est virée, les secteurs payés redeviennent payants (comme le reste de la partie, remise à zéro par le jeu). Côté hôte, envoyé à tous les joueurs.").Value;
            // Applied immediately with the "sectors" id, so it is not in LateIds and OnDestroy
            // does not unpatch it on a reload.
            Apply("Secteurs payés une seule fois, remis à zéro si l'équipe est virée (LethalConstellations)", "sectors", sectorsFix.Value, SectorsFix.Apply);
            var modDataBind = Config.Bind("Sauvegarde", "FixLethalModDataLibRegistration", true,
                "LethalModDataLib plantait au lancement sur un mod sans instance et n'enregistrait pas les données des mods suivants (jamais sauvegardées). Le correctif saute le mod en cause et enregistre tous les autres.");
            var dawnItemSave = Config.Bind("Sauvegarde", "KeepItemsDawnLibCannotSave", true,
                "DawnLib saute à la sauvegarde les objets du vaisseau qu'il ne reconnaît pas (« cannot save ») : ils disparaissaient au chargement de la partie. Le correctif les rattache à leur Item d'origine, ou les enregistre à part et les recrée. Côté hôte.");
            Apply("Enregistrement des données des mods (LethalModDataLib)", "moddata", modDataBind.Value, ModDataLibFix.Apply);
            Apply("Objets du vaisseau que DawnLib ne sauvegardait pas", "dawnitems", dawnItemSave.Value, DawnItemSaveFix.Apply);
            var quitFixes = Config.Bind("Fermeture", "FixDisconnectAndQuitErrors", true,
                "Corrige trois erreurs en se déconnectant ou en fermant le jeu : éclairs jamais démarrés (jeu de base, ThunderAndLightning), CruiserImproved (NetworkManager déjà détruit) et FairerFireExits (vérifications manquantes).");
            // FastQuit is read from its own entry, separate from the toggle that gates the three
            // quit corrections below.
            QuitFixes.FastQuit = Config.Bind("Fermeture", "FreeSoundsAndQuitWithoutUnityCleanup", true,
                "À la fermeture du jeu, une fois la partie quittée et sauvegardée : libère les sons créés pendant la partie, puis arrête le jeu sans le nettoyage final d'Unity, qui plantait sur l'un de ces sons (crash à la fermeture) et pouvait figer le jeu plusieurs minutes.").Value;
            // One toggle drives three corrections, each under its own Harmony id, so a failure or
            // missing target in one unpatches only that id and leaves the other two in place.
            Apply("Éclairs jamais démarrés détruits à la fermeture (jeu de base)", "lightning", quitFixes.Value, QuitFixes.ApplyLightning);
            Apply("Erreur à la fermeture (CruiserImproved)", "cruiserquit", quitFixes.Value, QuitFixes.ApplyCruiserImproved);
            Apply("Erreur en se déconnectant (FairerFireExits)", "ffequit", quitFixes.Value, QuitFixes.ApplyFairerFireExits);
            // Passed a constant true, so no setting disables it; Apply can still log it as not
            // needed or failed.
            Apply("Sons libérés et fermeture sans crash", "quit", true, QuitFixes.ApplyQuit); // toujours actif
            var prefabsFix = Config.Bind("Reseau", "RegisterMissingPrefabs", true,
                "Enregistre chez tout le monde les modèles réseau que leurs mods oublient (nourriture pour chat de NeedyCats, lance-flammes de Y4NGZ) : un joueur qui rejoint peut alors les voir. À avoir chez tout le monde.");
            Apply("Modèles réseau oubliés par leurs mods (NeedyCats, Y4NGZ)", "prefabs", prefabsFix.Value, MissingPrefabsFix.Apply);
            var moonsOnceFix = Config.Bind("Lunes", "PaidOnlyOnce", true,
                "Une lune dont la route a été payée devient gratuite pour toute l'équipe (prix à 0 dans la liste des lunes et au terminal). Liste gardée dans la sauvegarde par l'hôte et envoyée aux joueurs. À avoir chez tout le monde.");
            // Stored before both moon corrections: the immediate one below and the late
            // "moonsdawn" one queued further down.
            MoonsOnceFix.ResetWhenFired = Config.Bind("Lunes", "ResetWhenFired", true,
                "Quand l'équipe est virée, les lunes payées redeviennent payantes. Côté hôte, envoyé à tous les joueurs.").Value;
            // The same moonsOnceFix toggle is captured again by the queued "moonsdawn" call, so
            // turning it off disables both parts, each logged under its own label.
            Apply("Lunes payées une seule fois, remises à zéro si l'équipe est virée", "moons", moonsOnceFix.Value, MoonsOnceFix.Apply);
            var cruiserSync = Config.Bind("LategameUpgrades", "WaitForStoreBeforeCruiserRebuild", true,
                "À l'arrivée d'un joueur, Lategame Company Cruiser Upgrades reconstruisait Lategame Upgrades avant que son LguStore existe (NullReferenceException) ; le correctif attend LguStore, qui refait la reconstruction lui-même.");
            var lcPitch = Config.Bind("LittleCompany", "FixVoicePitchDestroyedMixers", true,
                "Corrige l'erreur en boucle de LittleCompany (compatibilité audio MoreCompany) quand un joueur arrive après un aller-retour sur une lune : les groupes audio détruits avec leur bundle sont retirés de sa liste.");
            var ghostFix = Config.Bind("Reseau", "CleanUpGhostConnections", true,
                "Côté hôte : quand un mod coupe un joueur directement dans le transport (LobbyControl à l'expiration d'une arrivée trop longue), Netcode n'était pas prévenu : joueur fantôme, envois en boucle (« client not connected », « stale connection ») et place gardée jusqu'au réhébergement. Le correctif fait faire à Netcode la déconnexion propre et note le mod en cause.");
            var lnaFix = Config.Bind("LethalNetworkAPI", "FixVariablesCreatedDuringGame", true,
                "LethalNetworkAPI 3.4 : initialise les variables réseau créées en cours de partie (Masked de LethalIntelligence) et garde l'état envoyé par l'hôte pour une variable pas encore créée. Supprime les erreurs « cannot be modified while disconnected » et KeyNotFound (networkedInvalidEntrances), et rend aux joueurs la synchro des Masked.");
            var dawnPlate = Config.Bind("DawnLib", "NameplateWithoutSteam", true,
                "Écran de trajet de DawnLib : sans Steam (LAN) ou pour un joueur pas encore identifié, l'étiquette affiche seulement le nom au lieu de demander un avatar (erreur cachée à chaque trajet).");
            var dawnVehicleSave = Config.Bind("DawnLib", "SkipVehicleItemsOnSave", true,
                "Sauvegarde de DawnLib : le manuel livré avec le Cruiser (objet secondaire du véhicule, que le jeu d'origine ne sauvegarde jamais) est laissé hors de la sauvegarde, comme dans le jeu, au lieu d'écrire une erreur « doesn't have a DawnItemInfo ».");
            var lguContracts = Config.Bind("LategameUpgrades", "SkipOtherContractObjects", true,
                "Contrats de Lategame Upgrades : les objets des contrats qui ne sont pas en cours sur la lune (bombe, pentagramme, nid, ordinateur, Scavenger…) ne sont plus envoyés au réseau à l'atterrissage puis détruits aussitôt (objets détruits avant d'être reçus chez les joueurs, B-332). L'objet du contrat en cours apparaît comme avant.");
            // Clamped into 0..600; the value is both stored and used in the enable test of the
            // queued call below.
            var y4ngzHandshake = Config.Bind("Y4NGZ", "ModCheckTimeoutSeconds", 120,
                new ConfigDescription("Délai d'attente (s) de la vérification des modules Y4NGZ à l'arrivée ; Y4NGZCore attend 20 s et affiche une fausse alerte rouge « MOD MISMATCH » quand le jeu qui rejoint est lent. 20 ou moins : correctif désactivé.", new AcceptableValueRange<int>(0, 600)));
            // Stored before Start runs the queued Y4NGZHandshakeFix.Apply, because queued calls
            // only run once Awake has returned.
            Y4NGZHandshakeFix.TimeoutSeconds = y4ngzHandshake.Value;
            // ApplyLate only queues; nothing is patched until Start. Queued corrections later run
            // in the order of these calls.
            ApplyLate("Lunes payées une seule fois : prix gardé à 0 après le recalcul de DawnLib au terminal", "moonsdawn", moonsOnceFix.Value, MoonsOnceFix.ApplyDawn);
            ApplyLate("Reconstruction de Lategame Upgrades à l'arrivée (Cruiser Upgrades)", "cruisersync", cruiserSync.Value, CruiserUpgradesSyncFix.Apply);
            ApplyLate("Erreur en boucle des voix à l'arrivée d'un joueur (LittleCompany)", "lcpitch", lcPitch.Value, LittleCompanyAudioFix.Apply);
            ApplyLate("Joueurs fantômes après une coupure dans le transport (LobbyControl)", "ghosts", ghostFix.Value, GhostConnectionFix.Apply);
            ApplyLate("Variables réseau créées en cours de partie (LethalNetworkAPI / LethalIntelligence)", "lnalate", lnaFix.Value, LethalNetworkApiFix.Apply);
            ApplyLate("Étiquettes sans Steam de l'écran de trajet (DawnLib)", "dawnplate", dawnPlate.Value, DawnNameplateFix.Apply);
            ApplyLate("Manuel du Cruiser hors de la sauvegarde de DawnLib, comme dans le jeu", "dawnvehiclesave", dawnVehicleSave.Value, DawnVehicleItemSaveFix.Apply);
            ApplyLate("Objets des autres contrats de Lategame Upgrades jamais envoyés au réseau", "lgucontracts", lguContracts.Value, LguContractSpawnFix.Apply);
            // Enabled only above 20. Example: the default 120 gives a label ending in "(120 s)"
            // and the correction is queued as enabled; 20 or 15 is queued too but logged as
            // disabled in Start.
            ApplyLate("Délai de la vérification des modules Y4NGZ (" + y4ngzHandshake.Value + " s)", "y4check", y4ngzHandshake.Value > 20, Y4NGZHandshakeFix.Apply);
            var scp323Join = Config.Bind("HeavyItemSCPs", "FixSCP323WhileJoining", true,
                "Plus d'erreur à chaque image de SCP-323 chez un joueur qui rejoint, pendant son chargement.");
            var floppyJoin = Config.Bind("Diversity", "FixFloppyReaderWhileJoining", true,
                "Plus d'erreur à chaque image du lecteur de disquettes chez un joueur qui rejoint.");
            var mistressJoin = Config.Bind("CodeRebirth", "FixMistressPlushieWhileJoining", true,
                "Plus d'erreur à chaque image de la peluche Mistress chez un joueur qui rejoint.");
            var soccerJoin = Config.Bind("JeuDeBase", "FixSoccerBallWhileJoining", true,
                "Plus d'erreur quand le ballon de foot est touché pendant qu'un joueur rejoint.");
            var duckJoin = Config.Bind("Biodiversity", "FixRubberDuckWhileJoining", true,
                "Plus d'erreur _variantIndex quand un joueur rejoint avec des canards de Biodiversity dans le vaisseau.");
            var bodyTags = Config.Bind("JeuDeBase", "FixBodyTagsAbove4Players", true,
                "Corps des joueurs 5 à 12 : étiquette valide (plus de 11 erreurs « Tag … is not defined » par mort).");
            var walkerFix = Config.Bind("Diversity", "FixWalkerChaseTarget", true,
                "Le Walker poursuit le bon joueur après sa téléportation (plus d'erreur hors limites).");
            var dawnRef = Config.Bind("DawnLib", "NoPlayerReferenceGivesNull", true,
                "Une référence « aucun joueur » de DawnLib donne null au lieu d'une erreur (apparition des SnailCat de CodeRebirth).");
            var ownerAnim = Config.Bind("Reseau", "SkipOwnerOnlyAnimationMessages", true,
                "Ne tente plus d'envoyer l'animation d'un autre joueur (messages refusés par le jeu, erreur « Only the owner… », poste de surveillance LethalCCTV).");
            var scissors = Config.Bind("UsualScrap", "FixScissorsDropError", true,
                "Plus d'erreur « routine is null » quand un joueur lâche les ciseaux de UsualScrap.");
            var nearSlot = Config.Bind("JeuDeBase", "FixNearOtherPlayersDestroyedSlot", true,
                "Ignore une place de joueur dont le personnage a été détruit (erreur à la déconnexion d'un joueur).");
            var explosion = Config.Bind("JeuDeBase", "FixExplosionWithoutMap", true,
                "Une explosion hors d'une lune (vaisseau en orbite, faux klaxon…) ne plante plus : effet et secousse.");
            // Stored before Start applies the "explosion" correction; the default false leaves
            // explosions in orbit harmless.
            ExplosionWithoutMapFix.HurtInOrbit = Config.Bind("JeuDeBase", "ExplosionsHurtInOrbit", false,
                "En orbite, les explosions blessent et tuent (un mort ne revient qu'à la fin de la lune suivante).").Value;
            // Each of these toggles was bound above and its bool is captured now; Start applies
            // them in this order.
            ApplyLate("SCP-323 pendant l'arrivée d'un joueur (HeavyItemSCPs)", "scp323join", scp323Join.Value, Scp323JoinFix.Apply);
            ApplyLate("Lecteur de disquettes pendant l'arrivée d'un joueur (Diversity)", "floppyjoin", floppyJoin.Value, FloppyReaderJoinFix.Apply);
            ApplyLate("Peluche Mistress pendant l'arrivée d'un joueur (CodeRebirth)", "mistressjoin", mistressJoin.Value, MistressPlushieJoinFix.Apply);
            ApplyLate("Ballon de foot pendant l'arrivée d'un joueur (jeu de base)", "soccerjoin", soccerJoin.Value, SoccerBallJoinFix.Apply);
            ApplyLate("Canard en caoutchouc à l'arrivée d'un joueur (Biodiversity)", "duckjoin", duckJoin.Value, RubberDuckSaveFix.Apply);
            ApplyLate("Étiquettes des corps au-delà de 4 joueurs (jeu de base)", "bodytags", bodyTags.Value, RagdollTagFix.Apply);
            ApplyLate("Cible du Walker après téléportation (Diversity)", "walker", walkerFix.Value, DiversityLongBoiFix.Apply);
            ApplyLate("Référence « aucun joueur » de DawnLib (SnailCat)", "dawnref", dawnRef.Value, DawnPlayerRefFix.Apply);
            ApplyLate("Animation d'un autre joueur sans message refusé (LethalCCTV)", "owneranim", ownerAnim.Value, RemoteSpecialAnimationFix.Apply);
            ApplyLate("Lâcher des ciseaux (UsualScrap)", "scissors", scissors.Value, ScissorsDiscardFix.Apply);
            ApplyLate("Joueurs proches avec une place détruite (jeu de base)", "nearplayers", nearSlot.Value, NearOtherPlayersFix.Apply);
            // Like every queued call, this one records its id in LateIds when it runs, whether or
            // not it is enabled.
            ApplyLate("Explosion hors d'une lune (jeu de base)", "explosion", explosion.Value, ExplosionWithoutMapFix.Apply);
            var addScanNodes = Config.Bind("Scan", "AddMissingScanNodes", true,
                "Les objets de scrap sans repère de scan (SCP-1781, pioche dorée, documents de lore…) en reçoivent un, construit comme ceux du jeu : ils apparaissent au scan, et plus d'erreur « Scan node is missing for item! ». Les outils restent gérés par ScannableTools.");
            var voiceRefresh = Config.Bind("JeuDeBase", "FixVoiceRefreshErrors", true,
                "Plus d'erreurs « Unable to connect player to voice » à chaque fin de manche : les objets de voix des joueurs partis (gardés inactifs par Dissonance) ne sont plus passés en revue. Les joueurs présents sont reliés comme avant.");
            var nestedNet = Config.Bind("Reseau", "RemoveUselessNestedNetworkObjects", true,
                "Retire des modèles réseau les objets réseau imbriqués sans script réseau (le Watcher de Diversity en avait un dans la main) : plus d'erreur « nested NetworkObjects » à son apparition. Pareil chez tout le monde.");
            var scrapParent = Config.Bind("Reseau", "SkipInvalidScrapParenting", true,
                "Un objet apparu sur un point qui n'est pas un objet réseau n'essaie plus de s'y rattacher (erreur InvalidParentException) ; il reste où il est apparu, comme avant.");
            var immersive = Config.Bind("ImmersiveEntrance", "FixMissingPortals", true,
                "Pas de liaison de portails là où il n'y a pas de porte principale (Compagnie) ou quand une porte n'est pas reconnue : porte normale, une ligne d'information au lieu de l'erreur.");
            var storyLogs = Config.Bind("CustomStoryLogs", "IgnoreUnknownAndDuplicateUnlocks", true,
                "Côté hôte : un document qui demande un journal inexistant (documents de Musema) est ignoré avec une ligne d'information, et un journal déjà débloqué n'est plus ajouté une fois par joueur.");
            var casinoTweak = Config.Bind("LethalCasinoTweaks", "FixDoubleDownOnDestroyedTables", true,
                "La touche « double down » se détache des tables de blackjack disparues (erreur à chaque appui hors de la Compagnie).");
            var reverbEmpty = Config.Bind("JeuDeBase", "RemoveEmptyReverbChanges", true,
                "Zones d'ambiance sonore : les changements sans son (lune Asteroid-13) sont retirés au démarrage, au lieu d'une erreur à chaque manche.");
            ApplyLate("Repères de scan ajoutés aux objets qui n'en ont pas", "scannodes", addScanNodes.Value, ScanNodeFix.Apply);
            ApplyLate("Voix des joueurs partis ignorées en fin de manche (jeu de base)", "voicerefresh", voiceRefresh.Value, VoiceRefreshFix.Apply);
            ApplyLate("Objets réseau imbriqués inutiles retirés (Watcher de Diversity)", "nestednet", nestedNet.Value, NestedNetworkObjectFix.Apply);
            ApplyLate("Rattachement du scrap à un parent sans réseau évité", "scrapparent", scrapParent.Value, ScrapParentFix.Apply);
            ApplyLate("Portails de la porte principale (ImmersiveEntrance)", "immersive", immersive.Value, ImmersiveEntranceFix.Apply);
            ApplyLate("Journaux inconnus ou déjà débloqués (CustomStoryLogs)", "storylogs", storyLogs.Value, CustomStoryLogsFix.Apply);
            ApplyLate("Double down sur une table disparue (LethalCasinoTweaks)", "casino", casinoTweak.Value, CasinoDoubleDownFix.Apply);
            ApplyLate("Changements d'ambiance sans son (zones de réverbération)", "reverb", reverbEmpty.Value, ReverbTriggerFix.Apply);
            var crateFix = Config.Bind("CodeRebirth", "FillEmptyWoodenCrateList", true,
                "Côté hôte : si la liste d'objets de la caisse en bois est vide, elle est remplie avec les objets vendus par le terminal, au lieu de donner un objet tiré au hasard dans tout le jeu (erreur « Acceptable items count is 0 »).");
            ApplyLate("Objets de la caisse en bois (CodeRebirth)", "crate", crateFix.Value, CodeRebirthCrateFix.Apply);
            var sbtFix = Config.Bind("ScienceBirdTweaks", "LoadDespiteSelfSortingStorage", true,
                "ScienceBirdTweaks se chargeait à moitié (erreur « Null method » sur une compatibilité SelfSortingStorage devenue obsolète) : tous ses réglages étaient sans effet. Le correctif saute cette compatibilité et le mod se charge en entier. À avoir chez tout le monde.");
            // An immediate Apply placed among late calls: it patches during Awake, before every
            // correction queued above.
            Apply("Chargement complet de ScienceBirdTweaks (compatibilité SelfSortingStorage obsolète)", "sbtsss", sbtFix.Value, ScienceBirdTweaksFix.ApplyEarly);
            var scrapPctFix = Config.Bind("ButteRyBalance", "FixScrapCountWithLategameUpgrades", true,
                "Nombre d'objets maximum des lunes de nouveau atteignable (règle ButteRyBalance) malgré Lategame Upgrades. Lu par l'hôte.");
            var tulipFix = Config.Bind("EnemySoundFixes", "FixTulipSnakeChuckle", true,
                "Le serpent tulipe ne fait plus un bruit d'ailes à la place de son rire.");
            var turboFix = Config.Bind("LategameUpgrades", "FixTurboTankWithButteRyBalance", true,
                "L'amélioration Turbo Tank du Cruiser redonne ses turbos en plus malgré ButteRyBalance.");
            var dupPrefabs = Config.Bind("Reseau", "FixDuplicatePrefabHashes", true,
                "Modèles réseau en double (même numéro pour deux objets différents) : chacun reçoit son propre numéro, calculé pareil chez tout le monde, et les joueurs créent le bon objet. À avoir chez TOUT LE MONDE.");
            var mattyMesh = Config.Bind("MattysFixes", "SkipEmptyMeshesForLightning", true,
                "Éclairs d'orage : les objets avec un modèle vide ne sont plus mis de côté par erreur.");
            var soundDungeon = Config.Bind("SoundAPI", "FixDungeonConditions", true,
                "Conditions de packs de sons sur l'intérieur (dungeon) de nouveau évaluées en v81.");
            var solidMusic = Config.Bind("SolidLib", "RemoveBrokenOutsideMusicPatch", true,
                "Musique extérieure de SolidLib : retire le patch de la 1.2.1 qui coupait la musique du jeu en v81 ; avec la 1.3.x, corrige le choix du morceau du soir (tiré dans la liste du jour : « IndexOutOfRangeException » et pas de musique).");
            var lcQuiet = Config.Bind("LittleCompany", "QuietMissingPrefabWarnings", true,
                "Remplace ~1 800 avertissements sans conséquence (« had no spawnPrefab ») par une ligne de résumé.");
            ApplyLate("Nombre d'objets maximum des lunes (ButteRyBalance avec Lategame Upgrades)", "bryscrap", scrapPctFix.Value, ButteRyBalanceScrapFix.Apply);
            ApplyLate("Rire du serpent tulipe (EnemySoundFixes)", "tulip", tulipFix.Value, TulipSnakeChuckleFix.Apply);
            ApplyLate("Turbo Tank du Cruiser (Cruiser Upgrades avec ButteRyBalance)", "turbo", turboFix.Value, TurboTankFix.Apply);
            ApplyLate("Modèles réseau en double (numéros propres à chaque objet)", "dupprefabs", dupPrefabs.Value, DuplicatePrefabFix.Apply);
            ApplyLate("Modèles vides et éclairs d'orage (Matty's Fixes)", "mattymesh", mattyMesh.Value, MattyReadableMeshFix.Apply);
            ApplyLate("Conditions d'intérieur des packs de sons (loaforcsSoundAPI)", "sounddungeon", soundDungeon.Value, SoundApiDungeonFix.Apply);
            ApplyLate("Musique extérieure (SolidLib)", "solidmusic", solidMusic.Value, SolidLibMusicFix.Apply);
            ApplyLate("Avertissements « had no spawnPrefab » résumés (LittleCompany)", "lcquiet", lcQuiet.Value, LittleCompanyLogFix.Apply);
            var xuiGate = Config.Bind("CodeRebirth", "XuiEffectOnlyWhenUsed", true,
                "L'objet Xui de CodeRebirth ne lance son effet (Masked ou réanimation) que s'il a vraiment été utilisé. Avant, il le lançait aussi quand le jeu le retirait du vaisseau (équipe virée) : un Masked apparaissait en orbite. Côté hôte.");
            ApplyLate("Effet du Xui seulement après utilisation (CodeRebirth, Masked en orbite)", "xui", xuiGate.Value, MaskedOrbitFix.ApplyXui);
            var clientSave = Config.Bind("Sauvegarde", "BlockClientWritesToSaveFiles", true,
                "Chez un joueur qui a rejoint une partie, les mods ne peuvent plus écrire dans ses propres fichiers LCSaveFile1 à 3 (le jeu les prend pour « la partie en cours » alors que c'est celle de l'hôte). Le journal note quel mod a essayé. L'hôte, le menu et le solo ne sont pas touchés.");
            ApplyLate("Fichiers de sauvegarde du joueur protégés pendant une partie rejointe", "clientsave", clientSave.Value, ClientSaveGuard.Apply);
            var dawnClientSave = Config.Bind("Sauvegarde", "BlockClientWritesToDawnLibSaveFiles", true,
                "DawnLib : chez un joueur qui a rejoint une partie, les fichiers DawnLib de SA sauvegarde (ContractLCSaveFileN, SaveLCSaveFileN) ne sont plus réécrits par les mods (ShipWindows effaçait ainsi les fenêtres achetées). L'hôte, le menu et le solo ne sont pas touchés.");
            ApplyLate("Fichiers DawnLib de la sauvegarde du joueur protégés pendant une partie rejointe", "dawnclientsave", dawnClientSave.Value, DawnClientSaveGuard.Apply);
            var nullPrefabsFix = Config.Bind("Lot8", "RemoveEmptyNetworkPrefabs", true,
                "Remplace MirageNullPrefabFix : entrées vides de la liste des modèles réseau retirées avant le démarrage de la partie.");
            ApplyLate("Modèles réseau vides retirés au démarrage de la partie (ancien MirageNullPrefabFix)", "nullprefab", nullPrefabsFix.Value, NullNetworkPrefabFix.Apply);
            var eogFix = Config.Bind("Lot8", "EndOfRoundWaitTimeout", true,
                "Remplace ReviveDesyncPatch : l'attente des joueurs ranimés en fin de manche s'arrête au bout du délai ci-dessous.");
            // No range is set here; the value is bounded on the next line instead.
            var eogTimeoutSeconds = Config.Bind("Lot8", "EndOfRoundWaitTimeoutSeconds", 10f,
                "Délai (secondes) de l'attente des joueurs ranimés en fin de manche.");
            // Mathf.Max sets a floor of one second: a file value of 0 or −5 becomes 1 s, while 10
            // stays 10 s.
            EndOfGameWaitFix.Timeout = Mathf.Max(1f, eogTimeoutSeconds.Value);
            ApplyLate("Fin de manche jamais bloquée par l'attente des joueurs ranimés (ancien ReviveDesyncPatch)", "eogwait", eogFix.Value, EndOfGameWaitFix.Apply);
            var spawnPrefabFix = Config.Bind("Lot8", "MissingSpawnPrefabs", true,
                "Remplace RoundManagerObjectReferenceFix : objets et pièges de lune sans modèle écartés ou réparés avant leur apparition.");
            ApplyLate("Objets et pièges de lune sans modèle (ancien RoundManagerObjectReferenceFix)", "spawnprefab", spawnPrefabFix.Value, MissingSpawnPrefabFix.Apply);
            var lostFix = Config.Bind("Lot8", "LostEnemyRelocation", true,
                "Remplace LostEnemyFix : monstre hors du sol de navigation replacé (50 m), sinon retiré, avec l'endroit dans le log.");
            ApplyLate("Monstres perdus hors du sol de navigation (ancien LostEnemyFix)", "lostenemy", lostFix.Value, LostEnemyNavFix.Apply);
            var scrollFix = Config.Bind("Lot8", "ScrollSpeed", 0.3f,
                "Remplace LethalScrollFix : vitesse de défilement des listes à l'écran (0 = ne rien changer).");
            // The speed is stored even when it is 0; the next line decides whether a patch is made
            // at all.
            ScrollSpeedFix.Speed = scrollFix.Value;
            // Only a positive speed queues the correction as enabled; 0, the documented "change
            // nothing", and negative values are logged as disabled.
            ApplyLate("Vitesse de défilement des listes (ancien LethalScrollFix)", "scroll", scrollFix.Value > 0f, ScrollSpeedFix.Apply);
            var reverbFix = Config.Bind("Lot8", "ReverbZonesFast", true,
                "Remplace ReverbTriggerFix : réglages d'écho gardés en mémoire, zones d'écho vérifiées seulement à l'entrée.");
            ApplyLate("Zones d'écho plus légères (ancien ReverbTriggerFix)", "reverbfast", reverbFix.Value, ReverbZoneSpeedFix.Apply);
            var cctvScan = Config.Bind("Lot10", "CachePlacementPackScan", true,
                "Gel à l'atterrissage (LethalCCTV / Y4NGZCore) : la liste des packs de placement est gardée 30 s au lieu de refouiller tout le dossier des mods à chaque pièce.");
            ApplyLate("Gel à l'atterrissage : recherche des packs de placement Y4NGZ gardée en mémoire (caméras LethalCCTV)", "cctvscan", cctvScan.Value, Y4ngzPlacementScanCache.Apply);
            // No range is set; any integer is stored and tested below.
            var shipShadows = Config.Bind("Lot10", "ShipItemShadowThreshold", 150,
                "Images par seconde : au-delà de ce nombre d'objets posés dans le vaisseau, ils ne projettent plus d'ombre (remises sous ce nombre moins 10, ou dès qu'un objet est pris). 0 = jamais.");
            // Stored before the queued call so the label and the correction agree on the same
            // threshold.
            ShipItemShadowLimit.Threshold = shipShadows.Value;
            // A threshold of 0 or below is logged as disabled. Example: 150 gives the label "...
            // au-delà de 150 objets ..." and an enabled correction.
            ApplyLate("Ombres des objets posés dans le vaisseau coupées au-delà de " + shipShadows.Value + " objets (images par seconde)", "shipshadows", shipShadows.Value > 0, ShipItemShadowLimit.Apply);
            var fairAICache = Config.Bind("Lot10", "FairAiConfigCache", true,
                "Images par seconde : FairAI relit ses 1 380 réglages à chaque image ; la réponse est gardée en mémoire (oubliée dès qu'un réglage change).");
            ApplyLate("FairAI : réglages gardés en mémoire (1,7 ms par image en moins)", "fairaicache", fairAICache.Value, FairAiConfigCache.Apply);
            // A float with no range; the test below treats 0 and negatives as off.
            var floppyScreen = Config.Bind("Lot10", "FloppyScreenFps", 10f,
                "Images par seconde : l'écran du lecteur de disquettes (Diversity) est redessiné ce nombre de fois par seconde quand un joueur est à moins de 15 m (0 = à chaque image, comme avant).");
            // Stored before Start runs FloppyScreenThrottle.Apply.
            FloppyScreenThrottle.Fps = floppyScreen.Value;
            // The rate appears in the label; 0 disables the correction, leaving the screen to
            // redraw on every frame.
            ApplyLate("Écran du lecteur de disquettes redessiné " + floppyScreen.Value + " fois par seconde (Diversity)", "floppyscreen", floppyScreen.Value > 0f, FloppyScreenThrottle.Apply);
            var outsideAsync = Config.Bind("Lot10", "OutsideNavMeshAsync", true,
                "Gel à l'atterrissage : le sol de navigation extérieur est mis à jour en arrière-plan après la pose des objets du dehors (au lieu de ≈ 1,4 s figées).");
            ApplyLate("Sol de navigation extérieur mis à jour en arrière-plan à l'atterrissage", "outsidenavasync", outsideAsync.Value, OutsideNavMeshAsync.Apply);
            var oobLight = Config.Bind("Lot10", "OoblterraLightCache", true,
                "Images par seconde : Ooblterra ne recherche plus à chaque image s il est sur sa lune ni ses lumières déjà en place.");
            ApplyLate("Ooblterra : vérification de la lune et des lumières gardée en mémoire", "ooblterralight", oobLight.Value, OoblterraLightCache.Apply);
            var y4ngzSaveId = Config.Bind("Lot10", "Y4ngzSaveIdentityCache", true,
                "Images par seconde : Y4NGZUpgrades ne relit plus la sauvegarde à chaque image pour retrouver l identifiant de la partie (gardé 1 s, oublié à chaque suppression de sauvegarde).");
            ApplyLate("Y4NGZUpgrades : identifiant de la partie gardé en mémoire (plus de lecture de la sauvegarde à chaque image)", "y4ngzsaveid", y4ngzSaveId.Value, Y4ngzSaveIdentityCache.Apply);
            var trapFix = Config.Bind("Lot10", "SpikeTrapEntranceLink", true, "Erreur SpikeRoofTrap.GetNearEntrance : les entrées sont reliées à leur sortie avant le démarrage des pièges à pointes.");
            ApplyLate("Pièges à pointes : entrées reliées à leur sortie avant leur démarrage", "spiketrapentrance", trapFix.Value, SpikeTrapEntranceLink.Apply);
            var variantsFix = Config.Bind("Lot10", "NullItemVariantsFix", true, "Erreur SyncScrapValuesClientRpc (caisses Y4NGZ) : les listes de variantes d apparence « rien » deviennent des listes vides.");
            ApplyLate("Objets sans liste de variantes : listes vides posées (caisses Y4NGZ)", "nullitemvariants", variantsFix.Value, NullItemVariantsFix.Apply);
            var doorFix = Config.Bind("Lot10", "ChameleonDoorNullMeshFix", true, "Erreur Chameleon DoorMaterialsFixer.Apply : une porte sans modèle est laissée telle quelle au lieu d arrêter les réglages de la scène.");
            ApplyLate("Chameleon : portes sans modèle laissées telles quelles", "chameleondoor", doorFix.Value, ChameleonDoorNullMeshFix.Apply);
            var lllFix = Config.Bind("Lot10", "LllAlreadyLoadedBundleSkip", true, "Erreur au lancement (paquet y4ngz-movement-playeranimations) : LethalLevelLoader ne rouvre pas un paquet déjà ouvert par un autre mod.");
            ApplyLate("LethalLevelLoader : paquets déjà ouverts par un autre mod non rouverts (Y4NGZ)", "lllalreadyloaded", lllFix.Value, LllAlreadyLoadedBundleSkip.Apply);
            var radarDependents = Config.Bind("Lot10", "RadarCopyDependentsFirst", true, "Erreur « Can t remove MeshCollider because DawnSurface depends on it » : UniversalRadar retire d abord les composants dépendants de ses copies radar.");
            ApplyLate("UniversalRadar : copies radar nettoyées sans collision fantôme (DawnSurface)", "radardependents", radarDependents.Value, RadarCopyDependentsFirst.Apply);
            // Reuses the quit toggle bound earlier for the three immediate quit corrections, but
            // this one is queued and so applies only in Start.
            ApplyLate("Déconnexion du jeu malgré l'erreur de YPlay Boombox à la fermeture", "yplayquit", quitFixes.Value, QuitFixes.ApplyYPlay);
            var injectorFix = Config.Bind("UsualScrap", "FixAutoinjectorWhileJoining", true,
                "Plus d'erreur usedUp quand un joueur rejoint avec un autoinjecteur de UsualScrap dans le vaisseau.");
            ApplyLate("Autoinjecteur à l'arrivée d'un joueur (UsualScrap)", "injector", injectorFix.Value, AutoinjectorSaveFix.Apply);
            var joinTiming = Config.Bind("Reseau", "WaitForLocalPlayerWhileJoining", true,
                "Pendant l'arrivée d'un joueur : Mirage (voix des monstres), WesleysInteriorTools (événement Steam) et SCP-178 de HeavyItemSCPs attendent que le personnage et le chat vocal existent, au lieu de faire une erreur.");
            // One toggle, three queued corrections with separate ids ("miragejoin", "wesleyjoin",
            // "scp178join"), each patched or unpatched on its own.
            ApplyLate("Voix des monstres préparée après le chat vocal à l'arrivée (Mirage)", "miragejoin", joinTiming.Value, JoinTimingFixes.ApplyMirage);
            ApplyLate("Événement Steam après l'arrivée du joueur (WesleysInteriorTools)", "wesleyjoin", joinTiming.Value, JoinTimingFixes.ApplyWesley);
            ApplyLate("SCP-178 pendant l'arrivée d'un joueur (HeavyItemSCPs)", "scp178join", joinTiming.Value, JoinTimingFixes.ApplyScp178);
            var shipParent = Config.Bind("Reseau", "FixShipItemsParentingWhileJoining", true,
                "Chez un joueur qui rejoint : les objets de mods du vaisseau sont rangés comme ceux du jeu (plus de ~50 erreurs « Only the server can reparent NetworkObjects »).");
            ApplyLate("Rangement des objets du vaisseau à l'arrivée d'un joueur", "shipparent", shipParent.Value, ShipItemsParentFix.Apply);
            var hologramFix = Config.Bind("CodeRebirth", "FixHologramComponentOrder", true,
                "Hologrammes du DebugStick de CodeRebirth : les composants sont retirés dans le bon ordre (plus de ~24 erreurs « Can't remove … because … depends on it » à chaque arrivée dans le vaisseau).");
            ApplyLate("Hologrammes du DebugStick sans erreurs « Can't remove » (CodeRebirth)", "hologram", hologramFix.Value, CodeRebirthHologramFix.Apply);
            var bettersaves = Config.Bind("LCBetterSaves", "SkipInitBeforeMainMenu", true,
                "LCBetterSaves ne s'initialise plus sur l'écran d'avant le menu (où son panneau n'existe pas) : plus de 5 erreurs au lancement.");
            // Immediate, though it sits between late calls; it patches during Awake.
            Apply("Initialisation de LCBetterSaves seulement dans le vrai menu", "bettersaves", bettersaves.Value, BetterSavesFix.Apply);
            // Diagnostics passed a constant true have no setting; they are always queued and
            // applied unless their own method reports otherwise.
            ApplyLate("Diagnostic : emplacement du modèle PCMonitor", "pcmonitordiag", true, NestedNetworkObjectFix.ApplyPcMonitorDiag);
            ApplyLate("Diagnostic : objets jamais apparus sur le réseau en fin de manche (haches)", "unspawneddiag", true, NestedNetworkObjectFix.ApplyUnspawnedDiag);
            var scrapSync = Config.Bind("Reseau", "SkipVanishedScrapInValueSync", true,
                "Côté hôte : un objet retiré par un mod dans les 11 s après son apparition n'est plus envoyé dans la synchro des valeurs du scrap (plus d'erreur « Failed to get networkobject reference for scrap » chez tout le monde). Son nom est écrit dans le journal.");
            ApplyLate("Valeurs du scrap sans les objets déjà retirés (jeu de base)", "scrapsync", scrapSync.Value, ScrapSyncFix.Apply);
            var crLight = Config.Bind("CodeRebirth", "StopLightDetectionOfDestroyedObjects", true,
                "La détection de lumière de CodeRebirth s'arrête proprement quand son objet est détruit (décollage) au lieu d'une NullReferenceException.");
            ApplyLate("Détection de lumière d'un objet détruit (CodeRebirth)", "crlight", crLight.Value, CodeRebirthLightFix.Apply);
            var cctvFocusAudio = Config.Bind("LethalCCTV", "LoadFocusSoundsWhenTerminalInactive", true,
                "Les sons de mise au point du terminal de caméras (LethalCCTV) sont chargés même si le terminal est inactif au chargement de la partie. Avant : erreur « Coroutine couldn't be started » et sons jamais chargés de la partie.");
            ApplyLate("Sons du terminal de caméras chargés malgré un terminal inactif (LethalCCTV)", "cctvaudio", cctvFocusAudio.Value, Y4NGZFocusAudioFix.Apply);
            // Another always-on diagnostic, queued with a constant true.
            ApplyLate("Diagnostic : origine des erreurs « Only the owner… » et objets détruits chez un joueur", "errorigin", true, ErrorOriginDiag.Apply);
            var soundClip = Config.Bind("SoundAPI", "PlayOriginalWhenReplacementNotLoaded", true,
                "loaforcsSoundAPI : un son de remplacement pas encore chargé n'est pas utilisé, le son du jeu est joué. Avant : erreur sur le clic de l'écran Online/LAN, le choix du mode était annulé et le jeu restait bloqué sur cet écran.");
            // Immediate: patched during Awake, unlike the late calls around it.
            Apply("Son de remplacement pas encore chargé (loaforcsSoundAPI, écran Online/LAN)", "soundclip", soundClip.Value, SoundApiClipFix.Apply);
            var puzzleFix = Config.Bind("WesleysInteriorTools", "PuzzlesInitialisedByHostOnly", true,
                "Les énigmes de WesleysInteriorTools ne font plus, chez les joueurs, l'appel réservé à l'hôte (« Only the owner can invoke a ServerRpc »).");
            ApplyLate("Énigmes initialisées par l'hôte seulement (WesleysInteriorTools)", "wesleypuzzles", puzzleFix.Value, WesleyPuzzleFix.Apply);
            var cartFix = Config.Bind("ShoppingCart", "WaitForLocalPlayer", true,
                "Le caddie n'affiche ses consignes qu'une fois le personnage du joueur créé (erreurs pendant l'arrivée d'un joueur).");
            ApplyLate("Consignes du caddie après l'arrivée du joueur (ShoppingCart)", "cart", cartFix.Value, ShoppingCartJoinFix.Apply);
            var rollingGiantFix = Config.Bind("RollingGiant", "SafeDisconnect", true,
                "Rolling Giant ne demande plus « suis-je l'hôte ? » à un gestionnaire réseau déjà détruit (erreur à la fermeture du jeu).");
            ApplyLate("Déconnexion sans erreur (Rolling Giant)", "rollinggiant", rollingGiantFix.Value, RollingGiantQuitFix.Apply);
            var snailCatItem = Config.Bind("CodeRebirth", "SnailCatStaysItemInShip", true,
                "Un SnailCat rangé dans le vaisseau reste un objet (il ne se réveille que dehors, sur la lune). Avant : il se réveillait dans le vaisseau, errait sans sol en orbite et disparaissait au nettoyage de fin de manche.");
            ApplyLate("SnailCat rangé dans le vaisseau reste un objet (CodeRebirth)", "snailcat", snailCatItem.Value, SnailCatItemFix.Apply);
            var emotesTip = Config.Bind("TooManyEmotes", "KeepTerminalTipAnchor", true,
                "Remet la phrase d'aide du jeu sur l'écran d'accueil du terminal si un autre mod l'a retirée, pour que TooManyEmotes y place son astuce.");
            ApplyLate("Astuce des emotes au terminal (TooManyEmotes)", "emotestip", emotesTip.Value, TooManyEmotesTipFix.Apply);
            var remnantsKeys = Config.Bind("Remnants", "CleanConfigKeys", true,
                "Remnants : les caractères interdits par BepInEx dans les noms d'objets sont remplacés quand il crée ses réglages (avant : son étape « objets du magasin comme scrap » plantait au chargement du vaisseau).");
            ApplyLate("Noms de réglages sans caractère interdit (Remnants)", "remnantskeys", remnantsKeys.Value, RemnantsKeyFix.Apply);
            var dawnSpawnFix = Config.Bind("DawnLib", "LoadDataOfStoredFurniture", true,
                "Au chargement de la partie, les données DawnLib des meubles rangés (inactifs) sont appliquées comme pour les autres (avant : « Coroutine couldn't be started » sur le terminal de caméras Y4NGZ, données jamais appliquées).");
            ApplyLate("Données DawnLib des meubles rangés (terminal de caméras Y4NGZ)", "dawnspawn", dawnSpawnFix.Value, DawnOnSpawnFix.Apply);
            ApplyLate("Diagnostic : créatures en orbite (nom et mod en cause)", "orbitspawn", true, OrbitSpawnDetector.Apply);
            ApplyLate("Diagnostic : coroutines lancées sur un objet inactif (terminal de caméras Y4NGZ)", "inactivecoroutine", true, InactiveCoroutineDiag.Apply);
            var spraySession = Config.Bind("BetterSprayPaint", "FillSessionSettingsAtSpawn", true,
                "L'hôte remplit les réglages de partie de BetterSprayPaint dès que leur objet réseau apparaît (avant : 0 jusqu'au premier Update du joueur, taille de peinture en boucle et StackOverflow chez l'hôte à l'entrée en partie).");
            ApplyLate("Réglages de partie de BetterSprayPaint remplis dès leur apparition", "spraysession", spraySession.Value, BetterSprayPaintSessionFix.Apply);
            ApplyLate("Diagnostic : boucle de BetterSprayPaint", "spraydepth", true, BetterSprayPaintDepthDiag.Apply);
            ApplyLate("Diagnostic : chemins demandés sans sol de navigation (créature et mod en cause)", "navdetect", true, NavMeshDetector.Apply);
            var legacyRpc = Config.Bind("Netcode", "BridgeLegacyRpcTable", true,
                "Les messages réseau des mods compilés avec l'ancien Netcode (SmilingCritters, LethalPlaytime) sont rangés aussi dans la table du Netcode actuel (avant : reçus mais jamais traités, monstres pas synchronisés).");
            ApplyLate("Messages réseau à l'ancienne (SmilingCritters, LethalPlaytime)", "legacyrpc", legacyRpc.Value, LegacyRpcBridge.Apply);
            var joinWait = Config.Bind("Reseau", "WaitForJoiningPlayerBeforeLanding", true,
                "Le levier ne lance pas la descente tant qu'un joueur connecté n'a pas fini d'arriver dans le vaisseau (avant : atterrissage bloqué pour tout le monde).");
            ApplyLate("Levier bloqué tant qu'un joueur est en train de rejoindre", "joinlever", joinWait.Value, JoiningLeverGuard.Apply);
            ApplyLate("Diagnostic : état réseau après une tentative de rejoindre", "reconnectdiag", true, ReconnectDiag.Apply);
            var stableJoin = Config.Bind("Reseau", "StableJoinCheck", true,
                "L'empreinte comparée avec l'hôte pour rejoindre utilise la liste des modèles réseau du premier démarrage du réseau du jeu (avant : un joueur qui avait déjà joué était refusé par un hôte qui venait de relancer, « NetworkConfig mismatch », il fallait relancer le jeu).");
            ApplyLate("Rejoindre sans relancer son jeu (empreinte de connexion stable)", "stablejoin", stableJoin.Value, StableJoinCheck.Apply);
            var lethalErrorDiff = Config.Bind("LethalError", "ReadMissingPrefabNames", true,
                "LethalError lit sans planter le nom d'un modèle réseau détruit (avant : sa liste des différences plantait et le joueur refusé restait 8 minutes sur l'écran de connexion sans message).");
            ApplyLate("Joueur refusé renvoyé tout de suite avec la liste des différences (LethalError)", "lethalerrordiff", lethalErrorDiff.Value, LethalErrorDiffFix.Apply);
            var cutsceneEnd = Config.Bind("LCCutscene", "EndCutsceneWhenCameraGone", true,
                "Une cinématique (lune « End ») dont la caméra a disparu avec la lune, ou en cours à la déconnexion, est terminée proprement (avant : vue et mouvements bloqués environ 2 min, erreur à chaque image, touches parfois coupées à la partie suivante).");
            ApplyLate("Fin propre des cinématiques LCCutscene quand la lune est quittée", "cutsceneend", cutsceneEnd.Value, LCCutsceneEndFix.Apply);
            var stormyNodes = Config.Bind("Meteo", "StormyEmptyOutsideNodes", true,
                "Orage : si aucun nœud dehors n'a été trouvé au début de l'orage, nouvelle recherche (avant : erreur à chaque image et plus d'éclairs chez le joueur).");
            ApplyLate("Éclairs d'orage sans nœud dehors trouvé au départ", "stormynodes", stormyNodes.Value, StormyNodesFix.Apply);
            var lethalPlaytimeDoor = Config.Bind("LethalPlaytime", "DoorCheckIgnoresParentlessObjects", true,
                "Portes de Miss Delight : un objet sans parent dans une porte est ignoré (avant : erreur à chaque pas physique).");
            ApplyLate("Portes de Miss Delight : objets sans parent ignorés (LethalPlaytime)", "delightdoor", lethalPlaytimeDoor.Value, MissDelightDoorFix.Apply);
            var poweredLights = Config.Bind("Lumieres", "NoLightsOfLeftMoon", true,
                "Lampes détruites retirées de la liste au déchargement d'une scène, allumage du début de journée annulé si le vaisseau est déjà reparti (avant : erreurs turnOnLights en orbite).");
            ApplyLate("Lumières de la lune quittée jamais allumées en orbite", "lightsleft", poweredLights.Value, PoweredLightsFix.Apply);
            ApplyLate("Diagnostic : réglages du flou de profondeur des lunes (lune End)", "dofdiag", true, DepthOfFieldDiag.Apply);
            var fairaiFix = Config.Bind("FairAI", "TurretModulesAndQuietClear", true,
                "FairAI : module ajouté aux tourelles posées dans les lunes avant leur apparition réseau, et « plus de cible » envoyé une seule fois (avant : « FAIR_AI missing » et ≈ 24 600 messages par minute sur Trite).");
            ApplyLate("Tourelles de FairAI : module avant l'apparition réseau, messages « plus de cible » limités", "fairai", fairaiFix.Value, FairAITurretFix.Apply);
            var oobUnfinished = Config.Bind("Ooblterra", "RemoveUnfinishedEnemies", true,
                "Ooblterra : un monstre inachevé par l'auteur (aucun comportement, ex. Lurker) est retiré proprement au lieu de planter à chaque image.");
            ApplyLate("Monstres inachevés d'Ooblterra retirés (Lurker)", "ooblterra", oobUnfinished.Value, OoblterraUnfinishedEnemyFix.Apply);
            // Constant true: this correction has no configuration entry at all.
            ApplyLate("Eye Security d'Ooblterra : cible envoyée par le propriétaire seulement", "ooblterratarget", true, OoblterraTargetOwnerFix.Apply); // réparation indispensable (la cible suivait un mauvais joueur), sans case à cocher
            ApplyLate("Objets de mods ramassés : rangés chez le joueur comme les objets du jeu", "grabparent", true, GrabParentFix.Apply); // le scanneur (Handheld_Scanner) bloque chez tous les joueurs sans cette réparation
            // Also constant true and queued, so it is re-applied after a reload like every other
            // late correction.
            ApplyLate("Objectifs de Wesley : pas détruits chez un joueur (disparition par l'hôte)", "optionalobjective", true, OptionalObjectiveDestroyFix.Apply); // le carnet d'objectifs (TV) freeze chez tous les joueurs sans cette réparation
            var casinoAtm = Config.Bind("LethalCasino", "AtmAcceptsFullValue", true,
                "Distributeur de jetons : accepte de convertir toute la valeur d'un objet (règle de l'ancien mod LethalCasinoAtmFix, écrite par Fixes). false = règle d'origine du casino.");
            ApplyLate("Distributeur du casino : toute la valeur d'un objet en jetons (remplace LethalCasinoAtmFix)", "casinoatm", casinoAtm.Value, CasinoAtmFullValueFix.Apply);
            // Constant true, with no setting; applied in Start.
            ApplyLate("Sauvegarde de Diversity à la fermeture : hôte reconnu comme le fait le jeu", "diversitysave", true, DiversityQuitSaveFix.Apply); // la sauvegarde de Diversity à la fermeture ne se fait jamais chez l'hôte (son IsHost est toujours faux)
            var souldevCry = Config.Bind("SoulDevourer", "CryStartsInsideSound", true,
                "Soul Devourer : le pleur démarre à un point pris DANS le son (chargé d'abord si besoin). Avant : « invalid seek position » et pleur repris au début.");
            ApplyLate("Pleur du Soul Devourer : point de départ dans le son", "souldevcry", souldevCry.Value, SoulDevourerCryFix.Apply);
            // Gated by the same bool as the line above, so both queued corrections share one
            // setting.
            ApplyLate("Sons du Shy Guy : chargés avant d'en régler la position", "shyguyaudio", souldevCry.Value, ShyGuyAudioFix.Apply);
            ApplyLate("First-Person View : pas d'alerte quand LethalCCTV cache le corps au poste", "fpvcctv", true, FirstPersonCctvFix.Apply); // aucun risque
            var audioSeekDiag = Config.Bind("Diagnostics", "InvalidAudioSeek", true,
                "Diagnostic : note (8 fois au plus) qui règle un son à une position invalide, avec l'appelant. Rien n'est modifié.");
            ApplyLate("Diagnostic : position de son invalide (appelant)", "audioseekdiag", audioSeekDiag.Value, AudioSeekDiag.Apply);
            var remoteStow = Config.Bind("Y4NGZUpgrades", "RemoteStowFollowsOwner", true,
                "Y4NGZUpgrades : une arme rangée chez nous pendant l'animation d'un autre joueur est ressortie avant son lâcher (l'état du propriétaire fait foi). Avant : « ThrowObjectClientRpc … currentlyHeldObjectServer which is null ».");
            ApplyLate("Y4NGZUpgrades : arme d'un autre joueur ressortie avant son lâcher", "remotestow", remoteStow.Value, RemoteStowSyncFix.Apply);
            var dawnParent = Config.Bind("DawnLib", "SkipParentWhenModelRefuses", true,
                "DawnLib : un meuble dont le modèle refuse le rattachement réseau (AutoObjectParentSync = false) suit le vaisseau comme dans le jeu de base, sans tentative. Avant : « Parenting of object: CursedTeddyBear(Clone) failed ».");
            ApplyLate("DawnLib : meubles au modèle sans synchro de parent laissés au vaisseau (nounours)", "dawnparent", dawnParent.Value, DawnParentFix.Apply);
            var tinyCamDof = Config.Bind("Rendu", "NoDepthOfFieldOnTinyCameras", true,
                "Une caméra qui dessine dans une image de moins de 8 × 8 pixels (que rien n affiche) est éteinte (lune End : caméra de cinématique en 1 × 1). Avant : ≈ 2 500 erreurs de rendu par minute.");
            ApplyLate("Caméras qui dessinent dans une image minuscule éteintes (lune End)", "tinycamdof", tinyCamDof.Value, TinyCameraDofFix.Apply);
            var cctvScanBox = Config.Bind("LethalCCTV", "CameraScanBox", true,
                "Caméras de LethalCCTV : une boîte de scan est ajoutée à leur zone de scan ronde, pour que GoodItemScan les accepte. Avant : « CCTV Camera has no BoxCollider! » et caméras absentes du scan.");
            ApplyLate("Caméras de LethalCCTV : boîte de scan pour GoodItemScan", "cctvscanbox", cctvScanBox.Value, CctvScanBoxFix.Apply);
            var y4PreviewClone = Config.Bind("Y4NGZUpgrades", "CleanPreviewClone", true,
                "Aperçu du joueur dans le menu de Y4NGZUpgrades : les composants qui en exigent un autre sont retirés d'abord. Avant : « Can't remove NetworkObject because NfgoPlayer depends on it » et « Can't remove Animator because RigBuilder depends on it ».");
            ApplyLate("Y4NGZUpgrades : copie du joueur de l'aperçu nettoyée dans l'ordre", "y4preview", y4PreviewClone.Value, Y4PreviewCloneFix.Apply);
            var shrunkVoice = Config.Bind("LittleCompany", "ShrunkVoiceWithLethalPerformance", true,
                "La voix d'un joueur rétréci ou agrandi (Little Company) change de hauteur : LethalPerformance coupait l'effet de hauteur en se fiant à une valeur que le jeu remet à 1 à chaque image ; il décide maintenant sur la vraie hauteur du mixeur. Chez chaque joueur.");
            ApplyLate("Little Company : voix des joueurs rétrécis audible (LethalPerformance)", "shrunkvoice", shrunkVoice.Value, VoicePitchBypassFix.Apply);
            var cctvGate = Config.Bind("LethalCCTV", "LockdownGateOnDoor", true,
                "La grille du confinement de l'entrée principale (côté intérieur) est posée contre la porte, à sa taille : LethalCCTV mesurait la porte avec des morceaux cachés et posait la grille 60 cm devant, trop étroite et trop basse. Chez chaque joueur.");
            ApplyLate("LethalCCTV : grille du confinement contre la porte de l'entrée principale", "cctvgate", cctvGate.Value, CctvGateDoorBoundsFix.Apply);
            var oobMusic = Config.Bind("Ooblterra", "KeepDayMusicOutsideOoblterra", true,
                "Welcome To Ooblterra vidait la liste de musique de jour du jeu sur toutes les lunes (erreur « IndexOutOfRangeException » quand le jeu en tirait un morceau) ; elle n'est plus vidée que sur Ooblterra. Chez chaque joueur.");
            ApplyLate("Ooblterra : musique de jour du jeu gardée sur les autres lunes", "ooblmusic", oobMusic.Value, OoblterraDayMusicFix.Apply);
            ApplyLate("Diagnostic : origine de l'erreur du curseur du terminal et des sons lancés sur une source éteinte", "caretdiag", true, CaretRebuildDiagnostic.Apply);
            var caretLayout = Config.Bind("Terminal", "CaretLayoutBeforeRebuild", true,
                "À l'ouverture du terminal, la taille du texte est calculée et le curseur calé tout de suite, avant le rafraîchissement de l'écran (sinon TextMeshPro les recale pendant le rafraîchissement : erreur « Trying to add Caret … graphic rebuild » à la première ouverture). Chez chaque joueur.");
            ApplyLate("Terminal : taille du texte et curseur calés avant le rafraîchissement (TextMeshPro)", "caretlayout", caretLayout.Value, TerminalCaretLayoutFix.Apply);
            var trackerProximity = Config.Bind("MotionTracker", "PingLouderWhenClose", true,
                "Motion Tracker V3 : le volume du bip monte quand le monstre se rapproche (comme sa hauteur), du volume réglé dans le mod au loin jusqu'à PingVolumeWhenClose tout près. Chez chaque joueur.");
            // Mathf.Clamp01 bounds the value into 0..1: 1.5 becomes 1 and −0.2 becomes 0. The
            // entry is bound and read in the same expression.
            MotionTrackerProximityVolumeFix.CloseVolume = Mathf.Clamp01(Config.Bind("MotionTracker", "PingVolumeWhenClose", 1f,
                "Volume du bip du Motion Tracker quand le monstre est tout près (0 à 1 ; au loin : le volume réglé dans le mod).").Value);
            ApplyLate("Motion Tracker : bip plus fort quand le monstre approche", "trackervolume", trackerProximity.Value, MotionTrackerProximityVolumeFix.Apply);
            var silencedAmbient = Config.Bind("DawnLib", "SkipAmbientOnSilencedSource", true,
                "Un lecteur d'ambiance de DawnLib dont la source est éteinte ne tente plus de jouer (avant : un essai refusé toutes les 15 à 30 s, « Can not play a disabled audio source »). Chez chaque joueur.");
            // Stored before Start, where the queued AmbientNoiseSilencedSourceFix.Apply runs under
            // the silencedAmbient toggle.
            AmbientNoiseSilencedSourceFix.NoSilentMimics = Config.Bind("CodeRebirth", "NoSilentMimicCrates", true,
                "Aucune caisse Mimic silencieuse (choix de Julien, 11 nov.) : CodeRebirth coupe le battement de cœur d'une caisse Mimic sur deux ; il est rallumé (audible à 6 m au plus, comme les autres). Demande SkipAmbientOnSilencedSource. Chez chaque joueur.").Value;
            ApplyLate("DawnLib : sons d'ambiance sur une source éteinte (caisses Mimic : battement toujours présent)", "silencedambient", silencedAmbient.Value, AmbientNoiseSilencedSourceFix.Apply);
            var deathSound = Config.Bind("JeuDeBase", "DeathSoundOnlyIfAny", true,
                "À la mort d'un monstre, son son de mort n'est joué que s'il en a un (94 monstres sur 171 n'en ont pas, dont le chien sans yeux : avant, avertissement « PlayOneShot was called with a null AudioClip »). Rien ne change en jeu. Chez chaque joueur.");
            ApplyLate("Jeu de base : son de mort d'un monstre joué seulement s'il existe", "deathsound", deathSound.Value, DeathSoundOnlyIfAnyFix.Apply);
            // Clamp01 again: the default 0.5 stays 0.5 and a value of 2 is stored as 1.
            ResonanceWindVolumeFix.Factor = Mathf.Clamp01(Config.Bind("LethalResonance", "OutsideWindVolume", 0.5f,
                "Volume du vent dehors de LethalResonance (0 à 1 ; 1 = inchangé). Le sien est 10 dB plus fort que celui du jeu (Julien, 11 nov. : « un peu fort, faudrait le baisser un peu ») ; 0,5 = −6 dB. Chez chaque joueur.").Value);
            // Queued with a constant true, so the correction is applied even when Factor is 1.
            ApplyLate("LethalResonance : vent dehors moins fort", "resowind", true, ResonanceWindVolumeFix.Apply); // base d'un réglage
            var sounds = Config.Bind("FacilityMeltdown", "MusicLayer", true,
                "Pendant la fusion, la musique d'origine de FacilityMeltdown joue partout, par-dessus les ambiances de LethalResonance : de 40 % à 100 % du volume, plus rapide (pas plus aiguë) dans les 30 dernières secondes, arrêtée net à l'explosion. Chez chaque joueur.");
            var soundsGain = Config.Bind("FacilityMeltdown", "MusicLayerGain", 3f,
                "Gain de cette musique (elle est très calme d'origine : −24 LUFS ; 3 = +9,5 dB).");
            var soundsBoom = Config.Bind("FacilityMeltdown", "ExplosionEverywhere", true,
                "L'explosion finale s'entend partout, vaisseau compris (si la source d'une explosion est en son 3D, elle passe en son « partout »). Chez chaque joueur.");
            var soundsOriginalBoom = Config.Bind("FacilityMeltdown", "OriginalExplosionToo", true,
                "LethalResonance remplace l'explosion finale par des versions presque sans rien au-dessus de 60 Hz (on ne l'entend presque pas sur des haut-parleurs ou un casque ordinaires) : l'explosion d'origine de FacilityMeltdown joue en plus, tant que LethalResonance la remplace (mélange des deux). Chez chaque joueur.");
            var soundsShock = Config.Bind("FacilityMeltdown", "ShockwaveGain", 2f,
                "Gain du son de l'onde de choc (1 = inchangé).");
            // Clamped into 0..60 seconds: 90 becomes 60 and −3 becomes 0.
            MeltdownSoundsFix.FadeOutSeconds = Mathf.Clamp(Config.Bind("FacilityMeltdown", "MusicFadeOutSeconds", 10f,
                "Fondu de sortie de cette musique avant l'explosion (Julien : 10 s, pour laisser la place aux derniers sons d'ambiance et à l'explosion ; 0 = sans fondu).").Value, 0f, 60f);
            MeltdownSoundsFix.MusicLayer = sounds.Value;
            // Gain clamped into 0.5..8: the default 3 is kept, 10 becomes 8 and 0.2 becomes 0.5.
            MeltdownSoundsFix.LayerGain = Mathf.Clamp(soundsGain.Value, 0.5f, 8f);
            MeltdownSoundsFix.ExplosionEverywhere = soundsBoom.Value;
            MeltdownSoundsFix.OriginalExplosionToo = soundsOriginalBoom.Value;
            // Shockwave gain clamped into 1..6, so it never lowers the sound below its unchanged
            // level.
            MeltdownSoundsFix.ShockwaveGain = Mathf.Clamp(soundsShock.Value, 1f, 6f);
            // Enabled when any of the three toggles is on or the shock gain is above 1.001; the
            // small margin keeps a gain of exactly 1, which changes nothing, from enabling it
            // alone. Example: all toggles off with gain 1 → disabled; gain 2 → enabled.
            ApplyLate("FacilityMeltdown : musique continue, explosion entendue partout (d'origine en plus de LethalResonance), onde de choc", "meltdownsounds", sounds.Value || soundsBoom.Value || soundsOriginalBoom.Value || soundsShock.Value > 1.001f, MeltdownSoundsFix.Apply);
            var pulse = Config.Bind("MotionTracker", "PulseRadar", true,
                "Motion Tracker : détecteur de mouvement à onde (une onde part du centre à intervalle régulier ; seul ce qui bouge apparaît à son passage puis s'efface ; écran redessiné). Chez chaque joueur.");
            var pulseInterval = Config.Bind("MotionTracker", "PulseInterval", 1.5f,
                "Secondes entre deux ondes (Julien : 1,5).");
            var pulseSweep = Config.Bind("MotionTracker", "PulseSweepSeconds", 1f,
                "Secondes pour que l'onde traverse l'écran.");
            var pulseWav = Config.Bind("MotionTracker", "PulseWavSounds", false,
                "Essai (profil de test tant que la redistribution des sons n'est pas confirmée) : l'onde joue tracker_sweep.wav et chaque contact tracker_contact.wav, posés à côté de PeldaRex.dll (lus une fois au lancement). Un fichier absent ou illisible : le bip de l'appareil pour ce son-là. Le contact suit sa distance au passage de l'onde (MotionTrackerMinPitch au loin, MotionTrackerMaxPitch tout près ; volume du mod au loin, PingVolumeWhenClose tout près) ; le balayage garde sa hauteur et son volume. Chez chaque joueur.");
            var pulseLog = Config.Bind("MotionTracker", "PulseSoundLog", false,
                "Essai : une ligne de log par son du détecteur à onde (n° de l'onde, contact et distance, son joué, hauteur, volume, source).");
            // Both test flags are stored before the queued call.
            PulseMotionTrackerFix.WavSounds = pulseWav.Value;
            PulseMotionTrackerFix.SoundLog = pulseLog.Value;
            // Interval is bounded into 0.5..5 first, because the next line uses it as the upper
            // bound of Sweep.
            PulseMotionTrackerFix.Interval = Mathf.Clamp(pulseInterval.Value, 0.5f, 5f);
            // The sweep can never last longer than the interval between waves. Example: interval
            // 1.5 and sweep 3 → sweep 1.5; sweep 0.1 → 0.2; interval 0.3 is first raised to 0.5.
            PulseMotionTrackerFix.Sweep = Mathf.Clamp(pulseSweep.Value, 0.2f, PulseMotionTrackerFix.Interval);
            ApplyLate("Motion Tracker : détecteur de mouvement à onde", "pulseradar", pulse.Value, PulseMotionTrackerFix.Apply);
            var realKeys = Config.Bind("Interface", "RealKeysInTips", true,
                "Aide des touches en haut à droite : vraies touches du joueur (disposition du clavier comprise) ; en français si Windows est en français. Chez chaque joueur.");
            ApplyLate("Aide des touches : vraies touches, en français si Windows est en français", "controltips", realKeys.Value, ControlTipsFix.Apply);
            var bodyCams = Config.Bind("LethalCCTV", "BodyCamOnShipMonitor", true,
                "La vue du joueur suivi (OpenBodyCams) revient sur le grand écran du vaisseau ; la console de LethalCCTV garde ses propres vues des joueurs, avec le son (B-299, 14 nov.) ; LethalCCTV ne touche plus à la caméra du grand écran. Chez chaque joueur.");
            ApplyLate("Bodycams : vue du joueur suivi sur le grand écran ; console LethalCCTV avec ses vues des joueurs et le son", "cctvbodycams", bodyCams.Value, LethalCctvBodyCamsFix.Apply);
            var interiorRules = Config.Bind("Interieurs", "Rules", true,
                "Règles de Julien pour le tirage des intérieurs : intérieurs à thème seulement sur leurs lunes ; un seul intérieur à 35 % au plus ; lunes à thème gardées. Décidé chez l'hôte.");
            var interiorMax = Config.Bind("Interieurs", "MaxShareOneInterior", 0.35f,
                "Part maximale d'un seul intérieur sur une lune (0,35 = 35 %).");
            var interiorShare = Config.Bind("Interieurs", "ThemedMoonShare", 0.6f,
                "Part à partir de laquelle une lune est « à thème » (un intérieur y fait au moins 60 % des tirages) : gardée telle quelle. Remplace ThemedMoonWeight (lot 16).");
            // The default spans two lines; the description gives its format,
            // "Intérieur:lune,lune;Intérieur:lune".
            var interiorThemed = Config.Bind("Interieurs", "ThemedInteriors",
                "Carnival:Carnate,Cosmocos,Manuland;Greenhouse:Faith,Spine,Cosmocos;Atlantean Citadel:Kiri,Hyve,Atlantica,Berunah,Cosmocos,Thalasso,Junic,Roart",
                "Intérieurs à thème et leurs lunes (ailleurs, jamais) : « Intérieur:lune,lune;Intérieur:lune ».");
            var interiorVanilla = Config.Bind("Interieurs", "MinShareVanillaOnVanillaMoons", 0.40f,
                "Lunes du jeu de base : part minimale des intérieurs du jeu de base ensemble (0,40 = 40 % ; 0 = règle coupée). Julien, 12 nov.");
            // The default follows the format "nom=part:intérieur,…", with groups separated by
            // semicolons.
            var interiorGroups = Config.Bind("Interieurs", "LimitedGroups",
                "Mones=0.08:ArchivesDunFlow,AtticDunFlow,BackdoorsDunFlow,BasementDunFlow,EndlessHallDunFlow,HauntedHotelDunFlow,StairwellDunFlow,UnderwaterMinesDunFlow",
                "Groupes d'intérieurs limités ensemble sur chaque lune : « nom=part:intérieur,intérieur;… » (Mones Interiors : 8 % au plus ; Julien, 12 nov.).");
            // Bounded into 0.10..1: 0.05 is stored as 0.10, the default 0.35 is kept.
            InteriorRulesFix.MaxShare = Mathf.Clamp(interiorMax.Value, 0.10f, 1f);
            // Bounded into 0.36..1: a value of 0.3 is stored as 0.36, the default 0.6 is kept.
            InteriorRulesFix.ThemedMoonShare = Mathf.Clamp(interiorShare.Value, 0.36f, 1f);
            // Bounded into 0..1; 0 is the documented value that turns the vanilla floor off.
            InteriorRulesFix.VanillaFloor = Mathf.Clamp(interiorVanilla.Value, 0f, 1f);
            // Both lists are parsed here in Awake, before Start applies InteriorRulesFix.
            InteriorRulesFix.ParseThemed(interiorThemed.Value);
            InteriorRulesFix.ParseGroups(interiorGroups.Value);
            // Bound and read in one expression; stored before the queued interiors correction
            // runs.
            InteriorRulesFix.Equity = Config.Bind("Interieurs", "Equity", true,
                "Équité (Julien, 12 nov. : « Équité complète ») : sur les lunes ordinaires, les intérieurs ordinaires (ni groupe limité, ni jeu de base sur ses lunes) se partagent leur part en proportion de 1 / (nombre de lunes où ils sont permis) : un intérieur rare pèse plus sur ses lunes, chacun est vu à peu près aussi souvent au total. Les autres règles s'appliquent ensuite. Décidé chez l'hôte.").Value;
            // Queued after all InteriorRulesFix fields and parsed lists are set.
            ApplyLate("Intérieurs : règles de Julien (à thème sur leurs lunes, 35 % au plus, jeu de base 40 % sur ses lunes, Mones 8 %)", "interiors", interiorRules.Value, InteriorRulesFix.Apply);
            var animSoundSource = Config.Bind("Lot14", "AnimationSoundSourceFix", true,
                "Sons d'animation sans source (lampes des intérieurs de Beanie : 98 NullReferenceException sur Storage Complex) : source de l'objet branchée, ou son sauté s'il n'y en a aucune.");
            ApplyLate("Sons d'animation sans source : source branchée ou son sauté (lampes de Beanie)", "animsoundsource", animSoundSource.Value, AnimationSoundSourceFix.Apply);
            var cullFactoryLod = Config.Bind("Lot14", "CullFactoryLodOrderFix", true,
                "« SetLODs: Attempting to set LOD… » (Attic, Basement de Mones) : CullFactory remet les seuils de détail dans un ordre valide avant de les poser.");
            ApplyLate("CullFactory : niveaux de détail remis en ordre avant SetLODs (Mones)", "cullfactorylod", cullFactoryLod.Value, CullFactoryLodOrderFix.Apply);
            var syncedPropsNull = Config.Bind("Lot14", "SyncedPropsNullPrefabFix", true,
                "Objets synchronisés d'un intérieur sans modèle (Endless Hall de Mones) : retirés avant la pose, pour que les suivants soient posés. Chez l'hôte.");
            ApplyLate("Objets synchronisés sans modèle retirés avant la pose (Endless Hall)", "syncedpropsnull", syncedPropsNull.Value, SyncedPropsNullPrefabFix.Apply);
            var nestedItems = Config.Bind("Lot14", "SceneUnloadNestedItemsFix", true,
                "Décollage : dès que le vaisseau a quitté la lune (2 s avant qu'elle soit déchargée), les objets rangés dans un meuble ou un décor (meubles de Mones) en sont sortis sur place, pour être gardés comme les autres jusqu'à ce que l'hôte retire le butin (avant : détruits avec le meuble chez les joueurs, « Invalid Destroy »). Chez chaque joueur.");
            ApplyLate("Décollage : objets rangés dans un meuble gardés jusqu'au retrait du butin (Mones)", "nesteditems", nestedItems.Value, SceneUnloadNestedItemsFix.Apply);
            ApplyLate("Diagnostic : objet réseau posé avec des objets réseau imbriqués (Liminal House)", "nestedspawndiag", true, NestedSpawnDiagnostic.Apply);
            var flatConnector = Config.Bind("Lot14", "FlatConnectorException", true,
                "Raccords plats de Haunted Hotel (Mones : 7 « doorway », deux portes dos à dos, sans épaisseur) : la taille nulle est voulue et indispensable à la génération ; le message rouge de DunGen (« automatic bounds that are zero or negative in size ») devient une ligne d'information pour ces seuls raccords, toute autre pièce garde la ligne rouge. La taille n'est jamais modifiée. Chez chaque joueur.");
            ApplyLate("DunGen : raccords plats de Haunted Hotel (taille nulle voulue) en ligne d'information", "flatconnectors", flatConnector.Value, ThinTileBoundsFix.Apply);
            var cctvFloorSeed = Config.Bind("Lot17", "CctvFloorSeedFix", true,
                "LethalCCTV : une pièce dont le relevé du sol jouable ne trouve rien depuis ses portes (Backdoors : portes dans le vide, 14 m sous le sol) reçoit comme sol jouable le sol sous ses points de passage des monstres ; sinon aucune caméra n’y est possible. Hôte.");
            ApplyLate("LethalCCTV : sol jouable pris sous les points de passage", "cctvsol", cctvFloorSeed.Value, CctvFloorSeedFix.Apply);
            var cctvGiant = Config.Bind("Lot17", "GiantTileDuplicateFix", true,
                "LethalCCTV : une pièce géante (plus de 150 m, Backdoors : 1,3 km) compte comme plusieurs pièces pour ses caméras et ses coffres (sinon un seul de chaque dans tout l’intérieur et des coffres manquants). Hôte.");
            ApplyLate("LethalCCTV : pièce géante comptée comme plusieurs pièces", "cctvgeante", cctvGiant.Value, GiantTileDuplicateFix.Apply);
            var panelFix = Config.Bind("Lot17", "ImmersiveEntrancePanelFix", true,
                "ImmersiveEntrance : dans 8 intérieurs (Archives, Abandoned Foundry, Gray Apartments, Studio Floor, Sub Systems, Spelunkers Caverns, ACF Site), l’entrée intérieure est un simple panneau sans cadre ni battants : le panneau sert de cache-vue et des objets vides remplacent le cadre et les battants absents, pour que la porte « transparente » existe des deux côtés (avant : aucun portail, ni dedans ni dehors). Chez chaque joueur.");
            ApplyLate("ImmersiveEntrance : entrée intérieure en simple panneau (8 intérieurs)", "entreepanneau", panelFix.Value, ImmersiveEntrancePanelFix.Apply);
            var staleNodes = Config.Bind("Lot18", "StaleOutsideNodesFix", true,
                "Points de passage dehors : si la liste du jeu contient encore des points détruits de la lune précédente (le jeu ne regarde que le premier), elle est refaite (avant : un Masked à la Compagnie, 1 013 erreurs). Hôte.");
            ApplyLate("Points de passage dehors : listes périmées refaites", "noeudsdehors", staleNodes.Value, StaleOutsideNodesFix.Apply);
            var watcherCorps = Config.Bind("Lot18", "WatcherBodyFix", true,
                "Watcher (Diversity) : quand il tue, il attend aussi la partie « attrapable » du corps, qui arrive par le réseau chez les joueurs (avant : erreur chez chaque joueur, ni sang ni cri, corps resté attrapable). Chez chaque joueur.");
            ApplyLate("Watcher (Diversity) : corps porté quand il est complet", "watchercorps", watcherCorps.Value, WatcherBodyFix.Apply);
            var legDaySlot = Config.Bind("Lot18", "LegDaySlotFix", true,
                "LCLegDayMod : l'objet tenu est lu comme le fait le jeu v81 (ceinture = emplacement 50), au lieu de sortir de la liste des emplacements (avant : erreur à chaque image, ivre avec l'objet de la ceinture en main). Chez chaque joueur.");
            ApplyLate("LCLegDayMod : objet de la ceinture lu correctement", "legdayslot", legDaySlot.Value, LegDaySlotFix.Apply);
            var stickDiscard = Config.Bind("Lot18", "LegendaryStickDiscardFix", true,
                "PremiumScraps : le bâton légendaire lâché chez un autre joueur ne plante plus quand celui qui le tenait est déjà parti (même test que la pelle du jeu). Chez chaque joueur.");
            ApplyLate("PremiumScraps : bâton légendaire lâché sans erreur", "stickdiscard", stickDiscard.Value, LegendaryStickDiscardFix.Apply);
            var foxyDoor = Config.Bind("Lot18", "FoxyDoorDestroyFix", true,
                "NightmareFoxy : une porte enfoncée par Foxy n'est détruite que par l'hôte (qui la retire chez tous), plus par chaque joueur (avant : « Invalid Destroy » chez chaque joueur). Chez chaque joueur.");
            ApplyLate("NightmareFoxy : porte enfoncée retirée par l'hôte seulement", "foxyporte", foxyDoor.Value, FoxyDoorDestroyFix.Apply);
            var frailtySteam = Config.Bind("Lot18", "FrailtySteamFix", true,
                "Frailty : le gaz des vannes de vapeur (dégâts, aveuglement) s'arrête quand la vanne est réparée, comme la vapeur du jeu (avant : il continuait toute la journée à moins de 9 m). Chez chaque joueur.");
            ApplyLate("Frailty : plus de gaz près d'une vanne réparée", "frailtyvapeur", frailtySteam.Value, FrailtySteamFix.Apply);
            var brakenAnger = Config.Bind("Lot19", "BrakenAngerRpcFix", true,
                "Diversity (Bracken) : l'ordre de colère n'est plus redemandé au serveur par les joueurs qui ne possèdent pas le Bracken (l'hôte l'a déjà envoyé à tous) (avant : « Only the owner can invoke a ServerRpc » chez les joueurs quand on prend l'apparatus). Chez chaque joueur.");
            ApplyLate("Diversity : colère du Bracken envoyée une seule fois", "brakencolere", brakenAnger.Value, BrakenAngerRpcFix.Apply);
            var butlerForget = Config.Bind("Lot19", "ButlerForgetOutsideFix", true,
                "Butler : un joueur sorti du bâtiment est oublié tout de suite (avant : recherche autour de lui dehors pendant 12 s, « eliminated all possible nodes » chaque seconde).");
            ApplyLate("Butler : joueur passé de l'autre côté oublié", "butlerdehors", butlerForget.Value, ButlerForgetOutsideFix.Apply);
            var iconGone = Config.Bind("Lot19", "RuntimeIconsDestroyedFix", true,
                "RuntimeIcons : une photo prise sur un objet déjà détruit est ignorée et refaite à la prochaine apparition (avant : icône vide gardée toute la partie).");
            ApplyLate("RuntimeIcons : photo d'un objet détruit refaite", "iconedetruit", iconGone.Value, RuntimeIconsDestroyedFix.Apply);
            var fpvHidden = Config.Bind("Lot19", "FirstPersonHiddenBodyFix", true,
                "First-Person View : un corps caché volontairement (registre de visibilité de LegaFusionCore, ex. porté par un Démogorgon) n'est pas signalé comme une panne.");
            ApplyLate("First-Person View : corps caché volontairement pas signalé", "corpscache", fpvHidden.Value, FirstPersonHiddenBodyFix.Apply);
            var ambProbs = Config.Bind("Lot19", "AmbienceProbabilitiesFix", true,
                "Sons d'ambiance « de folie » : liste refaite à chaque changement de lune (avant : liste de la lune précédente, IndexOutOfRangeException).");
            ApplyLate("Sons d'ambiance : liste refaite en changeant de lune", "ambiancelune", ambProbs.Value, AmbienceProbabilitiesFix.Apply);
            var rouletteBet = Config.Bind("Lot20", "RouletteBetHudFix", true,
                "LethalCasino : la mise de la roulette s'affiche sans le fond noir disparu en v81 (avant : MissingFieldException loadingDarkenScreen à chaque mise ; remplace la réparation de Compat). Chez chaque joueur.");
            ApplyLate("Roulette : mise affichée sans le fond noir disparu", "roulettemise", rouletteBet.Value, RouletteBetHudFix.Apply);
            var menstalkerRoam = Config.Bind("Lot19", "MenstalkerRoamFix", true,
                "Menstalker : sa ronde en cours lui est rendue, pour qu'il puisse l'arrêter en repérant un joueur (avant : erreur dans DoAIInterval et pas de traque). Hôte.");
            ApplyLate("Menstalker : ronde arrêtée proprement en repérant un joueur", "menstalkerronde", menstalkerRoam.Value, MenstalkerRoamFix.Apply);
            var scanCollider = Config.Bind("Lot19", "ScanNodeColliderFix", true,
                "Objets de mods dont l'étiquette de scan n'a pas de boîte de collision (Lethámon Booster Pack) : boîte ajoutée comme dans le jeu (avant : « has no BoxCollider » de GoodItemScan, objet impossible à scanner). Chez chaque joueur.");
            ApplyLate("Étiquettes de scan sans boîte de collision complétées", "scanboite", scanCollider.Value, ScanNodeColliderFix.Apply);
            var reverbOff = Config.Bind("Lot19", "ReverbAudioDisabledFix", true,
                "Zones d'écho du jeu : un son de la zone n'est plus relancé quand sa source est éteinte (rien ne s'entendait ; avant : « Can not play a disabled audio source » à l'atterrissage). Chez chaque joueur.");
            ApplyLate("Zones d'écho : pas de son relancé sur une source éteinte", "echoeteint", reverbOff.Value, ReverbAudioDisabledFix.Apply);
            var enemyClip = Config.Bind("Lot19", "EnemyStateNullClipFix", true,
                "Monstres de mods dont un état demande un son sans en fournir : le son vide n'est plus demandé (rien ne s'entendait ; avant : « PlayOneShot was called with a null AudioClip »). Le monstre est nommé dans le log. Chez chaque joueur.");
            ApplyLate("Monstres : son d'état vide pas demandé", "etatsonvide", enemyClip.Value, EnemyStateNullClipFix.Apply);
            var stunClip = Config.Bind("Lot24", "StunPocketNullClipFix", true,
                "Sons d'étourdissement des monstres et de mise en poche des objets : un son que le monstre ou l'objet de mod ne fournit pas n'est pas demandé à Unity (avant : « PlayOneShot was called with a null AudioClip », B-257).");
            var mineshaftAnchor = Config.Bind("Lot24", "Y4NGZMineshaftAnchorFix", true,
                "Y4NGZ / LethalCCTV dans la Mineshaft : le bas de l'ascenseur compte comme porte intérieure, pour que les grottes soient jugées accessibles (console, coffres et caméras posés ; B-323).");
            ApplyLate("Bas de l'ascenseur de la Mineshaft comme porte intérieure (Y4NGZ)", "y4mine", mineshaftAnchor.Value, Y4NGZMineshaftAnchorFix.Apply);
            var dollVfx = Config.Bind("Lot24", "CreepyDollVfxFix", true,
                "Creepy Doll (Y4NGZ) : sa réparation visuelle ne remplace plus le matériau de son effet VFX (avant : « It is not allowed to set the material of a VFXRenderer », à chaque apparition).");
            ApplyLate("Effet VFX de la Creepy Doll gardé pendant sa réparation visuelle", "dollvfx", dollVfx.Value, CreepyDollVfxFix.Apply);
            var campagneWesley = Config.Bind("Lot24", "WesleyCampaignFix", true,
                "Campagne de Wesley's Moons avec LethalConstellations : une lune de Wesley verrouillée le reste tant qu'elle n'est pas débloquée (cassette, verrou JLL) ; une fois débloquée elle reste ouverte et visible dans son secteur, après un trajet, un rechargement ou une équipe virée (liste tenue par l'hôte, sauvegardée dans la partie, envoyée aux joueurs ; B-318).");
            ApplyLate("Campagne de Wesley : lunes verrouillées et débloquées gardées (LethalConstellations)", "wesleycampagne", campagneWesley.Value, WesleyCampagneFix.Apply);
            var goldSales = Config.Bind("Lot24", "GoldShopSalesFix", true,
                "Magasin avec LCGoldScrapMod : après l'ajout des objets d'or, les remises sont remises dans l'ordre du jeu (objets puis véhicules) au lieu d'être décalées d'une case (remise du Cruiser et des objets d'or fausses, index hors du tableau ; B-333).");
            ApplyLate("Remises du magasin dans l'ordre du jeu après LCGoldScrapMod", "goldsales", goldSales.Value, GoldShopSalesFix.Apply);
            var biosons = Config.Bind("Lot24", "BiodiversityHiddenSoundsFix", true,
                "Biodiversity : les sons rangés dans un paquet sans y être déclarés (ex. « ogoThump » de l'Ogopogo) sont chargés avant que le mod ferme le paquet ; sinon ils sont perdus (« FMOD error: File not found », B-309).");
            ApplyLate("Sons cachés des paquets de Biodiversity chargés avant leur fermeture", "biosons", biosons.Value, BiodiversitySonsCachesFix.Apply);
            var pltsons = Config.Bind("Lot24", "PoltergeistSoundsFix", true,
                "Y4NGZ Poltergeist : ses sons sont chargés à son apparition, pour que ses bruits de passage dans les murs partent au bon moment (avant : « son pas chargé », bruit en retard chez le joueur ; B-334).");
            ApplyLate("Sons du Poltergeist chargés à son apparition", "pltsons", pltsons.Value, PoltergeistSonsFix.Apply);
            var butlerSweep = Config.Bind("Lot24", "ButlerSweepFix", true,
                "Butler : la source « SweepingSFX » (sans son dans le jeu de base) n'est plus lancée quand il balaie (avertissement Unity « Only custom filters can be played ») ; les bruits de balai viennent de l'animation, rien d'audible ne change.");
            ApplyLate("Butler : source de balayage vide pas lancée", "butlerbalai", butlerSweep.Value, ButlerSweepFix.Apply);
            var quickDespawn = Config.Bind("Lot24", "QuickDespawnDiagnostic", true,
                "Diagnostic (ne change rien) : chez l'hôte, un objet réseau détruit moins de 1,5 s après sa création est écrit une fois par modèle, avec ce qui l'a détruit (rafales « DestroyObjectMessage » / « Deferred messages » chez le joueur).");
            ApplyLate("Diagnostic : objets réseau détruits juste après leur création", "despawnrapide", quickDespawn.Value, SpawnDespawnRapideDiag.Apply);
            var y4Cave = Config.Bind("Lot24", "Y4NGZCaveFloorFix", true,
                "Y4NGZ / LethalCCTV dans les grottes (Mineshaft, Spelunk) : emplacements reposés sur le sol réel et sol de roche plus haut accepté s'il est praticable (un dessus de meuble reste refusé) ; avant : presque tout refusé (« floor-contact-fail », B-323).");
            ApplyLate("Grottes : console et coffres de Y4NGZ posés sur le sol réel", "grottes", y4Cave.Value, Y4NGZCaveFloorFix.Apply);
            var giMonitor = Config.Bind("Lot24", "GIMonitorSyncFix", true,
                "GeneralImprovements : l'hôte envoie aux joueurs « écrans en plus » avec la même règle que celle du joueur ; avant, la disposition des écrans de l'hôte était refusée à chaque connexion (« host IS using more monitors but you ARE NOT », B-337).");
            ApplyLate("Écrans du vaisseau synchronisés chez le joueur (GeneralImprovements)", "giecrans", giMonitor.Value, GIEcransSyncFix.Apply);
            var crExplosion = Config.Bind("Lot24", "CodeRebirthExplosionDistanceFix", true,
                "CodeRebirth : la distance d'une explosion à une forme non convexe (ex. levier des portes du vaisseau) est mesurée sur sa boîte englobante ; avant, Unity refusait le calcul (« Physics.ClosestPoint can only be used with … a convex MeshCollider », B-251).");
            ApplyLate("Explosions de CodeRebirth : distance mesurée pour toutes les formes", "explodist", crExplosion.Value, CodeRebirthExplosionDistanceFix.Apply);
            var sousEmetteurs = Config.Bind("Lot24", "SubEmitterStopActionFix", true,
                "Particules : un sous-émetteur avec une action d'arrêt (que Unity n'exécute jamais) la reçoit à « aucune » après la génération et à l'atterrissage ; avant : « Sub-emitters may not use stop actions » à chaque émission (B-339). Les objets sont nommés dans le log.");
            ApplyLate("Sous-émetteurs de particules sans action d'arrêt", "sousemetteurs", sousEmetteurs.Value, SousEmetteursArretFix.Apply);
            var cctvSortie = Config.Bind("Lot24", "CctvNoPlacementOnQuitFix", true,
                "LethalCCTV : pas de nouvelle pose des coffres et de la console pendant qu'on quitte la partie ; avant, elle était relancée pendant l'arrêt du réseau (coffres recréés, console refusée, B-340).");
            ApplyLate("LethalCCTV : pas de pose pendant la sortie de partie", "cctvsortie", cctvSortie.Value, CctvPoseALaSortieFix.Apply);
            var spawnSol = Config.Bind("Lot24", "SpawnEnemyOffNavMeshFix", true,
                "Apparition d'un monstre (toutes sources, ex. Peepers) : un point hors du sol de navigation de ce monstre est reposé sur le sol le plus proche (10 m au plus) ; avant : agent pas créé, monstre immobile et rafales « Agent not on nav mesh » (B-341).");
            ApplyLate("Monstres posés sur le sol de navigation à l'apparition", "spawnsol", spawnSol.Value, SpawnEnemyOffNavMeshFix.Apply);
            var baboonRepos = Config.Bind("Lot24", "BaboonRestBeforeStartFix", true,
                "Baboon Hawk mis au repos dès son apparition : l'animateur est cherché comme au démarrage du monstre, au lieu d'une erreur chez le joueur et d'un repos perdu (B-241).");
            ApplyLate("Baboon Hawk : repos reçu avant le démarrage", "baboonrepos", baboonRepos.Value, BaboonRestBeforeStartFix.Apply);
            var renardLangue = Config.Bind("Lot24", "FoxTongueAudioFix", true,
                "Renard (Kidnapper Fox) : la langue est allumée au moment de son bruit de traction (le jeu ne l'allumait qu'après : son jamais joué), et le son de tir absent du jeu n'est pas demandé (B-342).");
            ApplyLate("Renard : bruit de la langue", "renardlangue", renardLangue.Value, FoxTongueAudioFix.Apply);
            var reveilVide = Config.Bind("Lot24", "PlayOnAwakeEmptySourceFix", true,
                "Meubles posés (ex. boîte à musique de l'intérieur Attic) : une source de son sans son réglée pour jouer à la pose n'est plus lancée, si rien dans le meuble ne peut lui donner un son ; avant : « Only custom filters can be played » (B-344).");
            ApplyLate("Sources sans son lancées à la pose", "reveilvide", reveilVide.Value, PlayOnAwakeEmptySourceFix.Apply);
            var larmeLune = Config.Bind("Lot24", "MoonTearWithoutMoonFix", true,
                "Météo Majora (LegendWeathers) : une larme de lune qui touche le sol après le départ de la lune n'essaie plus de créer son effet d'impact ni son explosion (plus de lune, plus de sol) ; avant : NullReferenceException dans EnableFallingEffects (B-348).");
            ApplyLate("Larme de lune arrivée après le départ de la lune", "larmelune", larmeLune.Value, MoonTearWithoutMoonFix.Apply);
            var cadeauSon = Config.Bind("Lot24", "GiftBoxOpenAudioFix", true,
                "Boîtes cadeaux des mods (paquet de cartes de Lethal Trading Cards) sans son d'ouverture : elles prennent celui de la boîte cadeau du jeu juste avant l'ouverture ; avant : « PlayOneShot was called with a null AudioClip » et aucun son (B-349).");
            ApplyLate("Boîte cadeau sans son d'ouverture", "cadeauson", cadeauSon.Value, GiftBoxOpenAudioFix.Apply);
            var copieAgent = Config.Bind("Lot24", "ScrapDisplayAgentFix", true,
                "Fenêtre « nouvel objet trouvé » : la copie de l'objet ramassé naît sans son agent de déplacement (chat de NeedyCats) ; avant : « Failed to create agent because it is not close enough to the NavMesh » chez chaque joueur à chaque ramassage (B-350).");
            ApplyLate("Fenêtre « nouvel objet trouvé » sans agent de déplacement", "copieagent", copieAgent.Value, ScrapDisplayAgentFix.Apply);
            var mistressTp = Config.Bind("Lot24", "MistressTeleportFix", true,
                "Mistress (CodeRebirth) : si ses 10 points de téléportation tombent hors du sol de navigation, recherche élargie autour de sa cible, sinon nouvel essai dans 2 s ; avant : « Could not find a good teleport position » à chaque image (877 lignes en 15 s), B-352. Hôte.");
            ApplyLate("Mistress : téléportation cherchée plus largement", "mistresstp", mistressTp.Value, MistressTeleportFix.Apply);
            var crivide = Config.Bind("Lot24", "HitVoiceNullClipFix", true,
                "Monstre touché qui a un son de corps mais pas de cri (Hoarder Bug…) : le son du corps est joué, le cri absent n'est plus demandé ; avant : « PlayOneShot was called with a null AudioClip » à chaque coup (B-356).");
            ApplyLate("Coup sur un monstre sans cri", "crivide", crivide.Value, HitVoiceNullClipFix.Apply);
            var oiseauBruit = Config.Bind("Lot24", "DespawnedBirdNoiseFix", true,
                "Oiseau Doublewing déjà retiré du réseau (départ du vaisseau) : il n'écoute plus les bruits ; avant : alerte envoyée au serveur pour un oiseau disparu, « sent RPC while not spawned » chez le joueur et « Deferred messages » chez l'hôte (B-357).");
            ApplyLate("Oiseau retiré du réseau sourd aux bruits", "oiseaubruit", oiseauBruit.Value, DespawnedBirdNoiseFix.Apply);
            var meteoTard = Config.Bind("Lot24", "ProgressingWeatherLateEffectFix", true,
                "Météo progressive (WeatherTweaks) : un effet reçu après le changement local de la météo du niveau s'applique au lieu de lever « Sequence contains no matching element » chez le joueur (B-360).");
            ApplyLate("Effet de météo progressive reçu en retard", "meteotard", meteoTard.Value, ProgressingWeatherLateEffectFix.Apply);
            var envoiPosition = Config.Bind("Lot24", "ClientCommitServerAuthorityFix", true,
                "Un joueur qui n'est pas l'hôte n'envoie plus la position d'un objet dont la position est décidée par le serveur (chat de NeedyCats lâché) ; avant : « Server authoritative NetworkTransform can only be updated by the server! » 3 ou 4 fois à chaque lâcher (B-355).");
            ApplyLate("Position décidée par le serveur pas envoyée par un joueur", "envoiposition", envoiPosition.Value, ClientCommitServerAuthorityFix.Apply);
            // The toggle was bound much earlier; only the position of this call decides when, in
            // Start, the correction is applied.
            ApplyLate("Sons vides d'étourdissement et de poche pas demandés", "stunpochevide", stunClip.Value, StunPocketNullClipFix.Apply);
            var fireExitSlot = Config.Bind("Lot19", "MissingFireExitSlotFix", true,
                "Intérieurs : si le plan généré n'a plus aucun emplacement de sortie de secours (toutes les ouvertures de porte de secours reliées à d'autres pièces, ex. Mineshaft), une porte de secours est reposée sur une ouverture libre du même type. Chez chaque joueur (même résultat partout).");
            ApplyLate("Sortie de secours reposée quand le plan n'en a plus aucun emplacement", "sortiemanquante", fireExitSlot.Value, MissingFireExitSlotFix.Apply);
            var consoleCosmetics = Config.Bind("Lot19", "CctvFocusCosmeticsFix", true,
                "Console LethalCCTV : les cosmétiques du joueur assis ne sont plus dessinés devant l'écran pendant la vue de la console ; remis à la sortie. Chez chaque joueur, pour lui seul.");
            ApplyLate("Console LethalCCTV : cosmétiques cachés pendant la vue de la console", "consolecosm", consoleCosmetics.Value, CctvFocusCosmeticsFix.Apply);
            var constellationsCurrent = Config.Bind("Lot19", "LethalConstellationsCurrentFix", true,
                "LethalConstellations : au chargement d'une partie, l'hôte prend son secteur sauvegardé (avant : vide jusqu'au premier vol, « Attempting to sync blank currentConstellation »). Hôte seulement.");
            ApplyLate("LethalConstellations : secteur sauvegardé posé chez l'hôte au chargement", "secteurcharge", constellationsCurrent.Value, LethalConstellationsCurrentFix.Apply);
            var transportQueue = Config.Bind("Lot19", "TransportQueueSizeFix", true,
                "LAN : réserve d'envoi du transport portée de 128 à 1 024 paquets (avant : « Failed to send Pong message » quand l'équipe est virée et que tous les objets disparaissent d'un coup).");
            ApplyLate("Transport LAN : réserve d'envoi agrandie", "filereseau", transportQueue.Value, TransportQueueSizeFix.Apply);
            var needyCatsAgent = Config.Bind("Lot19", "NeedyCatsAgentEnableFix", true,
                "NeedyCats : le marcheur du chat n'est rallumé que s'il y a un sol de navigation sous lui (avant : « Failed to create agent because it is not close enough to the NavMesh », Compagnie, lune qui se décharge). Chez chaque joueur.");
            ApplyLate("NeedyCats : marcheur rallumé seulement sur un sol de navigation", "chatmarcheur", needyCatsAgent.Value, NeedyCatsAgentEnableFix.Apply);
            var dawnlibPlaceableFix = Config.Bind("Lot14", "DawnPlaceableNoParentFix", true,
                "DawnLib : un décor d'intérieur portant le composant des meubles du vaisseau sans son parent (« PlacementCollider » de Liminal House) n'est pas suivi comme un meuble du vaisseau (avant : « Parent object is null for object: PlacementCollider »). Chez chaque joueur.");
            ApplyLate("DawnLib : décor d'intérieur pris pour un meuble du vaisseau ignoré (Liminal House)", "dawnplaceable", dawnlibPlaceableFix.Value, DawnPlaceableNoParentFix.Apply);
            var nestedPropsFix = Config.Bind("Lot14", "NestedPropNetworkObjectFix", true,
                "Meubles avec une porte ou un interrupteur ayant son propre objet réseau imbriqué (lit-armoire de Liminal House) : cet objet réseau en trop est retiré du modèle, la porte utilise celui du meuble et se synchronise entre les joueurs (avant : porte jamais posée sur le réseau, ouvertures vues seulement par celui qui ouvre, et « Spawning NetworkObjects with nested NetworkObjects… » chez l'hôte). Chez chaque joueur, au démarrage de la partie.");
            ApplyLate("Objets réseau imbriqués des meubles : portes rattachées à l'objet réseau du meuble (Liminal House)", "nestedprops", nestedPropsFix.Value, NestedPropNetworkObjectFix.Apply);
            var remnantsNodes = Config.Bind("Lot14", "RemnantsNoAINodesGuard", true,
                "Remnants : si l'intérieur n'a aucun point de passage des monstres (génération ratée), ses objets ne sont pas posés ce jour-là et l'atterrissage se termine (avant : « IndexOutOfRangeException » et vaisseau jamais posé). Chez l'hôte.");
            ApplyLate("Remnants : pas d'objets sans point de passage, l'atterrissage continue", "remnantsnodes", remnantsNodes.Value, RemnantsNoAINodesGuard.Apply);
            var needyCatsFix = Config.Bind("Lot14", "NeedyCatsOffNavMeshFix", true,
                "NeedyCats : un chat posé loin de tout sol de navigation (tiroir ou étagère trop haut, toit) reste sur place jusqu'à ce qu'on le prenne, sans demander de chemin impossible (avant : « \"SetDestination\" can only be called on an active agent that has been placed on a NavMesh » toutes les quelques secondes). Chez l'hôte.");
            ApplyLate("NeedyCats : chat loin du sol de navigation laissé sur place, sans demande de chemin impossible", "needycats", needyCatsFix.Value, NeedyCatsOffNavMeshFix.Apply);
            var shelfItemFix = Config.Bind("Lot14", "ShelfItemParentFix", true,
                "Étagères qui s'animent à leur pose (Mones Interiors, Backdoors) : chez l'hôte, un objet posé sur un emplacement d'étagère que l'animation a déplacé avant la vérification du jeu y est remis, et le jeu le range dans l'étagère comme chez les joueurs (avant : pas rangé chez l'hôte, tombé 40 à 95 cm plus bas que chez les joueurs). Chez l'hôte.");
            ApplyLate("Étagères : objets remis sur leur emplacement de meuble avant d'y être rangés (hôte, Mones)", "shelfitems", shelfItemFix.Value, ShelfItemParentFix.Apply);
            var arachnoFix = Config.Bind("Lot14", "SpiderLocalCocoonFix", true,
                "Araignées avec Arachnophilia (faux corps du nid créés dans chaque jeu séparément) : sans corps tenu dans ce jeu, rien à emballer ni à suspendre ; corps lâché pendant l'emballage : emballage annulé proprement (avant, chez les joueurs : « Tried to wrap body but it could not be found », « Held body was null, couldn't hang up », NullReferenceException, et l'araignée restait « en train d'emballer » sans plus blesser ce joueur). Chez chaque joueur.");
            ApplyLate("Araignées : faux corps d'Arachnophilia emballés et suspendus sans erreur chez chacun", "spidercocoons", arachnoFix.Value, SpiderLocalCocoonFix.Apply);
            var lunarBonusFix = Config.Bind("Lot15", "LunarConfigEnemyBonusFix", true,
                "LunarConfig : les règles d'intérieur et de météo que les mods donnent à leurs monstres (ex. C.L.A.R.A plus présente dans la mine, Monarch jamais sous la pluie) sont rendues après que LunarConfig a posé ses listes par lune ; la liste par lune de l'équilibrage reste la base (avant : ces règles disparaissaient). Chez l'hôte (c'est lui qui fait naître les monstres) et chez chacun.");
            ApplyLate("LunarConfig : bonus d'intérieur et de météo des monstres rendus", "lunarbonus", lunarBonusFix.Value, LunarConfigEnemyBonusFix.Apply);
            var terminalRadarFix = Config.Bind("Lot15", "TerminalRadarRegistrationFix", true,
                "TwoRadarMaps : l'écran radar qu'il ajoute au terminal est enregistré auprès du réseau, en dernier dans la liste du terminal, avec le même numéro chez tous ; ses messages (cible de la carte du terminal, envoyée à chaque joueur qui arrive) arrivent (avant : « … while not spawned », « Deferred messages … key 0 », messages perdus). Chez chaque joueur.");
            ApplyLate("Terminal : écran radar de TwoRadarMaps enregistré auprès du réseau", "terminalradar", terminalRadarFix.Value, TerminalRadarRegistrationFix.Apply);
            var playerLoadedFix = Config.Bind("Lot15", "PlayerLoadedDeferFix", true,
                "Arrivée d'un joueur : son « chargement fini » (PlayerLoadedServerRpc), que le jeu envoie avant que la partie soit posée chez lui, est gardé et envoyé dès qu'elle l'est (avant : envoyé vers l'objet réseau n° 0 et perdu, « … while not spawned », « Deferred messages … key 0 »). Chez chaque joueur.");
            ApplyLate("Arrivée : « chargement fini » envoyé quand la partie est posée", "playerloaded", playerLoadedFix.Value, PlayerLoadedDeferFix.Apply);
            var immersiveDeepFix = Config.Bind("Lot15", "ImmersiveEntranceDeepFrameFix", true,
                "ImmersiveEntrance : si le cadre de la porte d'entrée n'est pas au premier niveau (Liminal House : rangé sous la porte de droite), il est cherché jusqu'à 3 niveaux plus bas, seulement dans l'entrée ou son conteneur de portes ; la porte immersive est alors posée côté intérieur aussi (avant : « missing DoorFrame »). Chez chaque joueur.");
            ApplyLate("ImmersiveEntrance : cadre de porte cherché plus bas (Liminal House)", "deepframe", immersiveDeepFix.Value, ImmersiveEntranceDeepFrameFix.Apply);
            var arachnoFakeBodyFix = Config.Bind("Lot15", "ArachnophiliaRealBodyGuard", true,
                "Arachnophilia : avant de créer un faux corps pour décorer le nid, l'araignée doit ne tenir aucun corps et ne pas chasser (avant : un vrai corps pris pendant sa pause de 3 s pouvait être remplacé par le faux, rester dans sa gueule chez un joueur, avec « Only the owner can invoke a ServerRpc… »). Chez chaque joueur.");
            ApplyLate("Araignées (Arachnophilia) : faux corps seulement quand l'araignée est libre", "arachnobody", arachnoFakeBodyFix.Value, ArachnophiliaRealBodyGuard.Apply);
            var dawnLeverFix = Config.Bind("Lot16", "DawnLeverUnlockGuard", true,
                "DawnLib : à la mise en file d'une lune de mod, le levier n'est rendu qu'une fois la lune notée dans ce jeu (fin de son préchargement) ; avant : au début d'une partie ou à l'arrivée d'un joueur, la routine partait trop tôt et plantait (NullReferenceException dans DawnMoonNetworker.UnlockLever). Chez chaque joueur.");
            ApplyLate("DawnLib : levier rendu une fois la lune notée (UnlockLever)", "dawnlever", dawnLeverFix.Value, DawnLeverUnlockGuard.Apply);
            var kinematicFix = Config.Bind("Lot16", "KinematicVelocityGuard", true,
                "Corps des joueurs : à la mort et quand un monstre tient le corps, la vitesse n'est donnée qu'aux pièces mobiles du corps (le point de scan et le membre accroché sont figés ; avant : avertissement d'Unity « Setting linear/angular velocity of a kinematic body » à chaque mort). Rien ne change en jeu. Chez chaque joueur.");
            ApplyLate("Corps : pas de vitesse donnée aux pièces figées", "kinematicvel", kinematicFix.Value, KinematicVelocityGuard.Apply);
            var boombaFix = Config.Bind("Lot17", "BoombaMonsters", true,
                "Les Boombas (LethalThingsReloaded) se déclenchent aussi quand un monstre marche dessus, selon le réglage de FairAI (BoombaAllMobs). Chez l'hôte.");
            ApplyLate("Boombas déclenchées par les monstres (FairAI ne trouve plus LethalThings)", "boombamonsters", boombaFix.Value, BoombaMonstersFix.Apply);
            var lpInactifFix = Config.Bind("Lot17", "LethalPerformanceInactiveSearch", true,
                "Quand un mod cherche des objets en incluant les inactifs, Unity fait la vraie recherche au lieu de la liste « objets réseau » de LethalPerformance (objets de scène compris). Chez chacun.");
            ApplyLate("LethalPerformance : recherches avec objets inactifs laissées à Unity", "lpinactive", lpInactifFix.Value, LethalPerformanceInactiveSearchFix.Apply);
            var choirShutdownFix = Config.Bind("Lot17", "ChoirSnapshotShutdown", true,
                "Crooked Choir : pas d'envoi de sa liste quand le réseau s'arrête (erreur quand l'hôte quitte avec des joueurs).");
            ApplyLate("Crooked Choir : rien envoyé pendant l'arrêt du réseau", "choirshutdown", choirShutdownFix.Value, ChoirSnapshotShutdownFix.Apply);
            var kickJoinFix = Config.Bind("Lot17", "KickedWhileJoiningToMenu", true,
                "Joueur coupé par l'hôte pendant son arrivée, partie déjà chargée : retour au menu au lieu de rester dans le brouillard. Chez le joueur.");
            // Immediate: applies during Awake even though it sits among late calls.
            Apply("Coupé pendant l'arrivée : retour au menu (plus de brouillard)", "kickjoin", kickJoinFix.Value, KickedWhileJoiningFix.Apply);
            var diversityFxFix = Config.Bind("Lot17", "DiversityResubscribe", true,
                "Diversity : après une session coupée pendant l arrivée, son inscription restée aux effets d écran est retirée (sinon effets effacés et erreur à chaque image). Chez chacun.");
            ApplyLate("Diversity : une seule inscription aux effets d écran", "diversityfx", diversityFxFix.Value, DiversityPostProcessResubscribeFix.Apply);
            var staleCountFix = Config.Bind("Lot17", "StaleConnectedPlayers", true,
                "Hôte : un joueur parti avant d être accepté est décompté (sinon la lune suivante l attend pour toujours). Chez l hôte.");
            ApplyLate("Arrivées : joueur parti avant d être accepté décompté", "stalecount", staleCountFix.Value, StaleConnectedPlayersFix.Apply);
            var enemyPrefabType = Config.Bind("Lot17", "EnemyPrefabTypeFix", true,
                "Un modèle de monstre qui porte une fiche périmée du même nom reçoit la fiche enregistrée par le mod, avant le recensement de DawnLib (Soul Devourer). Chez chacun.");
            ApplyLate("Monstres : fiche du modèle = fiche enregistrée par le mod (Soul Devourer)", "enemyprefabtype", enemyPrefabType.Value, EnemyPrefabTypeFix.Apply);
            var meltdownFogFix = Config.Bind("Lot17", "MeltdownFog", true,
                "FacilityMeltdown : le brouillard de l'explosion (sur un enfant du modèle) est trouvé et grossit avec elle. Chez chacun.");
            ApplyLate("FacilityMeltdown : brouillard de l'explosion trouvé", "meltdownfog", meltdownFogFix.Value, MeltdownFogFix.Apply);
            var dawnStateJoinFix = Config.Bind("Lot17", "DawnBundleStateWaitPlayer", true,
                "DawnLib : un joueur qui arrive attend d'avoir son personnage avant d'annoncer l'état du préchargement de la lune (sinon « Value cannot be null » chez tous). Chez chacun.");
            ApplyLate("DawnLib : état du préchargement envoyé une fois le personnage reçu", "dawnbundlestate", dawnStateJoinFix.Value, DawnBundleStateWaitPlayerFix.Apply);
            var floodlightReconnectFix = Config.Bind("Lot17", "ScienceBirdFloodlightFlag", true,
                "ScienceBirdTweaks : après un retour au menu ou une reconnexion, le nouveau vaisseau reçoit lui aussi le contrôleur des projecteurs (sinon les pannes de courant ne règlent plus les projecteurs). Chez chacun.");
            ApplyLate("ScienceBirdTweaks : contrôleur des projecteurs remis après reconnexion", "sbfloodlight", floodlightReconnectFix.Value, ScienceBirdFloodlightFlagFix.Apply);
            var sceneProbe = Config.Bind("Lot17", "ScenePrefabRegistrationDiag", true,
                "Diagnostic : écrit dans le log quel mod enregistre comme modèle réseau un objet posé dans une scène (il sera détruit et laissera une entrée vide). Ne change rien. Chez chacun.");
            // Also immediate, so it patches before any late correction runs.
            Apply("Modèles réseau : diagnostic des objets de scène enregistrés", "sceneprefabdiag", sceneProbe.Value, ScenePrefabRegistrationDiag.Apply);
            var dawnSaveFix = Config.Bind("Lot17", "DawnSaveMainThread", true,
                "DawnLib : les fichiers de données (ex. ContractLCSaveFileN) sont mis en texte sur le fil principal, là où les mods écrivent (sinon « Collection was modified » et fichier vidé) ; le fichier n'est ouvert qu'une fois le texte prêt. Chez chacun.");
            ApplyLate("DawnLib : sauvegarde des fichiers de données sans lecture pendant une écriture", "dawnsavemain", dawnSaveFix.Value, DawnSaveMainThreadFix.Apply);
            var wgSell = Config.Bind("Lot17", "WaterGunScrapTrack", true,
                "Butin posé par WaterGunLib (meubles de Haunted Hotel) : signalé au compteur de Buttery Fixes, sinon l'écran de fin affiche un total trop bas (« Vanilla is tracking more scrap »). Chez chacun.");
            ApplyLate("WaterGunLib : butin des meubles compté par Buttery Fixes", "watergunscrap", wgSell.Value, WaterGunScrapTrackFix.Apply);
            var lguSell = Config.Bind("Lot17", "LguScrapTrack", true,
                "Échantillons de monstres et objets de contrat de LategameUpgrades : leur prix est fixé hors de la synchronisation du jeu ; ils sont ajoutés au compteur de Buttery Fixes (sinon « Vanilla is tracking more scrap than we are » et total de fin trop bas).");
            ApplyLate("LategameUpgrades : échantillons et objets de contrat comptés par Buttery Fixes", "lguscrap", lguSell.Value, LguScrapTrackFix.Apply);
            var lodDup = Config.Bind("Lot17", "LodGroupDuplicates", true,
                "Modèles d'intérieur (Supermarket, Stairwell…) : une pièce rangée dans deux groupes de niveau de détail ne reste que dans le plus proche (sinon « registered with more than one LODGroup » des milliers de fois). Chez chacun.");
            ApplyLate("Modèles d'intérieur : pièces rangées dans deux groupes de niveau de détail", "lodgroupdup", lodDup.Value, LodGroupDuplicateFix.Apply);
            var neonSubSys = Config.Bind("Lot17", "NeonLightSounds", true,
                "Néons de l'intérieur Sub Systems livrés sans son : ils reçoivent les sons du néon du jeu (allumage, extinction), sinon « PlayOneShot was called with a null AudioClip » une centaine de fois par visite. Chez chacun.");
            ApplyLate("Sub Systems : sons des néons", "neonsound", neonSubSys.Value, NeonLightSoundFix.Apply);
            var jllCochon = Config.Bind("Lot17", "JllRandomizedEventOffline", true,
                "Événement au hasard de JLL rangé dans un objet jamais inscrit sur le réseau (cochons de Slaughterhouse : « PigDeathTrigger ») : le tirage se fait sur place, le même chez tous, au lieu d'un message perdu (pentagramme jamais joué).");
            ApplyLate("JLL : tirage au hasard d'un objet absent du réseau", "jllroll", jllCochon.Value, JllRandomizedEventOfflineFix.Apply);
            var baboonGroup = Config.Bind("Lot17", "BaboonGroupLeaderDestroyed", true,
                "Baboon Hawks : un monstre détruit (ex. cadavre mangé par SCP-323-1) quitte son groupe par la fonction du jeu ; sinon le groupe garde un chef détruit et DoAIInterval plante à chaque tour.");
            ApplyLate("Baboon Hawks : chef de groupe détruit", "baboongroup", baboonGroup.Value, BaboonGroupDestroyedFix.Apply);
            var navStop = Config.Bind("Lot17", "DeadSmartNavigatorStop", true,
                "Monstres qui se déplacent avec le navigateur de DawnLib (ex. SCP-323-1) : à la mort, leur recherche de chemin s'arrête ; sinon elle continue et appelle SetDestination sur l'agent éteint.");
            ApplyLate("DawnLib : recherche de chemin arrêtée à la mort", "deadnav", navStop.Value, DeadSmartNavigatorFix.Apply);
            var outSpawn = Config.Bind("Lot17", "OutsideSpawnOnNavMesh", true,
                "Apparitions dehors (jour et nuit) : si le jeu garde un point hors du sol de navigation (aucun sol trouvé autour du nœud), le monstre naît sur le sol le plus proche ou sur un autre point ; sinon « Failed to create agent » et monstre immobile.");
            ApplyLate("Apparitions dehors sur le sol de navigation", "outspawn", outSpawn.Value, OutsideSpawnOffNavMeshFix.Apply);
            var dawnKey = Config.Bind("Lot17", "DawnLibDuplicateKeys", true,
                "DawnLib : deux objets, monstres ou meubles différents au même nom (ex. copie butin d un objet du magasin par LethalLib) reçoivent chacun leur propre clé ; sinon le second partage la fiche du premier et revient comme lui au chargement de la partie.");
            ApplyLate("DawnLib : une clé par objet, monstre ou meuble", "dawnkeys", dawnKey.Value, DawnDuplicateKeyFix.Apply);
            var tileName = Config.Bind("Lot17", "TileCloneName", true,
                "Salles créées en tâche de fond par LethalPerformance : elles reprennent le nom du jeu de base « X(Clone) » (Unity les nomme « X (Clone) ») ; sinon Mask Fixes ne trouve pas la salle de départ de la Mineshaft.");
            ApplyLate("Nom des salles comme dans le jeu de base", "tilename", tileName.Value, TileCloneNameFix.Apply);
            var teleTrap = Config.Bind("Lot17", "TeleporterTrapGoneEnemy", true,
                "Piège téléporteur de LethalThings : annule la téléportation d'un monstre mort ou retiré pendant la charge (NullReferenceException TeleportEnemy).");
            ApplyLate("Piège téléporteur : monstre mort ou retiré pendant la charge", "teletrap", teleTrap.Value, TeleporterTrapGoneEnemyFix.Apply);
            var rgPlace = Config.Bind("Lot17", "RollingGiantPlace", true,
                "Rolling Giant apparu de l'autre côté que sa fiche (bouche d'aération, Starlancer AI Fix) : rangé du côté où il est vraiment (avant : 'eliminated all possible nodes' chaque seconde).");
            ApplyLate("Rolling Giant rangé du côté où il apparaît", "rgplace", rgPlace.Value, RollingGiantPlaceFix.Apply);
            var despAnim = Config.Bind("Lot17", "DespawnAnimatorStop", true,
                "Objet réseau retiré et détruit (monstres au départ du vaisseau) : ses animations sont arrêtées avant la destruction en fin d'image (avant : 'Can not play a disabled audio source', son d'animation du Puffer).");
            ApplyLate("Animations arrêtées à la destruction d'un objet réseau", "despanim", despAnim.Value, DespawnAnimatorStopFix.Apply);
            ApplyLate("Diagnostic : sol de navigation qui bouge", "navsurfdiag", true, NavSurfaceMoveDiagnostic.Apply);
            var unsprFix = Config.Bind("Lot17", "UnspawnedRpc", true,
                "Message réseau d un composant pas encore apparu : pas envoyé s il ne peut arriver nulle part (objet 0), ou envoyé avec le bon numéro si Netcode avait sauté ce composant éteint (portes d ascenseur de Slaughterhouse).");
            // The same toggle gates this correction and the "unsprpc" one queued a few lines
            // below, with a different correction in between.
            ApplyLate("Portes animées déclenchées avant leur apparition réseau", "animunsp", unsprFix.Value, AnimatedTriggerUnspawnedFix.Apply);
            var snowFix = Config.Bind("Lot17", "SnowTerrainRestore", true,
                "Neige de LethalElements : terrain remis comme à l atterrissage quand une neige finit ou commence, pour qu une 2e neige le même jour le retrouve (avant : No ground objects to render snow on!, Blizzard puis Snowfall sur Vow).");
            ApplyLate("Neige : terrain remis entre deux neiges du même jour", "snowterrain", snowFix.Value, SnowTerrainRestoreFix.Apply);
            ApplyLate("Messages réseau des composants pas encore apparus", "unsprpc", unsprFix.Value, UnspawnedRpcFix.Apply);
            ApplyLate("Diagnostic : point le plus proche sur une forme non convexe", "closestdiag", true, ClosestPointDiagnostic.Apply);
            var ogoFix = Config.Bind("Lot17", "OgopogoAgentOff", true,
                "Éteint l agent de déplacement inutilisé de l Ogopogo (Biodiversity), sinon Failed to create agent à chaque mouvement d ascenseur.");
            ApplyLate("Agent de déplacement de l Ogopogo éteint (monstre d eau)", "ogoagent", ogoFix.Value, WaterOnlyAgentFix.Apply);
            var spawnAtPosFix = Config.Bind("Lot17", "NetcodeSpawnAtPosition", true,
                "Chez le joueur, un objet réseau (monstre) est créé directement à sa place au lieu d'être créé à la position de son modèle puis déplacé : son agent de déplacement trouve le maillage (sinon « Failed to create agent because it is not close enough to the NavMesh »).");
            ApplyLate("Netcode : objets réseau créés directement à leur place", "spawnpos", spawnAtPosFix.Value, NetcodeSpawnAtPositionFix.Apply);
            var nextFrameKeepFix = Config.Bind("Lot17", "DeferredNextFrameKeep", true,
                "Messages réseau « pour l'image suivante » (CodeRebirth : valeur et chute des objets créés) gardés pendant un gel de plus d'1 s au lieu d'être jetés avant l'image suivante (« Deferred messages … OnNextFrame … not received »).");
            ApplyLate("Netcode : messages de l'image suivante gardés pendant un gel", "nextframe", nextFrameKeepFix.Value, DeferredNextFrameKeepFix.Apply);
            var stashReserve = Config.Bind("Lot17", "StashAuthoredReserve", true,
                "Coffres de la Compagnie (LethalCCTV) : si un emplacement validé est refusé à la pose (objet posé au hasard dessus), les autres emplacements compatibles sont essayés avant le placement automatique.");
            ApplyLate("LethalCCTV : emplacements de coffres en réserve", "stashreserve", stashReserve.Value, StashAuthoredReserveFix.Apply);
            var oneShotNoClipFix = Config.Bind("Lot17", "AnimationOneShotNoClip", true,
                "Son ponctuel d’animation que l’intérieur n’a jamais fourni (ventilateurs d’ACF à l’arrêt : « son d’arrêt » vide, puis coupure du ventilateur) : rien n’est joué, comme prévu par l’intérieur, au lieu de « PlayOneShot was called with a null AudioClip ». Seulement si l’objet ne fait pas de bruit audible pour les monstres. Chez chacun.");
            ApplyLate("Sons ponctuels d’animation sans fichier : rien joué", "oneshotnoclip", oneShotNoClipFix.Value, AnimationOneShotNoClipFix.Apply);
            var animSoundDonorFix = Config.Bind("Lot17", "AnimationSoundDonor", true,
                "Objet d’intérieur qui reprend une animation du jeu sans aucun de ses sons (lampes suspendues de Storage Complex : animation « HangingLight » sans allumage, extinction ni grésillement) : reçoit les sons du modèle du jeu à la même animation, avant chaque génération. Chez chacun.");
            ApplyLate("Sons d’animation absents repris du modèle du jeu", "animdonor", animSoundDonorFix.Value, AnimationSoundDonorFix.Apply);
            var yplayDestroyedFix = Config.Bind("Lot17", "YPlayDestroyedBoombox", true,
                "YPlay Boombox : une boombox détruite (laissée sur une lune, vendue…) est retirée de la liste de YPlay ; sinon, à chaque arrivée d’un joueur, YPlay lui envoie encore ses réglages (DiFFoZTweaks « Failed to log unspawned RPC send »). Chez chacun.");
            ApplyLate("YPlay Boombox : boomboxes détruites retirées de sa liste", "yplaydestroyed", yplayDestroyedFix.Value, YPlayDestroyedControllerFix.Apply);
            var scp1507Fix = Config.Bind("Lot17", "Scp1507EarlyAnimation", true,
                "SCP-1507 : le sens de danse d’un flamant né du flamant alpha était envoyé avant que le flamant existe sur le réseau (message perdu, DiFFoZTweaks « sent RPC while not spawned ») ; il est gardé puis envoyé dès l’enregistrement du flamant. Chez l’hôte.");
            ApplyLate("SCP-1507 : animation d’un flamant envoyée après son enregistrement", "scp1507anim", scp1507Fix.Value, Scp1507EarlyAnimationFix.Apply);
            var netStoppedFix = Config.Bind("Lot17", "NetworkStoppedGuard", true,
                "Partie quittée : InsanityMod (envoi de la jauge de folie) et Diversity (retrait du disque de l’escalier) agissaient encore sur le réseau juste après son arrêt (NullReferenceException) ; rien n’est fait dans ce cas, et seulement dans ce cas. Chez chacun.");
            ApplyLate("Réseau arrêté : InsanityMod et l’escalier de Diversity ne s’en servent plus", "netstopped", netStoppedFix.Value, NetworkStoppedGuardFix.Apply);
            var floatSetterSoundFix = Config.Bind("Lot17", "FloatSetterCompletionSound", true,
                "Mécanisme animé (porte blindée de Storage Complex) sans son de fin de mouvement : reçoit celui de l’original qui joue le même son de mouvement (sinon « PlayOneShot … null AudioClip »). Chez chaque joueur.");
            ApplyLate("Mécanismes animés : sons de fin repris de leur original", "floatsound", floatSetterSoundFix.Value, FloatSetterCompletionSoundFix.Apply);
            var shopWordFix = Config.Bind("Lot17", "DawnShopWordClash", true,
                "Objet du magasin (DawnLib) dont le mot d’achat est déjà pris (revolver Y4NGZ / revolver de PiggyVarietyMod) : reçoit un mot à lui, préfixe de son mod + nom (« y4revolver »), au lieu d’être affiché sans pouvoir s’acheter (choix de Julien, 13 nov.). Chez chaque joueur.");
            ApplyLate("Magasin : mot d’achat à lui pour un objet dont le mot est pris (revolver Y4NGZ)", "shopword", shopWordFix.Value, DawnShopWordClashFix.Apply);
            var meteorSilentFix = Config.Bind("Lot17", "MeteorDecorSilent", true,
                "Pluie de météores (CodeRebirth) : les petits météores décoratifs du ciel sont rendus muets par le mod (sources éteintes), puis leur démarrage lançait le son quand même (« Can not play a disabled audio source » ×15 à 45 à l’atterrissage). Le son ne part plus que si la source est allumée. Chez chacun.");
            ApplyLate("CodeRebirth : météores décoratifs laissés muets", "meteorsilent", meteorSilentFix.Value, MeteorDecorSilentFix.Apply);
            var foxDiagFix = Config.Bind("Lot17", "FoxUpdateDiagnostic", true,
                "Diagnostic (ne corrige rien, ne cache rien) : si le Kidnapper Fox plante dans sa mise à jour, note son état et ses champs vides (2 fois par partie au plus).");
            ApplyLate("Diagnostic : plantage du renard (Kidnapper Fox)", "foxdiag", foxDiagFix.Value, BushWolfUpdateDiag.Apply);
            var dupNamesDiag = Config.Bind("Lot17", "ItemNameDuplicatesReport", true,
                "Relevé (ne change rien) : au démarrage de la partie, liste les objets différents qui portent le même nom (cause des avertissements DawnLib « already registered by the same creator »).");
            ApplyLate("Relevé : objets différents au même nom", "itemdup", dupNamesDiag.Value, ItemNameDuplicatesDiag.Apply);
            var fairAiBootsFix = Config.Bind("Lot17", "FairAIRubberBoots", true,
                "FairAI remplace le code des sables mouvants et de l’eau, là où Lategame Upgrades branche ses « Rubber Boots » : bottes achetées sans effet. Rebranche les bottes de LGU aux mêmes endroits dans le code de FairAI (sans bottes : rien ne change). Chez chacun.");
            ApplyLate("FairAI : bottes de Lategame Upgrades rebranchées", "fairboots", fairAiBootsFix.Value, FairAIRubberBootsFix.Apply);
            var spiderDeadFix = Config.Bind("Lot17", "SpiderDeadAgent", true,
                "Bunker Spider morte : SpiderPositionFix ne rallume plus son agent de navigation (le jeu le laisse éteint), sinon « Failed to create agent » des centaines de fois quand SellBodies range l’araignée morte sous la carte. Chez l’hôte (celui qui dirige l’araignée).");
            ApplyLate("SpiderPositionFix : agent d’une araignée morte laissé éteint", "spiderdead", spiderDeadFix.Value, SpiderDeadAgentFix.Apply);
            var lpExcludeInactive = Config.Bind("Lot17", "LethalPerformanceExcludeInactive", true,
                "Recherches d’objets du jeu sans les objets éteints : le cache de LethalPerformance les écarte aussi, comme le jeu (sinon le disjoncteur caché par la panne de ScienceBirdTweaks reçoit encore son bruit, « Can not play a disabled audio source »). Chez chacun.");
            ApplyLate("LethalPerformance : objets éteints écartés des recherches qui les excluent", "lpexclude", lpExcludeInactive.Value, LethalPerformanceInactiveFix.Apply);
            var tileBoundsFix = Config.Bind("Lot17", "TileBoundsFix", true,
                "Pièce d’intérieur dont la boîte enregistrée est fausse (Backdoors : des kilomètres, sous la carte) : recalculée par DunGen avant la fin de la génération. Le jeu s’en sert pour savoir dans quelle pièce est le joueur ; LethalCCTV et Y4NGZ pour mesurer les pièces. Chez chacun.");
            ApplyLate("DunGen : boîtes de pièces fausses recalculées", "tilebounds", tileBoundsFix.Value, TileBoundsFix.Apply);
            var blockerParentFix = Config.Bind("Lot17", "DoorwayBlockerParent", true,
                "Mur de bouchage d’une porte inutilisée qui porte un objet réseau (ACF Site) : rangé sous sa porte pendant la génération de l’intérieur (Netcode le laissait hors de la porte, porte ouverte sur le vide, « can only be reparented after being spawned »). Chez chaque joueur.");
            ApplyLate("DunGen : murs de bouchage à objet réseau rangés sous leur porte", "doorblocker", blockerParentFix.Value, DoorwayBlockerParentFix.Apply);
            var fireTieFix = Config.Bind("Lot17", "FairerFireExitsTie", true,
                "Petit intérieur dont tous les emplacements de sortie de secours sont dans la pièce de l’entrée (Archives) : Fairer Fire Exits n’en retenait aucun (il exige un écart strictement positif), la sortie extérieure ne menait nulle part. Pose alors l’emplacement le plus loin de l’entrée, sans hasard (même choix chez tous). Chez chacun.");
            ApplyLate("Fairer Fire Exits : sortie de secours posée même à égalité avec l’entrée", "firetie", fireTieFix.Value, FairerFireExitsTieFix.Apply);
            var floorWindowFix = Config.Bind("ShipWindows", "LockFloorWindow", true,
                "La fenêtre au sol de ShipWindows est présente chez tout le monde, quoi que dise le fichier de réglages de chacun (ShipWindows ne le demande pas à l'hôte), et jamais proposée à l'achat (Julien, 11 nov.). Chez chaque joueur.");
            ApplyLate("ShipWindows : fenêtre au sol toujours présente chez tous", "floorwindow", floorWindowFix.Value, ShipWindowsFloorLockFix.Apply);
            var ctShadowFix = Config.Bind("CelestialTint", "PlanetSunNoShadows", true,
                "En orbite, le soleil de la planète de Celestial Tint ne projette pas d'ombres : le moteur n'accepte qu'un soleil à ombres (celui du vaisseau) et écrivait sinon une erreur à chaque image. Chez chaque joueur.");
            ApplyLate("Celestial Tint : soleil de la planète sans ombres (un seul soleil à ombres)", "ctshadows", ctShadowFix.Value, CelestialTintShadowFix.Apply);
            // Divides milliseconds by 1000 for one decimal place: 1234 ms is written as 1.2 s. The
            // TypeIndex counters are read as they stand at the end of Awake. The formatting
            // follows the current culture, so the decimal mark may be a comma.
            Log.LogInfo($"Correctifs immédiats posés en {_awakeWatch.ElapsedMilliseconds / 1000f:0.0} s (recherche des types : {TypeIndex.Seconds:0.0} s pour {TypeIndex.Lookups} recherches ; index : {TypeIndex.Types} types dans {TypeIndex.Assemblies} assemblys).");
        }

        // un correctif tardif est enregistré avant sa pose pour être retiré au chargement à chaud.
        private static void ApplyLate(string label, string id, bool enabled, Func<Harmony, bool> apply)
        {
            // The closure captures label, id, enabled and apply now; nothing runs until Start
            // invokes it.
            Late.Add(() =>
            {
                // Lets Apply proceed even in reload mode, where immediate corrections are skipped.
                _inLate = true;
                try
                {
                    // Added before Apply, so the id is kept even when the correction is disabled,
                    // not needed or failing; OnDestroy will then call UnpatchSelf on it too.
                    LateIds.Add(id);
                    // Apply catches exceptions from the correction itself and unpatches that id on
                    // failure.
                    Apply(label, id, enabled, apply);
                }
                finally
                {
                    // Reset in finally so an exception cannot leave later calls to Apply treated
                    // as queued ones.
                    _inLate = false;
                }
            });
        }

        // Runs when the component is destroyed. Patches of the immediate corrections are never
        // removed here, so on a reload they stay from the outgoing copy, matching the skip in
        // Apply.
        private void OnDestroy()
        {
            // Fermeture vraie du jeu : les patchs restent en place.
            if (_quitting)
            {
                // The quitting flag is set by the handler registered in Awake, before Unity
                // destroys objects at shutdown.
                return;
            }
            // le plugin peut être rechargé sans redémarrage (un autre mod qui recharge les plugins pendant une partie).
            // OnDestroy retire alors les patchs tardifs de l'ancienne copie.
            int removed = 0;
            // Only ids recorded by queued closures are here; if Start never ran, the list is empty
            // and nothing is removed.
            foreach (string id in LateIds)
            {
                try
                {
                    // A new Harmony object with the same id as in Apply addresses the patches made
                    // under that id, so each correction is removed on its own.
                    new Harmony("QuareriaCompany.PeldaRex." + id).UnpatchSelf();
                    // Counts each id whose UnpatchSelf did not throw, including ids whose
                    // correction had been disabled or not needed, so the logged number is the
                    // count of ids processed rather than of patches found.
                    removed++;
                }
                catch (Exception)
                {
                }
            }
            // One summary line per teardown outside of quitting.
            Log.LogInfo($"Fixes : ancienne version arrêtée (rechargement) : {removed} correctifs tardifs retirés.");
        }

        // Unity calls Start after Awake, on a later pass, which is where the queued corrections
        // are applied.
        private void Start()
        {
            // Nothing queued: returns without logging, as after a second call once Late has been
            // cleared.
            if (Late.Count == 0)
            {
                return;
            }
            Log.LogInfo($"Correctifs posés une fois tous les mods chargés : {Late.Count}.");
            // A separate stopwatch for this pass; Awake's timing is already logged.
            var watch = Stopwatch.StartNew();
            // Read right after the stopwatch starts, so this stays close to zero; it is reported
            // as the index share of the total.
            long indexMs = watch.ElapsedMilliseconds;
            Log.LogInfo($"Recherche des types : directe (index complet seulement pour les noms courts, {TypeIndex.Types} types indexés).");
            // Snapshot of the TypeIndex time counter so that only lookups made during this pass
            // are reported.
            double typesBefore = TypeIndex.Seconds;
            // Collects the labels of corrections whose section took 300 ms or more.
            var slow = new List<string>();
            // The queue is run in the order ApplyLate was called in Awake.
            foreach (Action apply in Late)
            {
                // Per-section snapshots of elapsed time and type-lookup time, used for the slow
                // list.
                long sectionStart = watch.ElapsedMilliseconds;
                double typesBeforeSection = TypeIndex.Seconds;
                try
                {
                    // Each closure sets _inLate, records its id and calls Apply.
                    apply();
                }
                catch (Exception e)
                {
                    // Catches anything that escapes a closure so one failure does not stop the
                    // remaining corrections from being applied.
                    Log.LogError("Correctif posé en retard : erreur inattendue.\n" + e);
                }
                // Wall time of this section only, measured whether it succeeded or threw.
                long sectionMs = watch.ElapsedMilliseconds - sectionStart;
                // Example: a section of 450 ms is listed as "label : 0.5 s (types : 0.3 s)"; one
                // of 299 ms is not listed.
                if (sectionMs >= 300)
                {
                    // _lastLabel was written by the Apply call inside this section's closure, so
                    // it names that correction.
                    slow.Add($"{_lastLabel} : {sectionMs / 1000f:0.0} s (types : {TypeIndex.Seconds - typesBeforeSection:0.0} s)");
                }
            }
            // Emptied so the queue cannot run twice; LateIds keeps the ids for OnDestroy.
            Late.Clear();
            // Type-lookup seconds spent during the whole pass.
            double typesSeconds = TypeIndex.Seconds - typesBefore;
            float totalSeconds = watch.ElapsedMilliseconds / 1000f;
            // The remainder is the total minus index and lookup time. Example: 4.2 s total, 0.0 s
            // index, 1.5 s lookups → "pose des patchs et le reste : 2.7 s", followed by the slow
            // list when it is not empty.
            Log.LogInfo($"Correctifs tardifs posés en {totalSeconds:0.0} s (index : {indexMs / 1000f:0.0} s, recherches de types : {typesSeconds:0.0} s, pose des patchs et le reste : {totalSeconds - indexMs / 1000f - typesSeconds:0.0} s)" + (slow.Count > 0 ? " ; les plus lents : " + string.Join(" ; ", slow) : "") + ".");
        }

        // Shared by immediate calls from Awake and queued calls from Start. A correction's method
        // receives a fresh Harmony instance and returns true when it patched what it wanted; any
        // other outcome leaves no patches under that id.
        private static void Apply(string label, string id, bool enabled, Func<Harmony, bool> apply)
        {
            // Set before every early return so Start can name the section even when it was
            // disabled or skipped.
            _lastLabel = label;
            // In reload mode only queued calls pass; an immediate call returns here without
            // logging anything.
            if (_reloadMode && !_inLate)
            {
                return; // déjà posé par la copie précédente
            }
            // A disabled correction is logged and never gets a Harmony instance, so there is
            // nothing to unpatch.
            if (!enabled)
            {
                Log.LogInfo($"{label} : désactivé dans la config.");
                return;
            }
            // Each correction gets its own id, the prefix plus a dot plus its short id, which is
            // what OnDestroy rebuilds to unpatch it.
            var harmony = new Harmony("QuareriaCompany.PeldaRex." + id);
            // Cleared so that a reason left by a previous correction is not reported for this one.
            NotNeeded = null;
            try
            {
                // Success is the only path that returns before UnpatchSelf, so only corrections
                // that returned true keep their patches.
                if (apply(harmony))
                {
                    Log.LogInfo($"{label} : actif.");
                    return;
                }
                else if (NotNeeded != null)
                {
                    // A false result with a reason is logged as information, not as a warning.
                    Log.LogInfo($"{label} : {NotNeeded}");
                }
                else
                {
                    // A false result without a reason is logged as a warning about a missing or
                    // different target mod.
                    Log.LogWarning($"{label} : mod ciblé absent ou version différente, rien n'a été modifié.");
                }
            }
            catch (Exception e)
            {
                // An exception from the correction's method is logged with its stack trace, and
                // execution continues to the unpatch below.
                Log.LogError($"{label} : le correctif n'a pas pu s'appliquer, il est retiré.\n" + e);
            }
            // Reached after a false result or an exception; removes any patches the method made
            // under this id before it gave up, leaving other ids untouched.
            harmony.UnpatchSelf();
        }

        // True only when NetworkManager.Singleton exists and reports itself as server, which in
        // Netcode for GameObjects includes the host; false in the menu before networking starts
        // and on joined clients.
        internal static bool IsHost
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                // Checks for null first so the property can be read before networking starts or
                // after the manager is gone.
                return manager != null && manager.IsServer;
            }
        }
    }
}
