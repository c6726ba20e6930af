using System;

namespace Flinch.Core;

// Fires once ~0.12s after the body comes into view; it re-arms only after 5s hidden
// and once its 25s cooldown has run out.
public sealed class EncounterCue
{
    /// <summary>
    /// Starting above 5 means the first hidden frame already meets the re-arm wait.
    /// </summary>
    private float unseen = 30;
    private float seen;
    private float cooldown;
    private bool armed = true;

    public bool Tick(bool visible, float dt)
    {
        if (dt <= 0 || float.IsNaN(dt) || float.IsInfinity(dt)) { return false; }
        cooldown = Math.Max(0, cooldown - dt);
        // Going hidden resets the seen time, so the 0.12 seconds must be continuous view.
        if (!visible) { unseen += dt; seen = 0; if (unseen >= 5 && cooldown <= 0) { armed = true; } return false; }
        unseen = 0; seen += dt;
        if (!armed || seen < 0.12f || cooldown > 0) { return false; }
        armed = false; cooldown = 25;
        return true;
    }
}
