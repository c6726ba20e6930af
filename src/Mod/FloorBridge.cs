/*
 * Plans a short straight walk over floor. Route samples points between two positions and snaps
 * each one to the ground that Support finds. It rejects the walk on a gap, on a step taller than
 * 0.34 m, or on a pose that lacks wall clearance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Flinch.Mod;

public static class FloorBridge
{
    public static bool Support(Vector3 point, out Vector3 ground)
    {
        ground = point;
        if (!GroundSupport.Floor(point, 0.34f, 0.65f, out var floor))
            return false;
        ground = floor.Position;
        return true;
    }

    public static bool Route(Vector3 from, Vector3 to, Quaternion rotation,
        out Vector3[] corners, out bool crouch)
    {
        corners = null;
        crouch = false;
        var flat = Vector3.ProjectOnPlane(to - from, Vector3.up);
        var distance = flat.magnitude;
        if (distance > 6f || distance < 0.05f)
            return false;

        var path = new List<Vector3> { from };
        // Samples sit at most 0.22 m apart. A 1 m flat distance gives CeilToInt(4.55) = 5 samples,
        // so corners holds 6 points including from.
        var last = Mathf.CeilToInt(distance / 0.22f);
        var y = from.y;
        for (var i = 1; i <= last; i++)
        {
            var point = Vector3.Lerp(from, to, i / (float)last);
            // Each probe starts at the last ground height rather than on the straight line, so
            // stairs are climbed one riser at a time.
            point.y = y;
            if (!Support(point, out var ground)
                || Mathf.Abs(ground.y - y) > 0.34f)
                return false;
            var duck = DuckController.RequiredAt(ground, to - from);
            if (!WallSafety.ClearStepPose(ground, rotation, duck))
                return false;
            crouch |= duck > 0.01f;
            path.Add(ground);
            y = ground.y;
        }
        corners = path.ToArray();
        return true;
    }
}
