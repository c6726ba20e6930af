using System;

namespace Flinch.Core;

public static class LocomotionRules
{
    /// <summary>
    /// The duck weight that lets the head clear a ceiling this far above the floor. The head
    /// sphere (radius 0.35) tops out at 2.37 standing and 1.67 fully ducked, so the weight is the
    /// share of those 0.7 m the ceiling takes away. Only a surface that faces down (normal y below
    /// -0.5) is a ceiling.
    /// </summary>
    public static float Duck(float overheadRise, float normalY)
    {
        if (normalY > -0.5f) { return 0; }
        return Math.Min(1f, Math.Max(0f, (2.37f - overheadRise) / 0.7f));
    }

    /// <summary>
    /// Whether the nearest navmesh point counts as the body's own. Right under the body (within
    /// 0.1 m across and 0.3 m up or down) it always does; further out, up to 0.6 m, only when the
    /// feet are level with it and the way to it is clear.
    /// </summary>
    public static bool NavSurface(float horizontal, float dy, bool supported)
        => horizontal <= 0.1f && Math.Abs(dy) <= 0.3f || supported && horizontal <= 0.6f;

    /// <summary>
    /// How far ahead the motor checks for floor and walls: this step's travel plus a 0.3 m
    /// stride, so the close-in probes at 0.22 and 0.12 are always nearer.
    /// </summary>
    public static float Probe(float speed, float dt) => speed * dt + 0.3f;
}
