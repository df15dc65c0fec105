/*
 * Patches ImmersiveEntrance so that an inside entrance with no view blocker still gets usable
 * entrance objects. After GetEntranceObjects returns, Postfix turns the entrance's own panel mesh
 * into a view blocker. When the entrance has no visible mesh, PorteModelee uses the nearest
 * modelled door as the left door instead. Missing frame and door parts become empty children made
 * by Vide. PivotPostfix then moves the portal pivot, but only for entrances that PorteModelee
 * marked with a QuareriaCacheVueVide child.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    internal static class ImmersiveEntrancePanelFix
    {
        /// <summary>
        /// Flow names and "porte|" and "pivot|" keys already logged, so each message appears once.
        /// </summary>
        private static readonly HashSet<string> Dits = new HashSet<string>();

        // ViewBlocker / DoorFrame / DoorLeft / DoorRight : champs d'EntranceObjects, vérifiés dans Apply.
        private static FieldInfo _vb, _frame, _left, _right;

        /// <summary>
        /// Returns false and patches nothing unless the helper takes an EntranceTeleport, returns
        /// exactly EntranceObjects, and all four fields exist; a missing InitializePivot only drops
        /// the pivot patch, and Apply still returns true.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type t = TypeIndex.Find("com.github.zehsteam.ImmersiveEntrance.Helpers.EntranceObjectsHelper");
            Type eo = TypeIndex.Find("com.github.zehsteam.ImmersiveEntrance.Objects.EntranceObjects");
            MethodInfo m = t != null ? AccessTools.Method(t, "GetEntranceObjects", new Type[] { typeof(EntranceTeleport) }) : null;
            if (m == null || eo == null || m.ReturnType != eo) return false;

            _vb = AccessTools.Field(eo, "ViewBlocker");
            _frame = AccessTools.Field(eo, "DoorFrame");
            _left = AccessTools.Field(eo, "DoorLeft");
            _right = AccessTools.Field(eo, "DoorRight");
            if (_vb == null || _frame == null || _left == null || _right == null) return false;

            h.Patch(m, postfix: new HarmonyMethod(typeof(ImmersiveEntrancePanelFix), "Postfix"));

            // Le pivot du portail est reposé devant l'entrée, face à la pièce.
            Type dp = TypeIndex.Find("com.github.zehsteam.ImmersiveEntrance.MonoBehaviours.DoorPortal");
            MethodInfo pivot = dp != null ? AccessTools.Method(dp, "InitializePivot", Type.EmptyTypes) : null;
            if (pivot != null)
                h.Patch(pivot, postfix: new HarmonyMethod(typeof(ImmersiveEntrancePanelFix), "PivotPostfix"));
            else Plugin.Log.LogWarning("ImmersiveEntrance : DoorPortal.InitializePivot introuvable ; le portail du Foyer resterait de travers.");
            return true;
        }

        /// <summary>
        /// Entrée intérieure sans cache-vue : une copie de la cloison de l'entrée en tient lieu
        /// (ou, sans cloison visible, la porte modélisée voisine), et des objets vides remplacent
        /// le cadre et les battants absents.
        /// </summary>
        private static void Postfix(EntranceTeleport entranceTeleport, object __result)
        {
            try
            {
                if (__result == null || entranceTeleport == null) return;
                if (entranceTeleport.isEntranceToBuilding) return;          // entrée extérieure : non concernée
                if (_vb.GetValue(__result) as GameObject != null) return;   // l'entrée a déjà son cache-vue

                Transform tr = entranceTeleport.transform;
                MeshRenderer mr = tr.GetComponent<MeshRenderer>();
                MeshFilter mf = tr.GetComponent<MeshFilter>();
                // A renderer, a filter and a mesh are all needed to copy the panel; otherwise the
                // door search takes over.
                if (mr == null || mf == null || mf.sharedMesh == null)
                {
                    // Pas de cloison visible sur l'entrée : on cherche la porte modélisée voisine.
                    PorteModelee(tr, __result);
                    return;
                }

                // Cache-vue = copie visuelle de la cloison, sans collider.
                GameObject cacheVue;
                // A child left by an earlier call is reused, so repeated calls on one entrance add
                // no further copies.
                Transform vieux = tr.Find("QuareriaCacheVue");
                if (vieux != null) cacheVue = vieux.gameObject; else
                {
                    cacheVue = new GameObject("QuareriaCacheVue");
                    cacheVue.layer = tr.gameObject.layer;
                    // Parenting without keeping the world position, then setting identity local
                    // values, places the copy exactly over the panel.
                    cacheVue.transform.SetParent(tr, false);
                    cacheVue.transform.localPosition = Vector3.zero;
                    cacheVue.transform.localRotation = Quaternion.identity;
                    cacheVue.transform.localScale = Vector3.one;
                }
                MeshFilter cf = cacheVue.GetComponent<MeshFilter>();
                if (cf == null) cf = cacheVue.AddComponent<MeshFilter>();
                // Mesh and materials are shared with the panel, not duplicated, and the shadow
                // settings are copied so the copy is lit the same way.
                cf.sharedMesh = mf.sharedMesh;
                MeshRenderer cr = cacheVue.GetComponent<MeshRenderer>();
                if (cr == null) cr = cacheVue.AddComponent<MeshRenderer>();
                cr.sharedMaterials = mr.sharedMaterials;
                cr.shadowCastingMode = mr.shadowCastingMode;
                cr.receiveShadows = mr.receiveShadows;
                mr.enabled = false;     // la copie remplace l'affichage de la cloison
                cacheVue.SetActive(true);

                // The copy is written into the returned EntranceObjects, so the caller sees it as
                // the view blocker.
                _vb.SetValue(__result, cacheVue);

                // Objets vides pour ce qui manque à l'intérieur.
                string ajoutes = "";
                // Each missing part becomes an empty child and its label is appended for the log,
                // giving for example " cadre battant droit" when the frame and right door are
                // missing.
                if (_frame.GetValue(__result) as GameObject == null) { _frame.SetValue(__result, Vide(tr, "QuareriaCadreVide")); ajoutes += " cadre"; }
                if (_left.GetValue(__result) as GameObject == null) { _left.SetValue(__result, Vide(tr, "QuareriaBattantGaucheVide")); ajoutes += " battant gauche"; }
                if (_right.GetValue(__result) as GameObject == null) { _right.SetValue(__result, Vide(tr, "QuareriaBattantDroitVide")); ajoutes += " battant droit"; }

                string cle = "?";
                try
                {
                    // At each step a field is tried first and then a property, to reach the
                    // current dungeon flow's name; any failure leaves "?", and the message is
                    // logged once per flow name.
                    Traverse d = Traverse.Create(RoundManager.Instance).Field("dungeonGenerator");
                    Traverse g = Traverse.Create(d.Field("Generator").GetValue() ?? d.Property("Generator").GetValue());
                    cle = (g.Field("DungeonFlow").GetValue() ?? g.Property("DungeonFlow").GetValue()) is UnityEngine.Object o ? o.name : "?";
                }
                catch (Exception) { }
                if (Dits.Add(cle))
                    Plugin.Log.LogInfo("ImmersiveEntrance : entrée intérieure de " + cle + " = simple panneau (« " + tr.name + " ») : le panneau sert de cache-vue"
                        + (ajoutes.Length > 0 ? ", objets vides pour :" + ajoutes + " (absents de cet intérieur)" : "")
                        + " ; avant : rien trouvé, aucun portail des deux côtés.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("ImmersiveEntrance : correctif du panneau d'entrée en échec : " + e.Message); }
        }

        /// <summary>
        /// Entrée sans cloison visible : la porte modélisée la plus proche (à moins de 1,2 m à
        /// l'horizontale et de 3 m en hauteur, hors de l'entrée) sert de battant gauche ; des
        /// objets vides tiennent lieu du cache-vue et de ce qui manque encore.
        /// </summary>
        private static void PorteModelee(Transform e, object res)
        {
            Transform porte = null;
            float dmin = 1.2f;
            // Every active Renderer is scanned; for each one, its own transform and up to three
            // ancestors are checked by name.
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                Transform x = r.transform;
                for (int i = 0; i < 4 && x != null; i++, x = x.parent)
                {
                    string n = x.name;
                    if (n.IndexOf("Door", StringComparison.OrdinalIgnoreCase) < 0
                        || n.IndexOf("Doorway", StringComparison.OrdinalIgnoreCase) >= 0   // passage, pas une porte
                        || n.IndexOf("Frame", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // The first name that passes ends the walk either way: it is rejected if it
                    // belongs to this entrance or to any entrance teleport, or if it is too far;
                    // otherwise it becomes the closest candidate.
                    if (x.IsChildOf(e) || x.GetComponentInParent<EntranceTeleport>() != null) break;
                    Vector3 d = x.position - e.position;
                    float l = new Vector2(d.x, d.z).magnitude;  // distance horizontale à l'entrée
                    // dmin starts at 1.2 and shrinks to each accepted distance, so the nearest
                    // door wins; an offset of (0.6, 1, 0.8) gives 1.0 and is accepted, and later
                    // doors must then be under 1.0.
                    if (l >= dmin || Mathf.Abs(d.y) >= 3f) break;
                    dmin = l; porte = x;
                    break;
                }
            }
            // With no door found, the result stays as the helper returned it.
            if (porte == null) return;

            // The empty view blocker's name, QuareriaCacheVueVide, is what PivotPostfix looks for;
            // the left door is always replaced by the found door, while the frame and right door
            // are filled only if they are missing.
            _vb.SetValue(res, Vide(e, "QuareriaCacheVueVide"));
            _left.SetValue(res, porte.gameObject);
            if (_frame.GetValue(res) as GameObject == null) _frame.SetValue(res, Vide(e, "QuareriaCadreVide"));
            if (_right.GetValue(res) as GameObject == null) _right.SetValue(res, Vide(e, "QuareriaBattantDroitVide"));
            // Logged once per door name; dmin is then the chosen door's horizontal distance.
            if (Dits.Add("porte|" + porte.name))
                Plugin.Log.LogInfo("ImmersiveEntrance : entrée intérieure « " + e.name
                    + " » sans panneau : la porte de la pièce « " + porte.name + " » (à " + dmin.ToString("0.00")
                    + " m) sert de battant, caché quand le portail montre le dehors ; avant : rien trouvé,"
                    + " aucun portail des deux côtés.");
        }

        private static void PivotPostfix(object __instance)
        {
            try
            {
                Traverse t = Traverse.Create(__instance);
                // The private _pivot field and the MainEntrance to EntranceTeleport chain are read
                // by reflection; any missing link returns without a change.
                Transform pivot = t.Field("_pivot").GetValue() as Transform;
                object me = t.Property("MainEntrance").GetValue();
                EntranceTeleport owner = me != null ? Traverse.Create(me).Property("EntranceTeleport").GetValue() as EntranceTeleport : null;
                if (pivot == null || owner == null) return;
                if (owner.transform.Find("QuareriaCacheVueVide") == null) return;    // entrée normale

                object eo = Traverse.Create(me).Property("EntranceObjects").GetValue();
                GameObject battant = eo != null ? _left.GetValue(eo) as GameObject : null;

                Transform rootT = owner.transform;
                // Le pivot est posé à 1,6 m de haut, juste devant le battant s'il en a un,
                // sinon à 0,3 m devant l'entrée.
                float z = 0.3f;
                if (battant != null)
                {
                    // Bounds start from the first renderer, inactive ones included, and then grow
                    // to enclose the rest, because a default Bounds would also enclose the world
                    // origin.
                    Bounds bounds = default; bool any = false;
                    foreach (Renderer r in battant.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!any) { bounds = r.bounds; any = true; }
                        else bounds.Encapsulate(r.bounds);
                    }
                    // z is the door's centre depth in the entrance's local space plus 0.2 m; a
                    // centre at local z 0.5 gives z 0.7, which puts the pivot at local (0, 1.6,
                    // 0.7).
                    if (any) z = rootT.InverseTransformPoint(bounds.center).z + 0.2f;
                }
                pivot.position = rootT.TransformPoint(new Vector3(0f, 1.6f, z));

                // Face à la pièce.
                pivot.rotation = Quaternion.LookRotation(-rootT.forward, Vector3.up);

                if (Dits.Add("pivot|" + rootT.name))
                    Plugin.Log.LogInfo("ImmersiveEntrance : écran du portail de « " + rootT.name + " » posé dans l'encadrement de la porte"
                        + " (1,6 m, " + z.ToString("0.00") + " m devant l'entrée, face à la pièce) ; avant : de travers, à moitié sous le sol.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("ImmersiveEntrance : pose de l'écran du portail en échec : " + e.Message); }
        }

        /// <summary>
        /// Returns the existing child of that name, so repeated calls reuse it. A new child takes
        /// the parent's layer and, parented without keeping its world position, sits at the
        /// parent's origin.
        /// </summary>
        private static GameObject Vide(Transform parent, string nom)
        {
            Transform old = parent.Find(nom);
            if (old != null) return old.gameObject;
            GameObject g = new GameObject(nom);
            g.layer = parent.gameObject.layer;
            g.transform.SetParent(parent, false);
            return g;
        }
    }
}
