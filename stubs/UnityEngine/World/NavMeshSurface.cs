// Stand-in for Unity's AI Navigation package (not Unity itself): NavMeshSurface bakes the meshes
// under it into walkable boxes of the stand-in nav mesh (one box per source's world bounds).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public partial class NavMeshSurface : MonoBehaviour
    {
        private readonly List<NavMeshHost.Area> _areas = new List<NavMeshHost.Area>();
        private List<Bounds> _baked = new List<Bounds>();

        public int agentTypeID { get; set; }
        public NavMeshData navMeshData { get; set; }

        // Every mesh under the surface; an unreadable mesh is skipped, as Unity skips it.
        public List<NavMeshBuildSource> CollectSources()
        {
            var sources = new List<NavMeshBuildSource>();
            // No layer mask, collect mode or modifier applies here, while the package chooses its
            // sources by them.
            foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mesh, component = filter, transform = filter.transform.localToWorldMatrix, size = mesh.bounds.size });
            }
            return sources;
        }

        public void BuildNavMesh()
        {
            navMeshData = new NavMeshData(agentTypeID);
            Bake(navMeshData);
            AddData();
        }

        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            // The bake is finished before this returns, while the package runs UpdateNavMesh
            // asynchronously.
            Bake(data);
            AddData();
            return new AsyncOperation();
        }

        private void Bake(NavMeshData data)
        {
            _baked = new List<Bounds>();
            foreach (NavMeshBuildSource source in CollectSources())
            {
                var mesh = (Mesh)source.sourceObject;
                Bounds local = mesh.bounds;
                _baked.Add(new Bounds(source.transform.MultiplyPoint3x4(local.center), Vector3.Scale(local.size, ((MeshFilter)source.component).transform.lossyScale)));
            }
        }

        public void AddData()
        {
            RemoveData();
            foreach (Bounds b in _baked) _areas.Add(NavMeshHost.AddArea(b, agentTypeID));
        }

        public void RemoveData()
        {
            foreach (NavMeshHost.Area a in _areas) NavMeshHost.RemoveArea(a);
            _areas.Clear();
        }

        private void OnEnable() => AddData();
        private void OnDisable() => RemoveData();
    }
}
