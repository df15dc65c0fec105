/*
 * Replaces the one-shot outdoor navigation mesh build in RoundManager.SpawnOutsideHazards and
 * widens the set of meshes that navigation builds can use. Apply resolves NavMeshSurface's
 * navMeshData property, UpdateNavMesh and BuildNavMesh by reflection. A transpiler then swaps the
 * BuildNavMesh call for Rebake, which updates the existing data and falls back to a full build. A
 * postfix on CollectSources edits the source list for every surface's build. It replaces
 * unreadable meshes with CPU-readable copies rebuilt from their GPU buffers, drops readable meshes
 * with no vertices, and logs invalid ones once. Copies are cached per original mesh and destroyed
 * once the original is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace PeldaRex
{
    /// <summary>
    /// Le sol de navigation du dehors (NavMeshSurface) est reconstruit d'un bloc dans
    /// RoundManager.SpawnOutsideHazards (BuildNavMesh). L'appel est remplacé par une mise
    /// à jour des données existantes (UpdateNavMesh), avec reconstruction normale en repli.
    /// Pendant la collecte des sources (CollectSources) :
    ///   - les modèles non lisibles sont remplacés par une copie lisible,
    ///   - les modèles lisibles sans point sont retirés de la liste,
    ///   - les modèles aux données impossibles sont signalés une fois.
    /// </summary>
    internal static class OutsideNavMeshAsync
    {
        /// <summary>
        /// Maps each unreadable original mesh to its readable copy, and a null value is retried at
        /// the next collection.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> _copies = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Meshes already examined by ReportInvalid, so each one is checked at most once, whether
        /// or not it was invalid.
        /// </summary>
        private static readonly HashSet<Mesh> _reported = new HashSet<Mesh>();
        private static PropertyInfo _data;
        private static MethodInfo _update;
        private static MethodInfo _build;
        /// <summary>
        /// True only while UpdateNavMesh runs inside Rebake, and it only changes the wording of the
        /// replaced-mesh log line.
        /// </summary>
        private static bool _inRebake;
        private static bool _said;
        /// <summary>
        /// Counts the collections that dropped empty meshes, so that message is logged at most
        /// three times.
        /// </summary>
        private static int _emptySaid;

        internal static bool Apply(Harmony h)
        {
            Type surface = TypeIndex.Find("Unity.AI.Navigation.NavMeshSurface");
            var outdoors = AccessTools.Method(typeof(RoundManager), "SpawnOutsideHazards");
            if (surface == null || outdoors == null) return false;
            _data = AccessTools.Property(surface, "navMeshData");
            // When navMeshData is missing, this lookup still runs harmlessly and the check below
            // returns false.
            _update = AccessTools.Method(surface, "UpdateNavMesh",
                new[] { _data != null ? _data.PropertyType : typeof(object) });
            _build = AccessTools.Method(surface, "BuildNavMesh", Type.EmptyTypes);
            if (_data == null || _update == null || _build == null) return false;
            // With Priority.Last, this transpiler runs after others on the same method and sees
            // any BuildNavMesh call they leave in place.
            h.Patch(outdoors, transpiler: new HarmonyMethod(typeof(OutsideNavMeshAsync), "Transpiler") { priority = Priority.Last });
            MethodInfo cs = AccessTools.Method(surface, "CollectSources");
            // The postfix needs the List<NavMeshBuildSource> return type. Without it, Apply still
            // returns true because the transpiler is already in place.
            if (cs != null && cs.ReturnType == typeof(List<NavMeshBuildSource>))
            {
                h.Patch(cs, postfix: new HarmonyMethod(typeof(OutsideNavMeshAsync), "ReadableSources"));
            }
            else
            {
                Plugin.Log.LogWarning("Sol de navigation extérieur : CollectSources introuvable, les modèles illisibles (Atlantica) resteront ignorés.");
            }
            return true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo mine = AccessTools.Method(typeof(OutsideNavMeshAsync), "Rebake");
            int n = 0;
            foreach (CodeInstruction c in instructions)
            {
                // BuildNavMesh takes only the surface and returns nothing, so a static call to
                // Rebake(Component) consumes the same instance already on the stack. Copying the
                // labels and blocks keeps jumps and exception regions that targeted the old call
                // working.
                if ((c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call)
                    && c.operand is MethodInfo mi && mi == _build)
                {
                    n++;
                    yield return new CodeInstruction(OpCodes.Call, mine)
                        .WithLabels(c.labels)
                        .WithBlocks(c.blocks);
                    continue;
                }
                yield return c;
            }
            // Every matching call is replaced anyway; the warning only reports a count other than
            // one.
            if (n != 1)
            {
                Plugin.Log.LogWarning("Sol de navigation extérieur : " + n + " reconstruction(s) trouvée(s) dans SpawnOutsideHazards (1 attendue).");
            }
        }

        private static void ReadableSources(List<NavMeshBuildSource> __result)
        {
            if (__result == null) return;
            int replaced = 0;
            int bad = 0;
            int empties = 0;
            for (int i = 0; i < __result.Count; i++)
            {
                NavMeshBuildSource s = __result[i];
                // Only Mesh-shaped sources carry a Mesh in sourceObject, so primitive and terrain
                // sources pass through untouched.
                if (s.shape != NavMeshBuildSourceShape.Mesh) continue;
                Mesh m = s.sourceObject as Mesh;
                if (m == null) continue;
                // Readable meshes need no copy; they are only checked for validity and removed if
                // they have no vertices.
                if (m.isReadable)
                {
                    ReportInvalid(m, s);
                    if (m.vertexCount == 0)
                    {
                        // Modèle sans point : retiré de la liste du calcul.
                        __result.RemoveAt(i);
                        // After RemoveAt the next source moves into slot i, so stepping back keeps
                        // it from being skipped.
                        i--;
                        empties++;
                    }
                    continue;
                }
                // A cached copy is reused, and building is attempted only when no copy exists or
                // the previous attempt failed.
                if (!_copies.TryGetValue(m, out Mesh readable) || readable == null)
                {
                    try
                    {
                        readable = ReadableCopy(m);
                    }
                    catch (Exception e)
                    {
                        readable = null;
                        // Only the first failure in each collection is logged (bad is 0 only
                        // once).
                        if (bad++ == 0) Plugin.Log.LogWarning("Sol de navigation : copie lisible de « " + m.name + " » impossible (" + e.Message + ").");
                    }
                    _copies[m] = readable;
                }
                if (readable == null) continue;
                // NavMeshBuildSource is a struct, so the modified copy must be written back into
                // the list.
                s.sourceObject = readable;
                __result[i] = s;
                replaced++;
            }
            if (replaced > 0)
            {
                Plugin.Log.LogInfo("Sol de navigation (" + (_inRebake ? "mise à jour extérieure" : "autre calcul") + ") : " + replaced + " modèle(s) non lisible(s) remplacé(s) par une copie lisible (bâtiments et ponts pris en compte).");
            }
            if (empties > 0)
            {
                if (_emptySaid++ < 3)
                {
                    Plugin.Log.LogInfo("Sol de navigation : " + empties + " modèle(s) vide(s) (0 point) retiré(s) de la liste du calcul (sans effet sur le sol ; évite « invalid vertex data »).");
                }
            }
            if (_copies.Count > 0)
            {
                // Modèles d'origine détruits : leurs copies sont libérées.
                List<Mesh> gone = null;
                foreach (KeyValuePair<Mesh, Mesh> kv in _copies)
                {
                    // Unity's == treats a destroyed mesh as null while the dictionary still holds
                    // its reference, so that key can still be looked up and removed.
                    if (kv.Key == null)
                    {
                        (gone ?? (gone = new List<Mesh>())).Add(kv.Key);
                    }
                }
                if (gone != null)
                {
                    foreach (Mesh k in gone)
                    {
                        Mesh v = _copies[k];
                        _copies.Remove(k);
                        if (v != null) UnityEngine.Object.Destroy(v);
                    }
                }
            }
        }

        // Diagnostic : tout modèle aux données impossibles (points non finis ou démesurés,
        // indices hors du modèle, aucun triangle) est détaillé une fois.
        private static void ReportInvalid(Mesh m, NavMeshBuildSource s)
        {
            // HashSet.Add returns false for a mesh already seen, which limits each mesh to a
            // single check.
            if (!_reported.Add(m)) return;
            if (m.vertexCount == 0) return;
            Bounds b = m.bounds;
            // Bounds with NaN or infinite values, or extents longer than 1e6, fail before any
            // per-vertex work.
            bool bad = !Finite(b.center) || !Finite(b.extents) || b.extents.magnitude > 1e6f;
            string why = bad ? "positions" : "";
            // Index and vertex scans run only up to 200000 vertices to limit their cost.
            if (!bad && m.vertexCount <= 200000)
            {
                int tris = 0;
                for (int sub = 0; sub < m.subMeshCount && !bad; sub++)
                {
                    int[] ind = m.GetIndices(sub);
                    // tris adds index counts rather than triangle counts, and only whether it
                    // stays zero is used.
                    if (m.GetTopology(sub) == MeshTopology.Triangles) tris += ind.Length;
                    for (int i = 0; i < ind.Length && !bad; i++)
                    {
                        if (ind[i] < 0 || ind[i] >= m.vertexCount) { bad = true; why = "triangle hors du modèle (indice " + ind[i] + ")"; }
                    }
                }
                if (!bad && tris == 0) { bad = true; why = "aucun triangle"; }
            }
            if (!bad && m.vertexCount <= 200000)
            {
                Vector3[] vs = m.vertices;
                for (int i = 0; i < vs.Length && !bad; i++)
                {
                    // A squared length above 1e14 means a vertex farther than 1e7 units from the
                    // origin.
                    bad = !Finite(vs[i]) || vs[i].sqrMagnitude > 1e14f;
                }
                if (bad && why == "") why = "point non fini ou démesuré";
            }
            if (!bad) return;
            // Objet porteur : chemin complet dans la hiérarchie.
            string who = "?";
            if (s.component != null)
            {
                Transform t = s.component.transform;
                who = t.name;
                // Walks up to the root and prepends each name, giving a path such as
                // "Root/Child/Leaf".
                while (t.parent != null) { t = t.parent; who = t.name + "/" + who; }
            }
            Plugin.Log.LogWarning("Sol de navigation : modèle invalide (" + why + ") « " + m.name + " » (" + m.vertexCount + " points, " + m.subMeshCount + " partie(s), bornes " + b.center + " ± " + b.extents + ") porté par « " + who + " » (" + (s.component != null ? s.component.GetType().Name : "?") + ", scène " + (s.component != null ? s.component.gameObject.scene.name : "?") + ").");
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        private static Mesh ReadableCopy(Mesh m)
        {
            int stream = m.GetVertexAttributeStream(VertexAttribute.Position);
            if (stream < 0) throw new Exception("pas de positions");
            // BitConverter.ToSingle below reads three 4-byte floats, so other position formats are
            // rejected.
            if (m.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32
                || m.GetVertexAttributeDimension(VertexAttribute.Position) < 3)
                throw new Exception("format des positions inattendu");
            int offset = m.GetVertexAttributeOffset(VertexAttribute.Position);
            int stride = m.GetVertexBufferStride(stream);
            int count = m.vertexCount;
            // The whole vertex stream is copied, and vertex i's position starts at
            // i*stride+offset. For example, with stride 32 and offset 0, vertex 2 reads x, y and z
            // at bytes 64, 68 and 72.
            byte[] buf = new byte[stride * count];
            using (GraphicsBuffer b = m.GetVertexBuffer(stream))
            {
                b.GetData(buf);
            }
            var verts = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                int p = i * stride + offset;
                verts[i] = new Vector3(
                    BitConverter.ToSingle(buf, p),
                    BitConverter.ToSingle(buf, p + 4),
                    BitConverter.ToSingle(buf, p + 8));
            }
            // The index buffer is read up to the furthest end of any submesh range.
            int indexCount = 0;
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                SubMeshDescriptor d = m.GetSubMesh(sub);
                indexCount = Math.Max(indexCount, d.indexStart + d.indexCount);
            }
            var indices = new int[indexCount];
            using (GraphicsBuffer b = m.GetIndexBuffer())
            {
                // 16-bit index buffers are read as ushort and widened into the int array.
                if (m.indexFormat == IndexFormat.UInt16)
                {
                    var raw = new ushort[indexCount];
                    b.GetData(raw);
                    for (int i = 0; i < indexCount; i++) indices[i] = raw[i];
                }
                else
                {
                    b.GetData(indices);
                }
            }
            var mesh = new Mesh();
            mesh.name = m.name + " (copie lisible Quareria)";
            // More than 65535 vertices cannot be addressed by 16-bit indices, so 32-bit indices
            // are forced in that case.
            mesh.indexFormat = count > ushort.MaxValue ? IndexFormat.UInt32 : m.indexFormat;
            mesh.vertices = verts;
            mesh.subMeshCount = m.subMeshCount;
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                SubMeshDescriptor d = m.GetSubMesh(sub);
                if (d.topology == MeshTopology.Triangles)
                {
                    int[] tri = new int[d.indexCount];
                    // Source indices are relative to the submesh's baseVertex, which is added to
                    // make them absolute. Submeshes with other topologies are left empty.
                    for (int i = 0; i < d.indexCount; i++) tri[i] = indices[d.indexStart + i] + d.baseVertex;
                    // Bounds are skipped per submesh and computed once afterwards by
                    // RecalculateBounds.
                    mesh.SetTriangles(tri, sub, false);
                }
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Reconstruction extérieure : mise à jour des données existantes ;
        /// sans données, surface détruite ou en cas d'erreur : reconstruction normale.</summary>
        public static void Rebake(Component surface)
        {
            try
            {
                if (surface != null)
                {
                    object data = _data.GetValue(surface, null);
                    // A destroyed Unity object counts as no data, which leads to the full build
                    // below.
                    if (data != null && !(data is UnityEngine.Object gone && gone == null))
                    {
                        _inRebake = true;
                        try
                        {
                            _update.Invoke(surface, new[] { data });
                        }
                        finally
                        {
                            // The finally block clears the flag even when UpdateNavMesh throws.
                            _inRebake = false;
                        }
                        bool hostSide = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
                        Plugin.Log.LogInfo("Sol de navigation extérieur mis à jour en arrière-plan après la pose des objets du dehors (" + (hostSide ? "hôte" : "joueur") + " ; avant : reconstruit d'un bloc, ≈ 1,4 s figées).");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Reflection wraps thrown exceptions, so the inner exception's message is logged
                // when there is one.
                Plugin.Log.LogWarning("Sol de navigation extérieur : mise à jour en arrière-plan impossible (" + (e.InnerException ?? e).Message + "), reconstruction normale.");
            }
            // Reached when there is no usable data or after an exception. The full build runs
            // through reflection, not the patched call.
            if (surface != null) _build.Invoke(surface, null);
        }
    }
}
