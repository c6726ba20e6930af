// Stand-in for Unity's navigation (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshPath, NavMeshAgent and
// their enums): a plain replacement so the plugin runs here. The walkable surface is the top face of each
// floor collider the level marks walkable; paths are the straight line between two points on one
// connected surface, and the agent keeps its settings but moves nothing itself.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI;

public enum NavMeshPathStatus
{
    PathComplete,
    PathPartial,
    PathInvalid
}

public enum ObstacleAvoidanceType
{
    NoObstacleAvoidance,
    LowQualityObstacleAvoidance,
    MedQualityObstacleAvoidance,
    GoodQualityObstacleAvoidance,
    HighQualityObstacleAvoidance
}

public struct NavMeshHit
{
    public Vector3 position { get; set; }
}

public class NavMeshPath
{
    Vector3[] points = new Vector3[0];

    public Vector3[] corners => (Vector3[])points.Clone();
    public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

    internal void Set(NavMeshPathStatus status, params Vector3[] points)
    {
        this.status = status;
        this.points = points;
    }
}

public static class NavMesh
{
    // Every face is in the one area 0 (Walkable).
    public const int AllAreas = -1;

    internal const float Any = float.PositiveInfinity;

    static readonly List<Collider> floors = new();

    // Stand-in only: the level marks a floor collider's top face walkable.
    public static void AddWalkable(Collider floor) => floors.Add(floor);

    // Called by StandIn.Reset.
    internal static void Clear() => floors.Clear();

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        var faces = Faces(areaMask);
        int face = Nearest(faces, sourcePosition, maxDistance, Any, Any, out var point);
        if (face < 0) return false;
        hit.position = point;
        return true;
    }

    // Both ends are snapped onto the surface (within 0.5 m sideways and 1 m vertically). From off the
    // surface the path is invalid; to an end off it or on another connected surface it is partial,
    // ending at the nearest point of the start's surface.
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        var faces = Faces(areaMask);
        int from = Nearest(faces, sourcePosition, Any, 0.5f, 1f, out var start);
        if (from < 0)
        {
            path.Set(NavMeshPathStatus.PathInvalid);
            return false;
        }
        var group = Groups(faces);
        int to = Nearest(faces, targetPosition, Any, 0.5f, 1f, out var end);
        if (to >= 0 && group[to] == group[from])
        {
            path.Set(NavMeshPathStatus.PathComplete, start, end);
            return true;
        }
        var reachable = faces.Where((f, i) => group[i] == group[from]).ToList();
        Nearest(reachable, targetPosition, Any, Any, Any, out end);
        path.Set(NavMeshPathStatus.PathPartial, start, end);
        return true;
    }

    // A walkable top face: its rectangle in x/z and its height.
    internal struct Face
    {
        public float x0, x1, z0, z1, y;

        public Vector3 Nearest(Vector3 p) => new Vector3(Mathf.Clamp(p.x, x0, x1), y, Mathf.Clamp(p.z, z0, z1));
    }

    internal static List<Face> Faces(int areaMask)
    {
        floors.RemoveAll(f => !f);
        if ((areaMask & 1) == 0) return new List<Face>();
        return floors.Where(f => f.enabled && f.gameObject.activeInHierarchy).Select(f =>
        {
            var b = f.bounds;
            return new Face { x0 = b.min.x, x1 = b.max.x, z0 = b.min.z, z1 = b.max.z, y = b.max.y };
        }).ToList();
    }

    // The face with the nearest point to p within these 3D, sideways and vertical distances; -1 if none.
    internal static int Nearest(List<Face> faces, Vector3 p, float maxDistance, float maxSide, float maxRise,
        out Vector3 point)
    {
        int best = -1;
        float bestDistance = float.PositiveInfinity;
        point = Vector3.zero;
        for (int i = 0; i < faces.Count; i++)
        {
            var q = faces[i].Nearest(p);
            float d = Vector3.Distance(p, q);
            float side = Mathf.Sqrt((p.x - q.x) * (p.x - q.x) + (p.z - q.z) * (p.z - q.z));
            if (d > maxDistance || side > maxSide || Mathf.Abs(p.y - q.y) > maxRise || d >= bestDistance) continue;
            best = i;
            bestDistance = d;
            point = q;
        }
        return best;
    }

    // Connected groups: faces whose rectangles touch or overlap and whose tops differ by at most 0.5 m.
    static int[] Groups(List<Face> faces)
    {
        var group = Enumerable.Range(0, faces.Count).ToArray();
        int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
        for (int i = 0; i < faces.Count; i++)
            for (int j = i + 1; j < faces.Count; j++)
            {
                Face a = faces[i], b = faces[j];
                if (a.x0 <= b.x1 + 0.01f && b.x0 <= a.x1 + 0.01f && a.z0 <= b.z1 + 0.01f && b.z0 <= a.z1 + 0.01f
                    && Mathf.Abs(a.y - b.y) <= 0.5f)
                    group[Root(i)] = Root(j);
            }
        for (int i = 0; i < faces.Count; i++) group[i] = Root(i);
        return group;
    }
}

public class NavMeshAgent : Behaviour
{
    Vector3? next;

    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public float baseOffset { get; set; }
    public float speed { get; set; } = 3.5f;
    public float acceleration { get; set; } = 8f;
    public float stoppingDistance { get; set; }
    public bool autoTraverseOffMeshLink { get; set; } = true;
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;
    public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } =
        ObstacleAvoidanceType.HighQualityObstacleAvoidance;
    public bool isStopped { get; set; }

    // The stand-in surface has no off-mesh links.
    public bool isOnOffMeshLink => false;

    // The agent's simulated position: where it was made until it is warped or set.
    public Vector3 nextPosition
    {
        get => next ?? transform.position;
        set
        {
            next = value;
            if (updatePosition) transform.position = value;
        }
    }

    // On the surface: within 0.1 m sideways and 0.5 m vertically of a walkable face.
    public bool isOnNavMesh =>
        isActiveAndEnabled
        && NavMesh.Nearest(NavMesh.Faces(NavMesh.AllAreas), nextPosition, NavMesh.Any, 0.1f, 0.5f, out _) >= 0;

    public bool Warp(Vector3 newPosition)
    {
        if (!NavMesh.SamplePosition(newPosition, out var hit, 2f, NavMesh.AllAreas)) return false;
        nextPosition = hit.position;
        return true;
    }

    // The agent is never given a destination here, so there is no path to drop.
    public void ResetPath()
    {
    }
}
