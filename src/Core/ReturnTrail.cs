using System.Collections.Generic;

namespace Flinch.Core;

// The ground path walked since the body last stood on the navmesh, so it can walk back the same
// way. The first point is the last navmesh position.
public sealed class ReturnTrail
{
    /// <summary>
    /// Points closer than this to the previous one are not kept. At most 64 points are kept, the
    /// same cap a peer applies to a received trail; the oldest point after the navmesh one goes
    /// first.
    /// </summary>
    private const float Spacing = 0.25f;
    private const int Capacity = 64;
    private readonly List<KnowledgePoint> points = new();

    // A navmesh point starts the trail over from there.
    public void Record(KnowledgePoint point, bool onNavMesh)
    {
        if (onNavMesh) { points.Clear(); points.Add(point); return; }
        if (points.Count > 0 && Distance(points[points.Count - 1], point) < Spacing) { return; }
        if (points.Count == Capacity) { points.RemoveAt(1); }
        points.Add(point);
    }

    public KnowledgePoint[] Capture() => points.ToArray();

    public void Restore(List<KnowledgePoint> received)
    {
        points.Clear();
        points.AddRange(received);
    }

    /// <summary>
    /// The trail in reverse, from the point nearest the body back to the navmesh point, so a body
    /// that already walked part of the way back does not retrace it.
    /// </summary>
    public IEnumerable<KnowledgePoint> Backtrack(KnowledgePoint from)
    {
        int start = points.Count - 1;
        for (int i = start - 1; i >= 0; i--)
        {
            if (Distance(points[i], from) < Distance(points[start], from)) { start = i; }
        }
        for (int i = start; i >= 0; i--) { yield return points[i]; }
    }

    private static float Distance(KnowledgePoint a, KnowledgePoint b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
