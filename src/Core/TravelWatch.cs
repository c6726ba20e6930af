namespace Flinch.Core;

// Confirms that a body trying to travel is stuck: four seconds of trying without getting 0.3 m
// away from where the trying started.
public sealed class TravelWatch
{
    private const float StallSeconds = 4, StallRange = 0.3f;
    private KnowledgePoint anchor;
    private float trying = -1;

    /// <summary>
    /// A pause in trying starts the watch over. Once confirmed, the stall holds until the body
    /// gets away or the watch is reset.
    /// </summary>
    public bool Tick(KnowledgePoint position, bool attempting, float dt)
    {
        if (!attempting) { Reset(); return false; }
        float dx = position.X - anchor.X, dy = position.Y - anchor.Y, dz = position.Z - anchor.Z;
        if (trying < 0 || dx * dx + dy * dy + dz * dz > StallRange * StallRange) { anchor = position; trying = 0; return false; }
        trying += dt;
        return trying >= StallSeconds;
    }

    public void Reset() => trying = -1;
}
