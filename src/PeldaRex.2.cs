using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using TMPro;

namespace PeldaRex
{
    // =====================================================================
    // (9) Crooked Choir : envoi de la liste des masqués après la
    //     déconnexion
    //
    //   ChoirMaskedIdentity.SendSnapshot passe par le gestionnaire réseau
    //   gardé dans son champ _manager ; une fois la partie quittée, ce
    //   réseau n'écoute plus, s'arrête ou n'a plus de messagerie.
    //   Correctif : dans ces cas l'envoi est sauté (trois mentions au plus
    //     dans le journal) ; en partie, rien ne change.
    // =====================================================================
    internal static class ChoirSnapshotShutdownFix
    {
        private static FieldInfo _manager;
        private static int _skipped;

        internal static bool Apply(Harmony h)
        {
            // If the type or either member is missing, nothing is patched.
            Type t = TypeIndex.Find("Y4NGZCrookedChoir.AI.ChoirMaskedIdentity");
            MethodInfo m = t != null ? AccessTools.Method(t, "SendSnapshot") : null;
            _manager = t != null ? AccessTools.Field(t, "_manager") : null;
            if (m == null || _manager == null)
                return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(ChoirSnapshotShutdownFix), "Prefix"));
            return true;
        }

        /// <summary>
        /// Returning false skips SendSnapshot entirely. Any exception returns true so the original
        /// still runs.
        /// </summary>
        private static bool Prefix()
        {
            try
            {
                // _manager is read as a static field. If it is not static, GetValue throws and the
                // catch lets the original send run.
                NetworkManager net = _manager.GetValue(null) as NetworkManager;
                // The send goes ahead only while the manager is listening, not shutting down, and
                // has a messaging manager. A missing or destroyed manager skips it.
                if (net != null && net.IsListening && !net.ShutdownInProgress && net.CustomMessagingManager != null)
                    return true;
                // Pas de réseau à l'écoute, ou arrêt en cours : rien à envoyer.
                if (_skipped++ < 3)
                    Plugin.Log.LogInfo("Crooked Choir : liste pas envoyée, le réseau s'arrête (partie quittée) : rien à prévenir.");
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    // =====================================================================
    // (10) « Coupé par l'hôte » alors que la partie est déjà chargée :
    //      on ramène au menu
    //
    //   Correctif : si le menu est présent, la routine du jeu tourne comme
    //     avant. Sinon, l'attente d'approbation est levée, la raison est
    //     notée et on se déconnecte comme pour une déconnexion en partie.
    // =====================================================================
    internal static class KickedWhileJoiningFix
    {
        private static int _done;

        internal static bool Apply(Harmony h)
        {
            MethodInfo m = AccessTools.Method(typeof(GameNetworkManager), "OnLocalClientConnectionDisapproved");
            if (m == null)
                return false;
            h.Patch(m, prefix: new HarmonyMethod(typeof(KickedWhileJoiningFix), "Prefix"));
            return true;
        }

        /// <summary>
        /// Harmony binds __instance and clientId by name, so clientId must keep the original
        /// parameter's name.
        /// </summary>
        private static bool Prefix(GameNetworkManager __instance, ulong clientId)
        {
            try
            {
                // With the menu scene loaded, the game's own routine handles the rejection.
                if (UnityEngine.Object.FindObjectOfType<MenuManager>() != null)
                    return true;
                // The approval wait is cleared before disconnecting.
                __instance.localClientWaitingForApproval = false;
                string reason = NetworkManager.Singleton != null ? NetworkManager.Singleton.DisconnectReason : null;
                if (_done++ < 3)
                    Plugin.Log.LogWarning("Déconnexion : coupé par l'hôte pendant l'arrivée (n° " + clientId + ", raison « " + reason + " ») alors que la partie était déjà chargée : retour au menu comme une déconnexion en partie (avant : routine du menu, erreur, joueur laissé dans le brouillard).");
                __instance.disconnectReason = 1;
                __instance.Disconnect();
                return false;
            }
            catch (Exception x)
            {
                // If any step fails, the game's own routine runs instead.
                Plugin.Log.LogWarning("Déconnexion pendant l'arrivée : retour au menu impossible (" + x.GetType().Name + " : " + x.Message + ") ; routine du jeu.");
                return true;
            }
        }
    }

    // =====================================================================
    // (11) Monstres : contrôle de la fiche portée par le modèle
    //
    //   Pour chaque monstre enregistré chez LethalLib, si le modèle porte
    //   une autre fiche du même nom que celle enregistrée, il reçoit celle
    //   qui a été enregistrée. Au démarrage de la partie, le contrôle qui
    //   suit signale (une fois par fiche) les écarts qui restent dans les
    //   listes de monstres des lunes.
    // =====================================================================
    internal static class EnemyPrefabTypeFix
    {
        private static readonly HashSet<int> _signale = new HashSet<int>();

        internal static bool Apply(Harmony h)
        {
            Type lib = TypeIndex.Find("LethalLib.Modules.Enemies");
            FieldInfo f = lib != null ? AccessTools.Field(lib, "spawnableEnemies") : null;
            if (f == null)
            {
                Plugin.Log.LogInfo("Monstres : LethalLib absent, rien à faire.");
                return false;
            }
            // This is only a warning; the correction below still runs.
            if (GameNetworkManager.Instance != null)
                Plugin.Log.LogWarning("Monstres : GameNetworkManager déjà démarré : DawnLib a peut-être déjà recensé les anciennes fiches.");
            int fixes = 0;
            // The list and its "enemy" field are read by reflection, so LethalLib types are never
            // referenced directly.
            System.Collections.IEnumerable all = f.GetValue(null) as System.Collections.IEnumerable;
            if (all != null)
                foreach (object se in all)
                {
                    EnemyType fiche = se != null ? Traverse.Create(se).Field("enemy").GetValue() as EnemyType : null;
                    EnemyAI ai = fiche != null && fiche.enemyPrefab != null ? fiche.enemyPrefab.GetComponent<EnemyAI>() : null;
                    // Only a different EnemyType with the same asset name is replaced. A prefab
                    // without EnemyAI, without a type, already holding the registered instance, or
                    // holding a type with another name is left alone.
                    if (ai == null || ai.enemyType == null || ai.enemyType == fiche || ai.enemyType.name != fiche.name)
                        continue;
                    string was = ai.enemyType.enemyName;
                    ai.enemyType = fiche;
                    fixes++;
                    Plugin.Log.LogInfo("Monstres : le modèle « " + fiche.enemyPrefab.name + " » portait une fiche périmée « " + fiche.name + " » (« " + was + " ») : il reçoit celle que le mod a enregistrée (« " + fiche.enemyName + " »), avant le recensement de DawnLib.");
                }
            // Check is installed even when zero prefabs were corrected, so any remaining
            // mismatches still get reported.
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), postfix: new HarmonyMethod(typeof(EnemyPrefabTypeFix), "Check"));
            Plugin.Log.LogInfo("Monstres : " + fixes + " modèle(s) corrigé(s).");
            return true;
        }

        private static void Check()
        {
            try
            {
                StartOfRound s = StartOfRound.Instance;
                if (s == null || s.levels == null)
                    return;
                foreach (SelectableLevel lvl in s.levels)
                {
                    if (lvl == null)
                        continue;
                    // Null zone lists are skipped below.
                    List<SpawnableEnemyWithRarity>[] zones = { lvl.Enemies, lvl.OutsideEnemies, lvl.DaytimeEnemies };
                    foreach (List<SpawnableEnemyWithRarity> zone in zones)
                    {
                        if (zone == null)
                            continue;
                        foreach (SpawnableEnemyWithRarity se in zone)
                        {
                            EnemyType fiche = se != null ? se.enemyType : null;
                            EnemyAI ai = fiche != null && fiche.enemyPrefab != null ? fiche.enemyPrefab.GetComponent<EnemyAI>() : null;
                            // Each type is reported once for the whole session, because the set is
                            // static and never cleared. Unlike Apply, this check does not compare
                            // names, so mismatches with other names are reported too.
                            if (ai == null || ai.enemyType == null || ai.enemyType == fiche || !_signale.Add(fiche.GetInstanceID()))
                                continue;
                            Plugin.Log.LogWarning("Monstres : sur " + lvl.PlanetName + ", la fiche « " + fiche.name + " » (« " + fiche.enemyName + " ») a un modèle qui porte « " + ai.enemyType.name + " » (« " + ai.enemyType.enemyName + " ») : écart restant, à étudier.");
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Plugin.Log.LogWarning("Monstres : contrôle des fiches impossible (" + x.Message + ").");
            }
        }
    }

    // =====================================================================
    // (15) FacilityMeltdown : recherche du brouillard de l'explosion
    //
    //   FacilityExplosionHandler.Awake cherche le LocalVolumetricFog avec
    //   GetComponent, sur l'objet lui-même seulement.
    //   Correctif : cet appel devient GetComponentInChildren, qui trouve
    //     aussi le brouillard posé sur un enfant. Si l'appel n'est pas
    //     trouvé (version différente), rien n'est changé et on le dit.
    // =====================================================================
    internal static class MeltdownFogFix
    {
        private static int _replaced;

        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("FacilityMeltdown.MeltdownSequence.Behaviours.FacilityExplosionHandler");
            MethodInfo m = t != null ? AccessTools.Method(t, "Awake") : null;
            if (m == null)
                return false;
            h.Patch(m, transpiler: new HarmonyMethod(typeof(MeltdownFogFix), "Transpiler"));
            // Harmony runs the transpiler inside Patch, so _replaced is already counted here. The
            // patch stays installed even when nothing matched; false only reports that nothing
            // changed.
            if (_replaced == 0)
            {
                Plugin.Log.LogWarning("FacilityMeltdown : recherche du brouillard pas trouvée dans Awake (version différente ?), rien changé.");
                return false;
            }
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Le GetComponentInChildren générique sans argument.
            MethodInfo inChildren = null;
            // This picks the generic GetComponentInChildren<T> with no parameters, not the
            // overload that takes a bool. If none is found, every instruction is yielded
            // unchanged.
            foreach (MethodInfo x in typeof(Component).GetMethods())
                if (x.Name == "GetComponentInChildren" && x.IsGenericMethodDefinition && x.GetParameters().Length == 0)
                    inChildren = x;
            foreach (CodeInstruction i in instructions)
            {
                if (inChildren != null)
                {
                    MethodInfo mth = i.operand as MethodInfo;
                    // This matches only the generic, parameterless GetComponent<T> whose T is
                    // named LocalVolumetricFog. The type is compared by name, so this class never
                    // references it. Every other GetComponent call passes through untouched.
                    if (mth != null && mth.IsGenericMethod && mth.Name == "GetComponent" && mth.GetParameters().Length == 0
                        && mth.GetGenericArguments()[0].Name == "LocalVolumetricFog")
                    {
                        // The replacement is closed over the same type argument, so it takes the
                        // same receiver and returns the same T. The surrounding instructions stay
                        // valid without any other change.
                        i.operand = inChildren.MakeGenericMethod(mth.GetGenericArguments()[0]);
                        _replaced++;
                    }
                }
                yield return i;
            }
        }
    }

    // =====================================================================
    // (16) Terminal : écrans radar de TwoRadarMaps pas enregistrés auprès
    //      du réseau
    //
    //   Les écrans ajoutés au terminal ne figurent pas à leur place dans la
    //   liste des NetworkBehaviour de l'objet réseau ; leurs messages
    //   partent alors vers le comportement n° 0.
    //   Correctif (après Terminal.Start, en dernier) :
    //   1) un écran sans vitre marqué éteint est marqué allumé, sa caméra
    //      restant coupée ;
    //   2) la liste des comportements est reconstruite si elle manque, et
    //      les écrans y sont placés en dernier ;
    //   3) si l'objet est déjà posé sur le réseau, les propriétés réseau de
    //      chaque comportement sont remises à jour et les écrans pas encore
    //      posés le sont.
    // =====================================================================
    internal static class TerminalRadarRegistrationFix
    {
        private static FieldInfo _childList;
        private static FieldInfo _isScreenOn;
        private static MethodInfo _updateProps;
        private static MethodInfo _internalSpawn;
        private static bool _told;

        internal static bool Apply(Harmony h)
        {
            Type rt = typeof(ManualCameraRenderer);
            MethodInfo start = AccessTools.Method(typeof(Terminal), "Start");
            _childList = AccessTools.Field(typeof(NetworkObject), "m_ChildNetworkBehaviours");
            _updateProps = AccessTools.Method(typeof(NetworkBehaviour), "UpdateNetworkProperties");
            _internalSpawn = AccessTools.Method(typeof(NetworkBehaviour), "InternalOnNetworkSpawn");
            _isScreenOn = AccessTools.Field(rt, "isScreenOn");
            if (start == null || _childList == null || _updateProps == null || _internalSpawn == null
                || _isScreenOn == null || TypeIndex.Find("TwoRadarMaps.Plugin") == null)
                return false;
            HarmonyMethod post = new HarmonyMethod(typeof(TerminalRadarRegistrationFix), "Postfix");
            // Running last means the list is built after other postfixes on Terminal.Start have
            // run.
            post.priority = Priority.Last;
            h.Patch(start, postfix: post);
            return true;
        }

        private static void Postfix(Terminal __instance)
        {
            try
            {
                if (__instance == null)
                    return;
                NetworkObject no = __instance.GetComponentInParent<NetworkObject>();
                ManualCameraRenderer[] screens = __instance.GetComponents<ManualCameraRenderer>();
                if (no == null || screens.Length == 0)
                    return;
                int relit = 0;
                foreach (ManualCameraRenderer r in screens)
                {
                    // A screen with no mesh that is marked off is marked on, but its camera is
                    // disabled so it still renders nothing.
                    if (r != null && r.mesh == null && !((bool)_isScreenOn.GetValue(r)))
                    {
                        _isScreenOn.SetValue(r, true);
                        if (r.cam != null) r.cam.enabled = false;
                        relit++;
                    }
                }
                List<NetworkBehaviour> list = _childList.GetValue(no) as List<NetworkBehaviour>;
                bool enumerated = false;
                if (list == null)
                {
                    list = new List<NetworkBehaviour>();
                    // Rebuilding keeps only behaviours owned by this NetworkObject, including
                    // inactive ones, and leaves the screens out. The loop below then appends the
                    // screens.
                    foreach (NetworkBehaviour b in no.GetComponentsInChildren<NetworkBehaviour>(true))
                    {
                        if (b == null || b.NetworkObject != no)
                            continue;
                        if (Array.IndexOf(screens, b) >= 0)
                            continue;
                        list.Add(b);
                    }
                    enumerated = true;
                }
                bool changed = false;
                foreach (ManualCameraRenderer r in screens)
                {
                    int p = list.IndexOf(r);
                    // A single screen that is already last needs nothing. Otherwise each screen is
                    // removed and re-added in GetComponents order, so the screens end up as the
                    // tail. Example: [A, S1, B, S2] becomes [A, B, S1, S2].
                    if (p == list.Count - 1 && screens.Length == 1)
                        continue;
                    if (p >= 0)
                        list.RemoveAt(p);
                    list.Add(r);
                    changed = true;
                }
                // Nothing is written back when the stored list existed and already ended with the
                // only screen.
                if (!changed && !enumerated)
                    return;
                _childList.SetValue(no, list);
                // An object that is already spawned keeps its old behaviour order unless every
                // behaviour's properties are refreshed. After that, screens not yet spawned are
                // spawned by hand; a screen already spawned is left alone.
                if (no.IsSpawned)
                {
                    foreach (NetworkBehaviour b in list)
                        _updateProps.Invoke(b, null);
                    foreach (ManualCameraRenderer r in screens)
                        if (!r.IsSpawned)
                            _internalSpawn.Invoke(r, null);
                }
                if (!_told)
                {
                    _told = true;
                    // The last screen is always the last entry, so this index equals list.Count -
                    // 1.
                    Plugin.Log.LogInfo("Terminal : écran radar de TwoRadarMaps enregistré auprès du réseau (comportement n° " + list.IndexOf(screens[screens.Length - 1]) + " du terminal, en dernier ; terminal " + (no.IsSpawned ? "déjà posé" : "pas encore posé") + (relit > 0 ? " ; écran sans vitre marqué allumé" : "") + ") ; avant : ses messages partaient vers l'objet réseau n° 0 et se perdaient.");
                }
            }
            catch (Exception x)
            {
                Plugin.Log.LogWarning("Terminal : écran radar de TwoRadarMaps pas enregistré (" + x.GetType().Name + " : " + x.Message + ").");
            }
        }
    }

    // =====================================================================
    // (17) Jeu : « Setting linear/angular velocity of a kinematic body is
    //      not valid » quand un corps tombe en morceaux
    //
    //   PlayerControllerB.SpawnDeadBody et DeadBodyInfo.LateUpdate donnent
    //   une vitesse à des pièces du corps encore figées (kinematic).
    //   Correctif : chaque écriture de velocity / angularVelocity y passe
    //     par une garde qui ne fait rien sur un corps figé (une mention au
    //     plus dans le journal). La même garde est posée sur la préparation
    //     des objets des coffres d'un mod tiers, s'il est présent.
    // =====================================================================
    internal static class KinematicVelocityGuard
    {
        private static bool _said;
        private static bool _saidLoot;

        internal static bool Apply(Harmony h)
        {
            MethodInfo spawnDead = AccessTools.Method(typeof(PlayerControllerB), "SpawnDeadBody");
            MethodInfo deadLate = AccessTools.Method(typeof(DeadBodyInfo), "LateUpdate");
            if (spawnDead == null || deadLate == null)
                return false;
            HarmonyMethod t = new HarmonyMethod(typeof(KinematicVelocityGuard), "Transpiler");
            h.Patch(spawnDead, transpiler: t);
            h.Patch(deadLate, transpiler: t);
            // Objets des coffres d'un mod tiers ; absent, on ne touche rien.
            Type comp = TypeIndex.Find("Y4NGZCompany.Facility.Stash.CompanyStashController");
            MethodInfo prepare = comp == null ? null : AccessTools.Method(comp, "PrepareStashLoot");
            if (prepare != null)
            {
                h.Patch(prepare, transpiler: t);
                Plugin.Log.LogInfo("Corps : garde aussi posée sur les objets des coffres LethalCCTV (PrepareStashLoot).");
            }
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo vel = AccessTools.PropertySetter(typeof(Rigidbody), "velocity");
            MethodInfo ang = AccessTools.PropertySetter(typeof(Rigidbody), "angularVelocity");
            foreach (CodeInstruction i in instructions)
            {
                MethodInfo called = i.operand as MethodInfo;
                // A static method with (Rigidbody, Vector3) parameters takes the same two stack
                // values that the instance setter took as target and value. The opcode must become
                // Call because the target is static, whether the original used call or callvirt.
                if (called != null && (called == vel || called == ang)
                    && (i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call))
                {
                    i.opcode = OpCodes.Call;
                    i.operand = called == vel ? AccessTools.Method(typeof(KinematicVelocityGuard), "SetVelocity") : AccessTools.Method(typeof(KinematicVelocityGuard), "SetAngular");
                }
                yield return i;
            }
        }

        private static void Skip(Rigidbody rb)
        {
            // A GrabbableObject on the body separates stash items from body parts. Each kind gets
            // its own single log line.
            bool lootChest = rb.GetComponent<GrabbableObject>() != null;
            if (lootChest ? _saidLoot : _said)
                return;
            if (lootChest)
                _saidLoot = true;
            else
                _said = true;
            Plugin.Log.LogInfo(lootChest
                ? "Coffre LethalCCTV : vitesse pas donnée à l'objet « " + rb.name + " », déjà figé ; avant : avertissement d'Unity « Setting linear/angular velocity of a kinematic body » à chaque objet de coffre."
                : "Corps : vitesse pas donnée à une pièce figée (« " + rb.name + " », point de scan ou membre accroché) ; avant : avertissement d'Unity « Setting linear/angular velocity of a kinematic body » à chaque mort.");
        }

        private static void SetVelocity(Rigidbody rb, Vector3 v)
        {
            // A null or destroyed Rigidbody gets no write and no log.
            if (rb == null)
                return;
            // A kinematic body gets no write at all. Non-kinematic bodies are written exactly as
            // before.
            if (rb.isKinematic) { Skip(rb); return; }
            rb.velocity = v;
        }

        private static void SetAngular(Rigidbody rb, Vector3 v)
        {
            if (rb == null)
                return;
            if (rb.isKinematic) { Skip(rb); return; }
            rb.angularVelocity = v;
        }
    }

    // =====================================================================
    // (18) DawnLib : levier d'un jour pas encore préparé
    //
    //   DawnMoonNetworker.CheckReadyAndUpdateUI peut lancer l'ouverture du
    //   levier alors qu'aucune lune n'est notée (_currentMoonKey vide).
    //   Correctif : si tous les joueurs sont prêts mais qu'aucune lune
    //     n'est notée, on passe son tour ; sinon la routine d'origine
    //     tourne. Le finaliseur de la routine UnlockLever décrit l'état au
    //     moment d'une erreur et la laisse remonter telle quelle.
    // =====================================================================
    internal static class DawnLeverUnlockGuard
    {
        private static FieldInfo _states;
        private static FieldInfo _moonKey;
        private static object _done;
        private static int _told;

        internal static bool Apply(Harmony h)
        {
            Type wantedType = TypeIndex.Find("Dawn.Internal.DawnMoonNetworker");
            if (wantedType == null)
                return false;
            MethodInfo checkReady = AccessTools.Method(wantedType, "CheckReadyAndUpdateUI");
            _states = AccessTools.Field(wantedType, "_playerStates");
            _moonKey = AccessTools.Field(wantedType, "_currentMoonKey");
            Type bundle = AccessTools.Inner(wantedType, "BundleState");
            if (checkReady == null || _states == null || _moonKey == null || bundle == null)
                return false;
            // This is a boxed value of the nested enum. object.Equals against the boxed dictionary
            // values matches only the same enum type and value.
            _done = Enum.Parse(bundle, "Done");
            h.Patch(checkReady, prefix: new HarmonyMethod(typeof(DawnLeverUnlockGuard), "Prefix"));
            // The routine is looked up by this exact nested type name. If it is missing, only the
            // prefix is installed and errors get no diagnostic.
            Type routine = AccessTools.Inner(wantedType, "<UnlockLever>d__28");
            MethodInfo next = routine != null ? AccessTools.Method(routine, "MoveNext") : null;
            if (next != null)
                h.Patch(next, finalizer: new HarmonyMethod(typeof(DawnLeverUnlockGuard), "Finalizer"));
            return true;
        }

        private static bool Prefix(object __instance)
        {
            try
            {
                System.Collections.IDictionary d = _states.GetValue(__instance) as System.Collections.IDictionary;
                if (d == null)
                    return true;
                // The original runs as soon as any player is not Done. An empty dictionary counts
                // as all players ready.
                foreach (System.Collections.DictionaryEntry e in d)
                    if (!object.Equals(e.Value, _done))
                        return true;
                // Only a null moon key makes the call be skipped; any other value lets the
                // original run.
                if (_moonKey.GetValue(__instance) != null)
                    return true;
                if (_told++ < 5)
                    Plugin.Log.LogInfo("DawnLib : levier pas encore rendu (" + d.Count + " joueur(s) compté(s), aucune lune notée dans ce jeu) ; il le sera à la fin du préchargement de la lune ici. Avant : la routine partait trop tôt et plantait (UnlockLever, ligne 317).");
                return false;
            }
            catch (Exception)
            {
                // A reflection failure never blocks the original.
                return true;
            }
        }

        private static Exception Finalizer(Exception __exception, object __instance)
        {
            // Returning null keeps the routine's normal completion. Below, the same exception is
            // returned so it propagates unchanged, and a failure while logging is swallowed.
            if (__exception == null)
                return null;
            try
            {
                // This field of the routine object holds the networker the routine belongs to. If
                // it is null, the log shows "AUCUNE" and "?".
                object m = Traverse.Create(__instance).Field("<>4__this").GetValue();
                object key = m != null ? _moonKey.GetValue(m) : null;
                System.Collections.IDictionary d = m != null ? _states.GetValue(m) as System.Collections.IDictionary : null;
                Plugin.Log.LogWarning("Diagnostic DawnLib UnlockLever : " + __exception.GetType().Name + " ; lune notée " + (key != null ? key.ToString() : "AUCUNE") + " ; joueurs comptés " + (d != null ? d.Count.ToString() : "?") + ".");
            }
            catch (Exception) { }
            return __exception;
        }
    }

    // =====================================================================
    // (19) Boombas : déclenchées aussi par les monstres
    //
    //   Correctif : après chaque DoAIInterval, côté serveur, si la boomba
    //     est vivante et pas encore partie (hasExploded / explosionRequested
    //     / detonationStarted), on cherche un monstre vivant qui la touche
    //     (sa boîte élargie de 0,15 m). S'il y en a un, et que le réglage
    //     « BoombaAllMobs » de FairAI l'autorise (ou que FairAI est absent),
    //     l'explosion est demandée comme pour un joueur.
    // =====================================================================
    internal static class BoombaMonstersFix
    {
        private static Type _roomba;
        private static MethodInfo _request;
        private static MethodInfo _canMob;
        private static FieldInfo _hasExploded;
        private static FieldInfo _requested;
        private static FieldInfo _detonation;
        /// <summary>
        /// The buffer is shared, and overlaps beyond 24 are not seen in that interval.
        /// </summary>
        private static readonly Collider[] _hits = new Collider[24];
        private static int _triggered;

        internal static bool Apply(Harmony h)
        {
            _roomba = TypeIndex.Find("LethalThings.MonoBehaviours.RoombaAI");
            if (_roomba == null)
                return false;
            MethodInfo tick = AccessTools.Method(_roomba, "DoAIInterval");
            _request = AccessTools.Method(_roomba, "RequestExplosion");
            _hasExploded = AccessTools.Field(_roomba, "hasExploded");
            _requested = AccessTools.Field(_roomba, "explosionRequested");
            _detonation = AccessTools.Field(_roomba, "detonationStarted");
            Type fa = TypeIndex.Find("FairAI.Plugin");
            _canMob = fa != null ? AccessTools.Method(fa, "CanMob", new Type[] { typeof(string), typeof(string), typeof(string) }) : null;
            if (tick == null || _request == null || _hasExploded == null)
                return false;
            h.Patch(tick, postfix: new HarmonyMethod(typeof(BoombaMonstersFix), "Postfix"));
            Plugin.Log.LogInfo("Boombas : déclenchées aussi par les monstres (réglage de FairAI " + (_canMob != null ? "respecté" : "absent : tous les monstres") + ").");
            return true;
        }

        private static bool Flag(FieldInfo f, object o)
        {
            // A missing field or a non-bool value reads as false. _requested and _detonation are
            // not required by Apply.
            return f != null && f.GetValue(o) is bool && (bool)f.GetValue(o);
        }

        private static void Postfix(object __instance)
        {
            try
            {
                EnemyAI self = __instance as EnemyAI;
                // Only the server requests the explosion, and never for a dead boomba.
                if (self == null || !self.IsServer || self.isEnemyDead)
                    return;
                if (Flag(_hasExploded, __instance) || Flag(_requested, __instance) || Flag(_detonation, __instance))
                    return;
                Collider col = self.GetComponent<Collider>();
                if (col == null)
                    return;
                Bounds b = col.bounds;
                // The box is axis-aligned like Bounds and grows by 0.15 on each half-extent.
                // Example: extents (0.3, 0.2, 0.3) become (0.45, 0.35, 0.45), a 0.9 × 0.7 × 0.9
                // box. All layers are searched, and triggers count.
                int n = Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * 0.15f, _hits, Quaternion.identity, -1, QueryTriggerInteraction.Collide);
                for (int i = 0; i < n; i++)
                {
                    EnemyAICollisionDetect c = _hits[i] != null ? _hits[i].GetComponent<EnemyAICollisionDetect>() : null;
                    EnemyAI monster = c != null ? c.mainScript : null;
                    // Only other living monsters count. Other boombas are excluded by exact
                    // runtime type.
                    if (monster == null || monster == self || monster.isEnemyDead || monster.enemyType == null || monster.GetType() == _roomba)
                        continue;
                    string nm = monster.enemyType.enemyName ?? "";
                    // CanMob is called as (setting, ".Boomba", monster name), with a null name
                    // passed as "". When FairAI is absent, every monster triggers.
                    if (_canMob != null && !(bool)_canMob.Invoke(null, new object[] { "BoombaAllMobs", ".Boomba", nm }))
                        continue;
                    _request.Invoke(__instance, null);
                    if (_triggered++ < 5)
                        Plugin.Log.LogInfo("Boombas : « " + nm + " » a marché sur une Boomba : déclenchée comme pour un joueur.");
                    // At most one request is made per interval; the first matching monster ends
                    // the scan.
                    return;
                }
            }
            catch (Exception x)
            {
                Plugin.Log.LogWarning("Boombas : vérification des monstres impossible (" + x.GetType().Name + " : " + x.Message + ").");
            }
        }
    }
}
