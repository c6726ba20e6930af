using System.Collections.Generic;

namespace Flinch.Core;

public readonly struct GazeCandidate
{
    public readonly int Id;
    public readonly float Distance;
    public readonly bool Visible;
    public readonly bool Recognized;
    public GazeCandidate(int id, float distance, bool visible, bool recognized)
    {
        Id = id; Distance = distance; Visible = visible; Recognized = recognized;
    }
}

// Picks the player the head and eyes turn to.
public sealed class GazeSelector
{
    /// <summary>
    /// A chosen player is held this long before a nearer one may take the gaze, so the head does
    /// not flick between two players at similar distances.
    /// </summary>
    private const float HoldSeconds = 1;
    private int current = -1;
    private float holdUntil;

    // A player who just provoked the body is looked at first. Below 0 means nobody.
    public int Select(List<GazeCandidate> candidates, float now, int provokerId)
    {
        int nearest = -1;
        float best = float.PositiveInfinity;
        bool currentThere = false;
        foreach (GazeCandidate candidate in candidates)
        {
            if (!candidate.Visible || !candidate.Recognized) { continue; }
            if (candidate.Id == provokerId) { return Take(provokerId, now); }
            if (candidate.Id == current) { currentThere = true; }
            if (candidate.Distance < best) { best = candidate.Distance; nearest = candidate.Id; }
        }
        if (currentThere && now < holdUntil) { return current; }
        return Take(nearest, now);
    }

    private int Take(int id, float now)
    {
        if (id != current) { current = id; holdUntil = now + HoldSeconds; }
        return id;
    }
}
