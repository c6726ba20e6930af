using System;

namespace Flinch.Core;

// Decides when a local scare cue plays: at once when the body appears in front of the player, or
// after a second of quiet movement right behind them. Cues are at least 20 seconds apart.
public sealed class RearSurprise
{
    private float quiet, cooldown;

    public bool Tick(float dt, bool quietMovement, bool appearing)
    {
        if (dt <= 0 || float.IsNaN(dt) || float.IsInfinity(dt)) { return false; }
        cooldown = Math.Max(0, cooldown - dt);
        // Quiet movement must be continuous; any break starts the second again.
        quiet = quietMovement ? quiet + dt : 0;
        if (cooldown > 0 || !appearing && quiet < 1) { return false; }
        cooldown = 20; quiet = 0;
        return true;
    }
}
