namespace Flinch.Core;

// Times the roamer: an idle wait, then a selected level point held until it is reached, given up
// or blocked too long.
public sealed class RoamClock
{
    /// <summary>
    /// How long the body may stay stuck (blocked for more than 1 s) before the point is given up.
    /// </summary>
    private const float BlockWindow = 3f;
    private float idle, blocked = BlockWindow;

    public bool Selected { get; private set; }
    public float BlockedRemaining => blocked;

    public void Idle(float seconds) { Selected = false; idle = seconds; blocked = BlockWindow; }

    public void Select() { Selected = true; idle = 0; blocked = BlockWindow; }

    /// <summary>
    /// Exactly three values, in Restore's order: selected (1 or 0), idle wait left, blocked window
    /// left.
    /// </summary>
    public float[] Capture() => new[] { Selected ? 1f : 0f, idle, blocked };

    public void Restore(float selected, float idle, float blocked)
    {
        Selected = selected > 0.5f; this.idle = idle; this.blocked = blocked;
    }

    /// <summary>
    /// True when a new point should be selected. A selected point ends within 2 m of it, when the
    /// blocked window runs out or when abandoned; the wait before the next one is then
    /// replacementWait. The game's spawn idle pause holds the wait.
    /// </summary>
    public bool Tick(float dt, float remaining, float blockedTime, bool abandon, bool spawnIdlePause,
        float replacementWait)
    {
        if (Selected)
        {
            // The window only runs while the body has not moved for more than a second.
            blocked = blockedTime > 1 ? blocked - dt : BlockWindow;
            if (remaining < 2 || blocked <= 0 || abandon) { Idle(replacementWait); }
            return false;
        }
        if (spawnIdlePause) { return false; }
        idle -= dt;
        return idle <= 0;
    }
}
