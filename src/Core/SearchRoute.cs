using System;
using System.Collections.Generic;

namespace Flinch.Core;

public readonly struct SearchPoint
{
    public readonly int Id;
    public readonly float PathLength;
    public readonly float DistanceToRemembered;
    public readonly bool Reachable;
    public SearchPoint(int id, float pathLength, float distanceToRemembered, bool reachable)
    {
        Id = id; PathLength = pathLength; DistanceToRemembered = distanceToRemembered; Reachable = reachable;
    }
}

// Chooses the level point to walk to next, keeping away from points visited lately.
public sealed class SearchRoute
{
    /// <summary>
    /// -1 is no point. Any other id is selected, int.MinValue included: it marks a point off the
    /// level point list.
    /// </summary>
    private const int None = -1;
    // A visit adds up to 30 m to a point's cost, fading out over 60 seconds.
    private const float VisitPenalty = 30, VisitSeconds = 60;
    private readonly Dictionary<int, float> visits = new();

    public static bool IsSelected(int id) => id != None;

    public void Visit(int id, float now) => visits[id] = now;

    public float RecentPenalty(int id, float now)
    {
        if (!visits.TryGetValue(id, out float at)) { return 0; }
        return VisitPenalty * Math.Max(0, 1 - (now - at) / VisitSeconds);
    }

    /// <summary>
    /// The cheapest reachable point: its path length plus its visit penalty. After a recent
    /// encounter the distance from the remembered spot is added, so the search stays near it.
    /// </summary>
    public int Choose(List<SearchPoint> points, float now, bool recentEncounter)
    {
        int chosen = None;
        float best = float.PositiveInfinity;
        foreach (SearchPoint point in points)
        {
            if (!point.Reachable) { continue; }
            float cost = point.PathLength + RecentPenalty(point.Id, now)
                + (recentEncounter ? point.DistanceToRemembered : 0);
            if (cost < best) { best = cost; chosen = point.Id; }
        }
        return chosen;
    }
}
