// Stand-in for the Unity engine (not Unity itself): UnityEngine.AI. The nav mesh is a list of
// walkable boxes that the host or a test lays down through NavMeshHost (not Unity API); a query
// finds the nearest point of those boxes. An agent is placed on the nav mesh when it is enabled
// (or warped) within NavMeshHost.PlacementDistance of a box of its agent type and areas, with
// Unity's warning when it is not, and stays on it while such a box remains under it.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public enum NavMeshBuildSourceShape
    {
        Mesh = 0,
        Terrain = 1,
        Box = 2,
        Sphere = 3,
        Capsule = 4,
        ModifierBox = 5
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public NavMeshPath() { }

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners() => m_Corners = new Vector3[0];
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    // The baked data a NavMeshSurface holds; the stand-in's walkable boxes live in NavMeshHost.
    public sealed class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        internal int agentTypeID;
    }

    // Not Unity API: the stand-in's nav mesh, for the host or a test to lay down.
    public static class NavMeshHost
    {
        // A walkable box: any point inside it is on the nav mesh (a flat floor is a box of zero
        // height).
        public sealed class Area
        {
            public Bounds bounds;
            public int agentTypeID;
            // Area index (0 = Walkable); a query's area mask must hold its bit.
            public int area;
        }

        internal static readonly List<Area> Areas = new List<Area>();
        internal static readonly Dictionary<int, string> AgentTypeNames = new Dictionary<int, string> { { 0, "Humanoid" } };

        // How far from a box an agent may stand and still be placed on (or stay on) the nav mesh.
        public static float PlacementDistance { get; set; } = 0.5f;

        public static Area AddArea(Bounds bounds, int agentTypeID = 0, int area = 0)
        {
            var a = new Area { bounds = bounds, agentTypeID = agentTypeID, area = area };
            Areas.Add(a);
            return a;
        }

        public static void RemoveArea(Area area) => Areas.Remove(area);
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static string GetSettingsNameFromID(int agentTypeID) =>
            NavMeshHost.AgentTypeNames.TryGetValue(agentTypeID, out string name) ? name : "";

        // With an area mask only, every agent type's boxes are searched.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
            Sample(sourcePosition, out hit, maxDistance, areaMask, null);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            Sample(sourcePosition, out hit, maxDistance, filter.areaMask, filter.agentTypeID);

        // The nearest point of the matching boxes within maxDistance.
        internal static bool Sample(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask, int? agentTypeID)
        {
            NavMeshHost.Area best = Nearest(source, areaMask, agentTypeID, out Vector3 point, out float distance);
            if (best == null || distance > maxDistance)
            {
                hit = new NavMeshHit
                {
                    position = Vector3.positiveInfinity,
                    normal = Vector3.zero,
                    distance = float.PositiveInfinity,
                    mask = 0,
                    hit = false
                };
                return false;
            }
            hit = new NavMeshHit { position = point, normal = Vector3.up, distance = distance, mask = 1 << best.area, hit = true };
            return true;
        }

        private static NavMeshHost.Area Nearest(Vector3 source, int areaMask, int? agentTypeID, out Vector3 point, out float distance)
        {
            NavMeshHost.Area best = null;
            point = Vector3.positiveInfinity;
            distance = float.PositiveInfinity;
            foreach (NavMeshHost.Area a in NavMeshHost.Areas)
            {
                if ((areaMask & (1 << a.area)) == 0) continue;
                if (agentTypeID.HasValue && a.agentTypeID != agentTypeID.Value) continue;
                Vector3 p = a.bounds.ClosestPoint(source);
                float d = Vector3.Distance(p, source);
                if (d < distance)
                {
                    best = a;
                    point = p;
                    distance = d;
                }
            }
            return best;
        }

        // A straight path between the two points on the nav mesh: complete when the target is on
        // it, partial (to the nearest point of the nav mesh) when not, none when the start is off it.
        internal static bool Path(Vector3 source, Vector3 target, int areaMask, int? agentTypeID, NavMeshPath path)
        {
            path.ClearCorners();
            path.status = NavMeshPathStatus.PathInvalid;
            if (!Sample(source, out NavMeshHit start, NavMeshHost.PlacementDistance, areaMask, agentTypeID)) return false;
            if (Sample(target, out NavMeshHit end, NavMeshHost.PlacementDistance, areaMask, agentTypeID))
            {
                path.status = NavMeshPathStatus.PathComplete;
            }
            else
            {
                Sample(target, out end, float.PositiveInfinity, areaMask, agentTypeID);
                path.status = NavMeshPathStatus.PathPartial;
            }
            path.m_Corners = new[] { start.position, end.position };
            return true;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        // Placed on the nav mesh when enabled or warped.
        private bool _placed;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;

        public bool isOnNavMesh => isActiveAndEnabled && _placed && OnMeshAt(transform.position, out _);

        private bool OnMeshAt(Vector3 position, out NavMeshHit hit) =>
            NavMesh.Sample(position, out hit, NavMeshHost.PlacementDistance, areaMask, agentTypeID);

        private void OnEnable()
        {
            _placed = OnMeshAt(transform.position, out _);
            if (!_placed) Debug.LogWarning("Failed to create agent because it is not close enough to the NavMesh");
        }

        private void OnDisable()
        {
            _placed = false;
        }

        private bool Usable(string method)
        {
            if (isActiveAndEnabled && isOnNavMesh) return true;
            Debug.LogError("\"" + method + "\" can only be called on an active agent that has been placed on a NavMesh.");
            return false;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!Usable("SetDestination")) return false;
            var path = new NavMeshPath();
            return NavMesh.Path(transform.position, target, areaMask, agentTypeID, path);
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!Usable("CalculatePath")) return false;
            return NavMesh.Path(transform.position, targetPosition, areaMask, agentTypeID, path);
        }

        // Moves the agent onto the nav mesh point nearest newPosition, if one is close enough.
        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled || !OnMeshAt(newPosition, out NavMeshHit hit)) return false;
            transform.position = hit.position;
            _placed = true;
            return true;
        }
    }
}
