using System;
using System.Numerics;

namespace Flinch.Core;

public static class GroundMotor
{
    /// <summary>
    /// The horizontal velocity change that moves the current velocity toward the target, by at
    /// most gain (an acceleration in m/s²) times dt.
    /// </summary>
    public static Vector2 Delta(float vx, float vz, float tx, float tz, float gain, float dt)
    {
        var change = new Vector2(tx - vx, tz - vz);
        float length = change.Length(), step = Math.Max(0f, gain * dt);
        return length <= step || length == 0 ? change : change * (step / length);
    }
}
