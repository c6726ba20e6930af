namespace Flinch.Core;

// A position without any engine type, so the memory classes stay plain .NET.
public readonly struct KnowledgePoint
{
    public readonly float X, Y, Z;
    public KnowledgePoint(float x, float y, float z) { X = x; Y = y; Z = z; }
}

// What the body knows of its one target: where it was last seen, where it hides, and the
// five-second window in which it keeps tracking the player after losing sight.
public sealed class TargetKnowledge
{
    /// <summary>
    /// Tracking follows the target's live position for five seconds after the last sighting.
    /// </summary>
    private const float TrackingSeconds = 5;
    private const float CoverSeconds = 12;
    // A player sensed behind the body counts as in front for this long, while this close.
    private const float RearSeconds = 1.5f, RearRange = 3.5f;

    // -1 means no target.
    public int Id { get; set; } = -1;
    public KnowledgePoint LastSeen { get; set; }
    public float SeenAt { get; set; }
    public KnowledgePoint CoverPoint { get; set; }
    public float CoverUntil { get; set; }
    /// <summary>
    /// The last real sighting or contact. Tracking updates never move it, so the tracking window
    /// cannot extend itself.
    /// </summary>
    public float AnchorAt { get; set; }
    private int rearId = -1;
    private float rearAt;

    public bool CoverKnown(float now) => Id >= 0 && now < CoverUntil;

    public bool TrackingActive(float now) => Id >= 0 && now - AnchorAt < TrackingSeconds;

    public void Forget()
    {
        Id = rearId = -1;
        CoverUntil = 0;
    }

    /// <summary>
    /// A sighting in the open. The player is out of cover, so any cover memory is dropped.
    /// </summary>
    public void See(int id, KnowledgePoint point, float now, bool front)
    {
        Sight(id, point, now, front);
        CoverUntil = 0;
    }

    // A grab by a hidden player also tells the body where that player hides.
    public void RecordGrab(int id, KnowledgePoint point, float now, bool front, bool hidden)
    {
        Sight(id, point, now, front);
        CoverUntil = 0;
        if (hidden) { CoverPoint = point; CoverUntil = now + CoverSeconds; }
    }

    /// <summary>
    /// Only the known target's hiding is learned: while it is still tracked, or when the body is
    /// looking right at it. True only when the cover spot becomes known, so an approach planned
    /// to a known spot is not restarted every perception tick.
    /// </summary>
    public bool Hide(int id, KnowledgePoint point, float now, bool focused)
    {
        if (id != Id || (!focused && !TrackingActive(now)) || CoverKnown(now)) { return false; }
        CoverPoint = point; CoverUntil = now + CoverSeconds;
        return true;
    }

    // A live detection of the target at its cover moves the spot and renews the memory.
    public bool ObserveCover(int id, KnowledgePoint point, float now, bool detected)
    {
        if (!detected || id != Id) { return false; }
        CoverPoint = point; CoverUntil = now + CoverSeconds;
        return true;
    }

    public bool RecentRear(int id, float now, float distance)
        => id == rearId && now - rearAt < RearSeconds && distance < RearRange;

    /// <summary>
    /// Follows the live position of the tracked target, inside the window only.
    /// </summary>
    public bool UpdateTracking(int id, KnowledgePoint point, float now)
    {
        if (id != Id || !TrackingActive(now)) { return false; }
        LastSeen = point; SeenAt = now;
        return true;
    }

    // An age received from another peer also aged in transit.
    public static float ObservationTime(float now, float age, float latency) => now - age - latency;

    private void Sight(int id, KnowledgePoint point, float now, bool front)
    {
        Id = id; LastSeen = point; SeenAt = AnchorAt = now;
        if (!front) { rearId = id; rearAt = now; }
    }
}
