/*
 * Gives grabbable items a scan node when their prefab lacks one, by hooking GrabbableObject.Start
 * and SetScrapValue with raised Harmony priority. Both hooks go through EnsureScanNode. It either
 * returns the existing node, adding a BoxCollider if that node has no collider, or builds a child
 * ScanNode object. The new node's layer, tag, trigger flag, rigidbody and ranges come from static
 * fields that FindTemplate fills once from a game scrap prefab. The node's box is the inverse of
 * the item's lossy scale and is placed at the item's solid hitbox center or its meshes' center.
 * SetScrapValuePrefix writes the value itself only while the node is missing or inactive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    /// <summary>
    /// Objets sans scan node
    ///
    /// Un objet dont le prefab n'a pas de ScanNodeProperties ne peut pas être
    /// scanné, et le <c>SetScrapValue</c> du jeu cherche ce repère pour y
    /// écrire la valeur.
    ///
    /// On ajoute donc un repère, au démarrage de l'objet ou au premier
    /// <c>SetScrapValue</c>, aux scraps et, si <see cref="ToolsToo"/> et sans
    /// ScannableTools, aux outils ; jamais aux corps. Ses réglages sont pris
    /// sur le repère d'un scrap du jeu. Tant que le repère n'est pas actif,
    /// la valeur est posée directement, sans passer par le jeu.
    ///
    /// Un repère existant sans collider en reçoit un.
    /// </summary>
    internal static class ScanNodeFix
    {
        /// <summary>
        /// When false, only scrap gets a node. When true, tools get one too unless ScannableTools
        /// was detected in Apply.
        /// </summary>
        internal static bool ToolsToo = true;
        /// <summary>
        /// Caps the Logged set, so info lines stop after 200 distinct keys.
        /// </summary>
        private const int MaxLogged = 200;
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static bool _scannableTools;
        /// <summary>
        /// Set only once the item list exists, so calls made before StartOfRound is ready try again
        /// later.
        /// </summary>
        private static bool _templateSearched;
        /// <summary>
        /// Null means the created node keeps its default tag.
        /// </summary>
        private static string _tag;
        /// <summary>
        /// Fallback settings used when no template scrap qualifies. FindTemplate overwrites them
        /// from the first suitable prefab, and sets the layer from the ScanNode layer name when
        /// that layer exists.
        /// </summary>
        private static int _layer = 22;
        private static bool _isTrigger = true;
        private static bool _templateHasBody;
        private static int _minRange = 1;
        private static int _maxRange = 13;
        private static bool _lineOfSight = true;
        private static string _templateName = "valeurs par défaut";
        /// <summary>
        /// Ensures only the first exception from either hook is logged.
        /// </summary>
        private static bool _errorLogged;

        /// <summary>
        /// Returns false without patching if either method is missing. SetScrapValue is looked up
        /// by its single int parameter.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            MethodInfo start = AccessTools.Method(typeof(GrabbableObject), "Start");
            MethodInfo setScrap = AccessTools.Method(typeof(GrabbableObject), "SetScrapValue", new Type[] { typeof(int) });
            if (start == null || setScrap == null) return false;
            // With ScannableTools, tools are left to it.
            _scannableTools = TypeIndex.Find("ScannableTools.GrabbableObjectPatch") != null;
            // A higher Harmony priority makes these prefixes run before normal-priority prefixes
            // on the same methods.
            h.Patch(start, prefix: new HarmonyMethod(typeof(ScanNodeFix), nameof(StartPrefix)) { priority = Priority.HigherThanNormal });
            h.Patch(setScrap, prefix: new HarmonyMethod(typeof(ScanNodeFix), nameof(SetScrapValuePrefix)) { priority = Priority.HigherThanNormal });
            return true;
        }

        /// <summary>
        /// The exception is caught so a failure here never stops the game's own Start.
        /// </summary>
        private static void StartPrefix(GrabbableObject __instance)
        {
            try { EnsureScanNode(__instance); }
            catch (Exception e) { LogErrorOnce(e); }
        }

        /// <summary>
        /// Returning true runs the game's SetScrapValue, and returning false skips it. The first
        /// lookup only finds active nodes, while EnsureScanNode also finds inactive ones. An
        /// inactive item therefore ends with the value written directly into both the item and its
        /// node.
        /// </summary>
        private static bool SetScrapValuePrefix(GrabbableObject __instance, int setValueTo)
        {
            try
            {
                if (__instance == null || __instance.GetComponentInChildren<ScanNodeProperties>() != null)
                    return true;
                ScanNodeProperties node = EnsureScanNode(__instance);
                // A node just created under an active item is active, so the game's method can run
                // normally and update it.
                if (node != null && node.gameObject.activeInHierarchy) return true;
                __instance.scrapValue = setValueTo;
                if (node != null)
                {
                    node.scrapValue = setValueTo;
                    // Same subtext format the created node starts with.
                    node.subText = "Value: $" + setValueTo;
                }
                return false;
            }
            catch (Exception e) { LogErrorOnce(e); return true; }
        }

        /// <summary>
        /// An existing node, even an inactive one, is handled before the body check, so a body that
        /// already has a node still gets a collider. Null is returned for items without properties,
        /// for bodies and for excluded tools.
        /// </summary>
        private static ScanNodeProperties EnsureScanNode(GrabbableObject item)
        {
            if (item == null || item.itemProperties == null) return null;
            ScanNodeProperties existing = item.GetComponentInChildren<ScanNodeProperties>(true);
            if (existing != null) { EnsureCollider(item, existing); return existing; }
            bool scrap = item.itemProperties.isScrap;
            // Bodies never get a node.
            if (item is RagdollGrabbableObject) return null;
            // Tools pass only when ToolsToo is on and ScannableTools was not found.
            if (!scrap && !(ToolsToo && !_scannableTools)) return null;
            FindTemplate();
            string name = item.itemProperties.itemName;
            // When itemName is empty, falls back to the GameObject name without its clone suffix.
            if (string.IsNullOrEmpty(name)) name = item.gameObject.name.Replace("(Clone)", "").Trim();
            GameObject node = new GameObject("ScanNode");
            node.layer = _layer;
            if (!string.IsNullOrEmpty(_tag))
            {
                // Assigning a tag that is not defined throws in Unity, and the node then keeps its
                // default tag.
                try { node.tag = _tag; }
                catch (Exception) { }
            }
            Transform nt = node.transform;
            // Passing false keeps the position, rotation and scale set below relative to the item.
            nt.SetParent(item.transform, false);
            nt.localPosition = LocalCenter(item);
            nt.localRotation = Quaternion.identity;
            nt.localScale = Vector3.one;
            // The node must stay the same size whatever the item's scale is.
            BoxCollider col = node.AddComponent<BoxCollider>();
            col.isTrigger = _isTrigger;
            // For a lossy scale of 0.5 on every axis, the box is 2 units in local space, which is
            // 1 unit in world space.
            col.size = LocalBoxSize(item.transform);
            // A kinematic, gravity-free rigidbody is added when the template node had one or the
            // item has one, so the node never moves by itself.
            if (_templateHasBody || item.GetComponent<Rigidbody>() != null)
            {
                Rigidbody body = node.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
            }
            ScanNodeProperties props = node.AddComponent<ScanNodeProperties>();
            props.headerText = name;
            props.creatureScanID = -1;
            props.minRange = _minRange;
            props.maxRange = _maxRange;
            props.requiresLineOfSight = _lineOfSight;
            // Type 2 is the same value FindTemplate requires from a scrap template. Tools get 0.
            props.nodeType = scrap ? 2 : 0;
            // Shows the item's scrapValue at creation time. Later SetScrapValue calls update it.
            props.scrapValue = scrap ? item.scrapValue : 0;
            props.subText = scrap ? "Value: $" + item.scrapValue : "";
            // The count check comes first, so no new keys are stored once MaxLogged is reached.
            if (Logged.Count < MaxLogged && Logged.Add(name))
                Plugin.Log.LogInfo("Scan : repère ajouté à « " + name + " » (" + (scrap ? "scrap" : "outil") + ", modèle : " + _templateName + ").");
            return props;
        }

        /// <summary>
        /// Some items have a scan node without a collider : it cannot be
        /// scanned.
        /// </summary>
        private static void EnsureCollider(GrabbableObject item, ScanNodeProperties node)
        {
            // Any kind of collider counts. Only a missing one leads to adding a box.
            if (node == null || node.GetComponent<Collider>() != null) return;
            FindTemplate();
            BoxCollider col = node.gameObject.AddComponent<BoxCollider>();
            col.isTrigger = _isTrigger;
            // Sized from the node's own lossy scale, since the box sits on the node itself.
            col.size = LocalBoxSize(node.transform);
            if (node.GetComponent<Rigidbody>() == null && (_templateHasBody || item.GetComponent<Rigidbody>() != null))
            {
                Rigidbody body = node.gameObject.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
            }
            string name = item.itemProperties != null ? item.itemProperties.itemName : item.name;
            // The collider| prefix keeps these keys apart from the plain item names used for
            // created nodes.
            if (Logged.Count < MaxLogged && Logged.Add("collider|" + name))
                Plugin.Log.LogInfo("Scan : zone de scan ajoutée au repère de « " + name + " », qui n'en avait pas.");
        }

        /// <summary>
        /// A trigger BoxCollider on the item is ignored. Otherwise each mesh-bounds center is
        /// converted into the item's local space and the center of the box enclosing those points
        /// is used. Meshes centered at (0,0,0) and (0,1,0) give (0,0.5,0). Skinned meshes are tried
        /// only when no MeshFilter has a mesh, and zero is returned when neither kind has one.
        /// </summary>
        private static Vector3 LocalCenter(GrabbableObject item)
        {
            Transform parent = item.transform;
            BoxCollider hitbox = item.GetComponent<BoxCollider>();
            if (hitbox != null && !hitbox.isTrigger) return Clamp(hitbox.center);
            // Center of the meshes' own centers, not of their full bounds.
            Bounds bounds = default(Bounds);
            bool found = false;
            foreach (MeshFilter mf in item.GetComponentsInChildren<MeshFilter>())
            {
                if (mf == null || mf.sharedMesh == null) continue;
                Vector3 c = parent.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
                if (!found) { bounds = new Bounds(c, Vector3.zero); found = true; } else bounds.Encapsulate(c);
            }
            if (!found)
                foreach (SkinnedMeshRenderer sre in item.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (sre == null || sre.sharedMesh == null) continue;
                    Vector3 c = parent.InverseTransformPoint(sre.transform.TransformPoint(sre.sharedMesh.bounds.center));
                    if (!found) { bounds = new Bounds(c, Vector3.zero); found = true; } else bounds.Encapsulate(c);
                }
            if (!found) return Vector3.zero;
            return Clamp(bounds.center);
        }

        /// <summary>
        /// Points 10 units or more from the item origin become zero. For example, (6,0,8) has a
        /// squared length of exactly 100 and is replaced.
        /// </summary>
        private static Vector3 Clamp(Vector3 local)
        {
            return local.sqrMagnitude < 100f ? local : Vector3.zero;
        }

        private static Vector3 LocalBoxSize(Transform parent)
        {
            Vector3 s = parent.lossyScale;
            return new Vector3(1f / Safe(s.x), 1f / Safe(s.y), 1f / Safe(s.z));
        }

        /// <summary>
        /// Takes the absolute value and clamps it to 0.01..100, so a zero scale never divides by
        /// zero. A scale of 0 gives a box size of 100, and a scale of 500 gives 0.01.
        /// </summary>
        private static float Safe(float v)
        {
            v = Mathf.Abs(v);
            return v < 0.01f ? 0.01f : (v > 100f ? 100f : v);
        }

        /// <summary>
        /// Copies the settings of the first game scrap whose prefab carries a
        /// scan node with a BoxCollider as a direct child. Searched once, as
        /// soon as the item list exists.
        /// </summary>
        private static void FindTemplate()
        {
            if (_templateSearched) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allItemsList == null || sor.allItemsList.itemsList == null) return;
            // Marked as searched before the loop, so if no scrap qualifies the defaults stay for
            // the whole session.
            _templateSearched = true;
            int scanNodeLayer = LayerMask.NameToLayer("ScanNode");
            // NameToLayer returns a negative number when the name is unknown, and the current
            // layer is then kept.
            if (scanNodeLayer >= 0) _layer = scanNodeLayer;
            List<Item> items = sor.allItemsList.itemsList;
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                if (item == null || !item.isScrap || item.spawnPrefab == null) continue;
                ScanNodeProperties node = item.spawnPrefab.GetComponentInChildren<ScanNodeProperties>(true);
                // Requires node type 2 and the node being a direct child of the prefab root.
                if (node == null || node.nodeType != 2 || node.transform.parent != item.spawnPrefab.transform) continue;
                BoxCollider col;
                if (!node.TryGetComponent<BoxCollider>(out col)) continue;
                _layer = node.gameObject.layer;
                _tag = node.gameObject.tag;
                // Untagged becomes null so new nodes skip the tag assignment.
                if (_tag == "Untagged") _tag = null;
                _isTrigger = col.isTrigger;
                _templateHasBody = node.GetComponent<Rigidbody>() != null;
                _minRange = node.minRange;
                // A maxRange of zero or less falls back to 13.
                _maxRange = node.maxRange > 0 ? node.maxRange : 13;
                _lineOfSight = node.requiresLineOfSight;
                _templateName = item.itemName;
                return;
            }
        }

        /// <summary>
        /// _errorLogged is never reset, so every later error stays silent.
        /// </summary>
        private static void LogErrorOnce(Exception e)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            Plugin.Log.LogWarning("Scan : impossible d'ajouter un repère de scan (" + e.GetType().Name + " : " + e.Message + ").");
        }
    }
}
