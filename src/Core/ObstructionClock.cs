namespace Flinch.Core;

public enum ObstructionAction { None, Warn, Break }

// Times a stall against one obstacle: after 1.5 s pressed against it without progress the body
// warns (roars), and 1.5 s later it breaks through. Another obstacle, or none, starts over.
public sealed class ObstructionClock
{
    private const float WarnAfter = 1.5f, BreakAfter = 3f;
    /// <summary>
    /// Moving faster than this (m/s) counts as progress, which holds the clock.
    /// </summary>
    private const float ProgressSpeed = 0.2f;
    private int obstacle;
    private float stalled;

    /// <summary>
    /// A warning has been given and the break is still to come.
    /// </summary>
    public bool Pending { get; private set; }

    public ObstructionAction Tick(int obstacleId, bool blocked, float progress, float dt)
    {
        if (!blocked || obstacleId == 0 || obstacleId != obstacle)
        {
            obstacle = blocked ? obstacleId : 0; stalled = 0; Pending = false;
            if (!blocked || obstacleId == 0) { return ObstructionAction.None; }
        }
        if (progress > ProgressSpeed * dt) { return ObstructionAction.None; }
        stalled += dt;
        if (!Pending && stalled >= WarnAfter) { Pending = true; return ObstructionAction.Warn; }
        if (Pending && stalled >= BreakAfter) { Pending = false; stalled = 0; return ObstructionAction.Break; }
        return ObstructionAction.None;
    }
}
