/*
 * Takes over ItemPatches.CacheReadableMeshes with a Harmony prefix that always returns false, so
 * the patched method itself never runs. The prefix probes meshes through the reflected
 * GetReadableMesh. When the mesh on the first MeshRenderer's object cannot be made readable, it
 * adds the object's Item to the static BrokenMeshItems collection. Apply must succeed first,
 * because it fills the reflected members that the prefix and TryReadable rely on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeldaRex
{
    // Remplace la mise en cache des modèles de Matty's Fixes : un objet dont le modèle affiché n'est pas
    // copiable est rangé parmi ses objets « cassés », et ses éclairs d'orage restent ceux du jeu de base.
    internal static class MattyReadableMeshFix
    {
        /// <summary>
        /// Info and warning lines share the _logged counter, so at most 40 messages are written in
        /// all.
        /// </summary>
        private const int MaxLogs = 40;

        private static MethodInfo _getReadable;
        private static FieldInfo _broken;
        private static int _logged;

        /// <summary>
        /// Returns false and patches nothing in any of these cases: ItemPatches, either method or
        /// the field is missing; GetReadableMesh does not return Mesh; or the field's type cannot
        /// be used as ICollection&lt;Item&gt;, which the cast in CachePrefix relies on.
        /// </summary>
        internal static bool Apply(Harmony h)
        {
            Type patches = TypeIndex.Find("MattyFixes.Patches.ItemPatches");
            if (patches == null) return false;
            MethodInfo cache = AccessTools.Method(patches, "CacheReadableMeshes", new[] { typeof(GameObject) });
            _getReadable = AccessTools.Method(patches, "GetReadableMesh", new[] { typeof(Mesh) });
            _broken = AccessTools.Field(patches, "BrokenMeshItems");
            if (cache == null || _getReadable == null || _getReadable.ReturnType != typeof(Mesh) || _broken == null
                || !typeof(ICollection<Item>).IsAssignableFrom(_broken.FieldType)) return false;
            h.Patch(cache, prefix: new HarmonyMethod(typeof(MattyReadableMeshFix), nameof(CachePrefix)));
            return true;
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so every exit here
        /// replaces it, including the one for a null object.
        /// </summary>
        private static bool CachePrefix(GameObject go)
        {
            if (go == null) return false;
            try
            {
                MeshFilter own = go.GetComponent<MeshFilter>();
                MeshFilter[] filters = own != null ? new[] { own } : go.GetComponentsInChildren<MeshFilter>();
                string firstError = null;
                foreach (MeshFilter filter in filters)
                {
                    string error;
                    if (filter != null && filter.sharedMesh != null && !TryReadable(filter.sharedMesh, out error) && firstError == null)
                        firstError = error;
                }
                MeshRenderer renderer = go.GetComponentInChildren<MeshRenderer>();
                MeshFilter shown = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                string ignored;
                // Only the mesh on the first MeshRenderer found decides the outcome; the probes
                // above just gather an error message for the log.
                if (shown != null && shown.sharedMesh != null && TryReadable(shown.sharedMesh, out ignored)) return false;
                GrabbableObject grabbable = go.GetComponent<GrabbableObject>();
                Item item = grabbable != null ? grabbable.itemProperties : null;
                if (item != null)
                {
                    var broken = _broken.GetValue(null) as ICollection<Item>;
                    if (broken != null && !broken.Contains(item))
                    {
                        broken.Add(item);
                        if (_logged++ < MaxLogs)
                            Plugin.Log.LogInfo("Matty's Fixes : « " + item.itemName + " » n'a pas de modèle copiable pour les éclairs d'orage"
                                + (firstError != null ? " (" + firstError + ")" : " (modèle vide)") + " ; éclairs affichés comme dans le jeu de base.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logged++ < MaxLogs)
                    Plugin.Log.LogWarning("Matty's Fixes : copie des modèles de « " + go.name + " » impossible (" + ex.Message + ").");
            }
            return false;
        }

        /// <summary>
        /// Success means GetReadableMesh returned a non-null mesh. A null return fails with error
        /// left null, which the log shows as the empty-model note.
        /// </summary>
        private static bool TryReadable(Mesh mesh, out string error)
        {
            error = null;
            try
            {
                return _getReadable.Invoke(null, new object[] { mesh }) != null;
            }
            catch (TargetInvocationException ex)
            {
                // Invoke wraps the target's exception, so the inner message is reported, prefixed
                // with the mesh name.
                Exception inner = ex.InnerException ?? ex;
                error = mesh.name + " : " + inner.Message;
                return false;
            }
        }
    }
}
