/*
 * Patches a save handler found by type name so that items whose Item asset lacks a DawnInfo value
 * no longer stop the save, and re-creates some of them on load. Apply resolves the handler, the
 * DawnInfo property and NetworkObject.IsSceneObject by reflection, then hooks the save, the load
 * and ResetSavedGameValues. Before a save on the host, SavePrefix sorts each non-scene
 * GrabbableObject in one of three ways: it borrows DawnInfo from a matching Item, hides the object
 * by flagging it as a scene object, or serializes it into Pending and hides it. SaveFinalizer
 * restores every flag recorded in Hidden whether the save threw or not. SavePostfix writes Pending
 * to the current ES3 save file, and LoadPostfix parses those lines back into spawned objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace PeldaRex
{
    /// <summary>
    /// DawnLib - sauvegarde d'une partie.
    ///
    /// DawnLib reconnaît l'Item de chaque objet à sauvegarder par son champ
    /// "DawnInfo". Un objet dont l'Item n'en a pas l'arrête sur une exception.
    ///
    /// - Une copie d'un Item du jeu (même <c>spawnPrefab</c>) reçoit l'info
    ///   DawnLib de l'Item d'origine : DawnLib la sauvegarde normalement.
    /// - Un objet sauvegardé par son propre mod (Diversity Remastered, joueur
    ///   rétréci de Little Company) est juste masqué à DawnLib.
    /// - Un autre objet du vaisseau est masqué à DawnLib et enregistré à part,
    ///   dans la save ES3 de la partie, pour être recréé au chargement... mais
    ///   seulement s'il est reconnu (<see cref="CanRecreate"/>).
    ///
    /// Les objets masqués sont rendus tels quels à la fin de la sauvegarde.
    /// </summary>
    internal static class DawnItemSaveFix
    {
        /// <summary>
        /// ES3 key inside the current save file that holds one pipe-separated line per extra item.
        /// SavePostfix writes it and LoadPostfix reads it. It is deleted when nothing is pending or
        /// when ResetSavedGameValues runs on the host.
        /// </summary>
        private const string SaveKey = "PeldaRex_ObjetsHorsDawnLib";
        /// <summary>
        /// Compared with GetType().FullName. It counts as a SavedByOwnMod case and also selects a
        /// different log message.
        /// </summary>
        private const string GrabbablePlayer = "LittleCompany.components.GrabbablePlayerObject";
        /// <summary>
        /// Lines built by SavePrefix for the current save and consumed by SavePostfix. The list is
        /// cleared at the start of every SavePrefix, so a client save leaves it empty.
        /// </summary>
        private static readonly List<string> Pending = new List<string>();
        /// <summary>
        /// Keys of the form category:itemName, so each message is logged once per item name and
        /// category for the whole session. This set is never cleared.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Each NetworkObject hidden during the current save, paired with its previous
        /// IsSceneObject value. SaveFinalizer writes those values back and empties the list.
        /// </summary>
        private static readonly List<KeyValuePair<NetworkObject, object>> Hidden = new List<KeyValuePair<NetworkObject, object>>();
        /// <summary>
        /// Used to read and write the DawnInfo value directly on Item instances. Apply sets it
        /// before any patch is installed.
        /// </summary>
        private static PropertyInfo _dawnInfo;
        /// <summary>
        /// May stay null if the property is not found, in which case HideFromDawn does nothing.
        /// </summary>
        private static PropertyInfo _isSceneObject;

        /// <summary>
        /// Returns false without installing any patch when a reflected type, the DawnInfo property
        /// or one of the three target methods is missing. In that case none of the handlers below
        /// ever run.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type iDawnObject = TypeIndex.Find("Dawn.Interfaces.IDawnObject");
            Type handler = TypeIndex.Find("Dawn.Internal.ItemSaveDataHandler");
            // The IsAssignableFrom check guarantees that the interface property can be read and
            // written on Item instances.
            if (iDawnObject == null || handler == null || !iDawnObject.IsAssignableFrom(typeof(Item)))
                return false;
            _dawnInfo = iDawnObject.GetProperty("DawnInfo");
            MethodInfo save = AccessTools.Method(handler, "SaveAllItems");
            MethodInfo load = AccessTools.Method(handler, "LoadSavedItems");
            MethodInfo fired = AccessTools.Method(typeof(GameNetworkManager), "ResetSavedGameValues");
            if (_dawnInfo == null || save == null || load == null || fired == null)
                return false;
            _isSceneObject = AccessTools.Property(typeof(NetworkObject), "IsSceneObject");
            // The finalizer runs even when SaveAllItems throws, so hidden objects get their flag
            // back. The postfix only runs when the save returns normally, so Pending reaches ES3
            // only after that save completed.
            h.Patch(save,
                prefix: new HarmonyMethod(typeof(DawnItemSaveFix), nameof(SavePrefix)),
                postfix: new HarmonyMethod(typeof(DawnItemSaveFix), nameof(SavePostfix)),
                finalizer: new HarmonyMethod(typeof(DawnItemSaveFix), nameof(SaveFinalizer)));
            h.Patch(load, postfix: new HarmonyMethod(typeof(DawnItemSaveFix), nameof(LoadPostfix)));
            h.Patch(fired, postfix: new HarmonyMethod(typeof(DawnItemSaveFix), nameof(FiredPostfix)));
            return true;
        }

        /// <summary>
        /// Any reflection exception is swallowed, so a null result means either no item or no
        /// readable DawnInfo.
        /// </summary>
        private static object InfoOf(Item item)
        {
            try { return item != null ? _dawnInfo.GetValue(item, null) : null; }
            catch { return null; }
        }

        /// <summary>
        /// L'Item d'origine d'une copie sans info DawnLib, reconnu à son
        /// <c>spawnPrefab</c>. Seul un Item qui a une info DawnLib compte ;
        /// sinon la copie n'est rattachée à rien.
        /// </summary>
        private static Item FindOriginal(Item copy)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null || sor.allItemsList.itemsList == null) return null;
            // Without this check, a copy with a null prefab would match any listed Item whose
            // prefab is also null.
            if (copy.spawnPrefab == null) return null;
            foreach (Item item in sor.allItemsList.itemsList)
            {
                // Items are scanned in list order. The first Item that has DawnInfo and the same
                // prefab reference wins, and later matches are ignored.
                if (item == null || item == copy) continue;
                if (InfoOf(item) == null) continue;
                if (item.spawnPrefab == copy.spawnPrefab) return item;
            }
            return null;
        }

        /// <summary>
        /// Round-trip format with invariant culture, so float.Parse in LoadPostfix gets the same
        /// value back whatever the locale's decimal separator is.
        /// </summary>
        private static string Num(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Checks are made in this order: scene objects and objects that already have DawnInfo are
        /// left alone, then a matching original is tried, then own-mod objects are hidden, then the
        /// ship/elevator filter and CanRecreate apply. Only objects that pass all of these are
        /// serialized.
        /// </summary>
        private static void SavePrefix()
        {
            Pending.Clear();
            if (!Plugin.IsHost) return;
            int fixes = 0;
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (g == null || g.itemProperties == null || g.NetworkObject == null) continue;
                // Hidden objects are given this same flag, which is why DawnLib skips them like
                // scene objects.
                if (g.NetworkObject.IsSceneObject == true) continue;
                if (InfoOf(g.itemProperties) != null) continue;
                Item original = FindOriginal(g.itemProperties);
                if (original != null)
                {
                    // This writes onto the shared Item asset. Every object using that Item is
                    // fixed at once, and later objects of that Item pass the earlier DawnInfo
                    // check in this and future saves.
                    _dawnInfo.SetValue(g.itemProperties, InfoOf(original), null);
                    fixes++;
                    if (Logged.Add("ok:" + g.itemProperties.itemName))
                        Plugin.Log.LogInfo("Sauvegarde : « " + g.itemProperties.itemName + " » est une copie d'Item sans info DawnLib, rattachée à l'Item d'origine : elle sera sauvegardée.");
                    continue;
                }
                if (SavedByOwnMod(g))
                {
                    HideFromDawn(g.NetworkObject);
                    if (Logged.Add("own-mod:" + g.itemProperties.itemName))
                        Plugin.Log.LogInfo(g.GetType().FullName == GrabbablePlayer
                            ? "Sauvegarde : « " + g.itemProperties.itemName + " » est un joueur rétréci (Little Company), pas un objet : DawnLib ne le sauvegarde pas."
                            : "Sauvegarde : « " + g.name.Replace("(Clone)", "") + " » est sauvegardé par son propre mod (" + g.GetType().Namespace + ") : DawnLib n'a pas à le signaler.");
                    continue;
                }
                // Objects outside both the ship room and the elevator are neither hidden nor
                // recorded, so DawnLib still sees them as they are.
                if (!g.isInShipRoom && !g.isInElevator) continue;
                if (!CanRecreate(g.itemProperties))
                {
                    if (Logged.Add("lost:" + g.itemProperties.itemName))
                        Plugin.Log.LogWarning("Sauvegarde : « " + g.itemProperties.itemName + " » n'a aucune info DawnLib et n'est pas dans la liste des objets du jeu : impossible de le recréer, il ne sera pas gardé.");
                    continue;
                }
                Transform t = g.transform;
                // Y is stored minus the Item's verticalOffset plus 0.02, and LoadPostfix reverses
                // this. With an offset of 0.1 and y = 5.0 the line holds 4.92, and the object
                // comes back at 5.0 for the same Item.
                Vector3 p = t.position;
                Vector3 e = t.rotation.eulerAngles;
                int data = 0;
                // Item data is read only when the Item asks to save a variable. If
                // GetItemDataToSave throws, the stored value stays 0.
                try { if (g.itemProperties.saveItemVariable) data = g.GetItemDataToSave(); } catch { }
                // Fields in order: 0 name, 1 to 3 position, 4 to 6 Euler angles, 7 scrap value, 8
                // item data, 9 prefab name (empty when there is none). Pipes inside names become
                // slashes so the split on load still yields ten fields.
                Pending.Add(string.Join("|", new string[] {
                    g.itemProperties.itemName.Replace("|", "/"),
                    Num(p.x), Num(p.y - g.itemProperties.verticalOffset + 0.02f), Num(p.z),
                    Num(e.x), Num(e.y), Num(e.z),
                    g.scrapValue.ToString(CultureInfo.InvariantCulture),
                    data.ToString(CultureInfo.InvariantCulture),
                    g.itemProperties.spawnPrefab != null ? g.itemProperties.spawnPrefab.name.Replace("|", "/") : ""
                }));
                // Hidden only after the line is built, so DawnLib does not also try to save it.
                HideFromDawn(g.NetworkObject);
                if (Logged.Add("own:" + g.itemProperties.itemName))
                    Plugin.Log.LogInfo("Sauvegarde : « " + g.itemProperties.itemName + " » n'a aucune info DawnLib : enregistré à part par Fixes (DawnLib n'a plus à le signaler).");
            }
            // Counts only the objects that borrowed DawnInfo, not the hidden or recorded ones.
            if (fixes > 0)
                Plugin.Log.LogInfo("Sauvegarde : " + fixes + " objet(s) rattaché(s) à leur Item d'origine pour DawnLib.");
        }

        /// <summary>
        /// Les objets dont le mod a sa propre sauvegarde : ceux de Diversity
        /// Remastered et les joueurs rétrécis de Little Company.
        /// </summary>
        private static bool SavedByOwnMod(GrabbableObject g)
        {
            // A null FullName becomes empty so the comparisons cannot throw. The prefix test is
            // ordinal.
            string fullName = g.GetType().FullName ?? "";
            return fullName.StartsWith("DiversityRemastered.", StringComparison.Ordinal) || fullName == GrabbablePlayer;
        }

        /// <summary>
        /// Vrai si un Item du jeu porte le même nom et a un <c>spawnPrefab</c> :
        /// c'est par lui que l'objet est recréé au chargement.
        /// </summary>
        private static bool CanRecreate(Item item)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (item == null || sor == null || sor.allItemsList == null || sor.allItemsList.itemsList == null) return false;
            foreach (Item known in sor.allItemsList.itemsList)
                if (known != null && known.itemName == item.itemName && known.spawnPrefab != null) return true;
            return false;
        }

        /// <summary>Fait passer l'objet pour un objet de scène le temps de la sauvegarde, pour que DawnLib l'ignore.</summary>
        private static void HideFromDawn(NetworkObject no)
        {
            if (_isSceneObject == null || no == null) return;
            try
            {
                // The old value is recorded before it is overwritten. If the read throws, nothing
                // is recorded. If only the write throws, the restore later writes back the
                // unchanged value.
                Hidden.Add(new KeyValuePair<NetworkObject, object>(no, _isSceneObject.GetValue(no, null)));
                _isSceneObject.SetValue(no, true, null);
            }
            catch { }
        }

        /// <summary>
        /// Errors while restoring are ignored per object so the remaining ones are still restored.
        /// Returning __exception unchanged lets any save exception propagate afterwards.
        /// </summary>
        private static Exception SaveFinalizer(Exception __exception)
        {
            foreach (KeyValuePair<NetworkObject, object> h in Hidden)
                try { if (h.Key != null) _isSceneObject.SetValue(h.Key, h.Value, null); } catch { }
            Hidden.Clear();
            return __exception;
        }

        /// <summary>
        /// With nothing pending, a key left by an earlier save is deleted so that LoadPostfix does
        /// not recreate items that are no longer in the ship.
        /// </summary>
        private static void SavePostfix()
        {
            if (!Plugin.IsHost) return;
            string save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (string.IsNullOrEmpty(save)) return;
            try
            {
                if (Pending.Count > 0)
                {
                    ES3.Save(SaveKey, Pending.ToArray(), save);
                    Plugin.Log.LogInfo("Sauvegarde : " + Pending.Count + " objet(s) sans info DawnLib enregistré(s) à part.");
                }
                else if (ES3.KeyExists(SaveKey, save)) ES3.DeleteKey(SaveKey, save);
            }
            catch (Exception e) { Plugin.Log.LogError("Sauvegarde des objets sans info DawnLib impossible.\n" + e); }
        }

        /// <summary>
        /// For each stored line, this finds a listed Item by name, preferring the one whose prefab
        /// name equals field 9. It then instantiates that Item under the elevator transform,
        /// restores the value and item data, and spawns it on the network.
        /// </summary>
        private static void LoadPostfix()
        {
            if (!Plugin.IsHost) return;
            StartOfRound sor = StartOfRound.Instance;
            string save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (sor == null || string.IsNullOrEmpty(save)) return;
            string[] pending;
            try
            {
                if (!ES3.KeyExists(SaveKey, save)) return;
                pending = ES3.Load<string[]>(SaveKey, save);
            }
            catch (Exception e) { Plugin.Log.LogError("Chargement des objets sans info DawnLib impossible.\n" + e); return; }
            int spawned = 0, missing = 0;
            List<string> unknown = new List<string>();
            foreach (string line in pending)
            {
                // An exception on one line, such as a parse failure, is logged with the raw line
                // and counted as missing without stopping the other lines.
                try
                {
                    string[] v = line.Split('|');
                    // Lines with fewer than nine fields are skipped without being counted. A line
                    // with exactly nine fields has no prefab name, so it uses the first name
                    // match.
                    if (v.Length < 9) continue;
                    // Entries whose name contains Floppy, ignoring case, are dropped silently and
                    // are not counted as missing.
                    if (v[0].IndexOf("Floppy", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    Item item = null;
                    foreach (Item known in sor.allItemsList.itemsList)
                    {
                        if (known == null || known.itemName != v[0] || known.spawnPrefab == null) continue;
                        // An exact prefab-name match ends the search. Otherwise the first Item
                        // with this name is kept as the fallback.
                        if (v.Length > 9 && known.spawnPrefab.name == v[9]) { item = known; break; }
                        if (item == null) item = known;
                    }
                    if (item == null)
                    {
                        missing++;
                        unknown.Add(v[0] + (v.Length > 9 ? " (" + v[9] + ")" : ""));
                        continue;
                    }
                    CultureInfo c = CultureInfo.InvariantCulture;
                    Vector3 pos = new Vector3(float.Parse(v[1], c), float.Parse(v[2], c) + item.verticalOffset - 0.02f, float.Parse(v[3], c));
                    Quaternion rot = Quaternion.Euler(float.Parse(v[4], c), float.Parse(v[5], c), float.Parse(v[6], c));
                    GameObject obj = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, rot, sor.elevatorTransform);
                    GrabbableObject g = obj.GetComponent<GrabbableObject>();
                    // A prefab without a GrabbableObject is destroyed before it is ever spawned
                    // and is counted as missing.
                    if (g == null) { UnityEngine.Object.Destroy(obj); missing++; continue; }
                    // Marks the object as landed, kept through rounds and inside the ship, which
                    // matches where it was when recorded.
                    g.fallTime = 1f;
                    g.hasHitGround = true;
                    g.scrapPersistedThroughRounds = true;
                    g.isInElevator = true;
                    g.isInShipRoom = true;
                    int value = int.Parse(v[7], c);
                    // A non-scrap Item, or a stored value of zero or less, keeps the value the
                    // prefab starts with.
                    if (item.isScrap && value > 0) g.SetScrapValue(value);
                    if (item.saveItemVariable) g.LoadItemSaveData(int.Parse(v[8], c));
                    // Spawned last, after the value and item data are set. Passing false keeps the
                    // object from being destroyed with the scene.
                    g.NetworkObject.Spawn(false);
                    spawned++;
                }
                catch (Exception e) { missing++; Plugin.Log.LogWarning("Objet sans info DawnLib non recréé (" + line + ") : " + e.Message); }
            }
            Plugin.Log.LogInfo("Chargement : " + spawned + " objet(s) sans info DawnLib recréé(s)" + (missing > 0 ? ", " + missing + " introuvable(s)" + (unknown.Count > 0 ? " (objet inconnu de ce jeu : " + string.Join(", ", unknown.ToArray()) + ")" : "") : "") + ".");
        }

        /// <summary>
        /// Only the hosting instance touches the save file, and errors while deleting the key are
        /// ignored.
        /// </summary>
        private static void FiredPostfix(GameNetworkManager __instance)
        {
            if (__instance == null || !__instance.isHostingGame) return;
            try { if (ES3.KeyExists(SaveKey, __instance.currentSaveFileName)) ES3.DeleteKey(SaveKey, __instance.currentSaveFileName); }
            catch { }
        }
    }
}
