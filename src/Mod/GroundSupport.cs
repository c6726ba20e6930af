using System.Linq;
using Flinch.Core;
using UnityEngine;

namespace Flinch.Mod;

public readonly struct GroundPoint
{
    public readonly Vector3 Position, Normal;
    public GroundPoint(Vector3 position, Vector3 normal)
    {
        Position = position;
        Normal = normal;
    }
}

/// <summary>
/// Terrain support probes. They never select the actor itself, another player, a dynamic body,
/// or an enemy. The highest valid floor inside the allowed rise/drop is the support.
/// </summary>
public static class GroundSupport
{
    /// Each probe starts above the point and returns the highest valid, non-player,
    /// non-dynamic floor within the given rise and drop.
    public static bool Floor(Vector3 point, float maxRise, float maxDrop, out GroundPoint floor)
    {
        // Floor stays default when nothing qualifies.
        floor = default;
        var found = false;
        var best = float.NegativeInfinity;
        // The ray starts 0.12 m above the highest allowed rise and ends 0.03 m below the deepest
        // drop. For rise 0.34 and drop 0.65 it spans 0.46 m above to 0.68 m below.
        foreach (var hit in Physics.RaycastAll(point + Vector3.up * (maxRise + 0.12f), Vector3.down,
            maxRise + maxDrop + 0.15f, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
        {
            var collider = hit.collider;
            // A normal with y under 0.65 means a surface steeper than about 49°.
            if (WorldQueries.Self(collider) || WorldQueries.PlayerOwner(collider) ||
                collider.GetComponentInParent<EnemyRigidbody>() ||
                hit.normal.y < 0.65f ||
                collider.attachedRigidbody && !collider.attachedRigidbody.isKinematic)
                continue;
            var rise = hit.point.y - point.y;
            // RaycastAll gives no ordering, so the highest hit is kept explicitly.
            if (rise > maxRise || rise < -maxDrop || hit.point.y <= best)
                continue;
            best = hit.point.y;
            // Lifted 0.015 m so the point sits just above the surface.
            floor = new GroundPoint(hit.point + Vector3.up * 0.015f, hit.normal);
            found = true;
        }
        return found;
    }

    /// Floor under the body, or else under one of four anchors around it.
    public static bool BodyFloor(Vector3 body, Quaternion rotation, out GroundPoint floor)
    {
        // Directly below, a 0.8 m drop is allowed. The four anchors allow only 0.4 m.
        if (Floor(body, 0.1f, 0.8f, out floor))
            return true;
        Vector3[] anchors =
            { Vector3.forward * 0.22f, Vector3.back * 0.22f, Vector3.right * 0.22f, Vector3.left * 0.22f };
        foreach (var anchor in anchors)
            if (Floor(body + rotation * anchor, 0.1f, 0.4f, out floor))
                return true;
        return false;
    }

    /// Samples level floor along a corridor from 0.6 m behind the body to <paramref name="ahead"/>
    /// in front. Fails on a missing, sloped or too tall step; true when at least one step was
    /// crossed. <paramref name="rise"/> is the highest floor ahead relative to the body.
    public static bool StepChain(Vector3 body, Vector3 direction, float ahead,
        out GroundPoint rear, out float rise)
        => StepChain(body, direction, ahead, out rear, out rise, out _, out _);

    /// As <see cref="StepChain(Vector3, Vector3, float, out GroundPoint, out float)"/>; when the
    /// steps run consistently up or down, also reports the corridor grade and the mean surface height.
    internal static bool StepChain(Vector3 body, Vector3 direction, float ahead,
        out GroundPoint rear, out float rise, out float grade, out float surface)
    {
        rear = default;
        rise = grade = 0;
        surface = body.y;
        direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
        // A zero or vertical direction flattens to zero and fails here.
        if (direction.sqrMagnitude < 0.5f)
            return false;
        var up = 0;
        var down = 0;
        float reference = 0, accumulated = 0;
        // Samples every 0.1 m. Ahead 0.35 gives 10 steps and 11 samples.
        var steps = Mathf.CeilToInt((0.6f + ahead) / 0.1f);
        for (var i = 0; i <= steps; i++)
        {
            var along = Mathf.Lerp(-0.6f, ahead, i / (float)steps);
            // Normal y below 0.985 means a tilt over about 10°, so only level treads pass.
            if (!Floor(body + direction * along, 0.65f, 1.25f, out var floor) ||
                floor.Normal.y < 0.985f)
                return false;
            if (i == 0)
            {
                rear = floor;
                if (Mathf.Abs(floor.Position.y - body.y) > 0.85f)
                    return false;
            }
            else
            {
                var delta = floor.Position.y - reference;
                // Neighbouring samples more than 0.345 m apart fail the whole chain.
                if (Mathf.Abs(delta) > 0.345f)
                    return false;
                // Changes within ±0.025 m count as level and are not steps.
                if (delta > 0.025f)
                    up++;
                if (delta < -0.025f)
                    down++;
            }
            accumulated += floor.Position.y - body.y;
            if (along > 0) rise = Mathf.Max(rise, floor.Position.y - body.y);
            reference = floor.Position.y;
        }
        // Grade is reported only for a one-way run with at least two steps.
        if (up >= 2 && down == 0 || down >= 2 && up == 0)
        {
            grade = (reference - rear.Position.y) / (0.6f + ahead);
            // The mean height belongs to the corridor midpoint, (ahead - 0.6) / 2 from the body.
            // Subtracting grade times that offset moves it back to the body. With ahead 0.6 there
            // is no correction.
            surface = body.y + accumulated / (steps + 1) - grade * (ahead - 0.6f) * 0.5f;
        }
        // Fails on a level corridor even when every sample is valid.
        return up + down > 0;
    }

    /// <summary>
    /// Distances in metres along the move, nearest first. The first distance with any rise wins.
    /// </summary>
    private static readonly float[] ForwardStepProbes =
        { 0.08f, 0.12f, 0.18f, 0.24f, 0.3f, 0.35f };
    private static readonly float[] BackwardStepProbes =
        { 0.12f, 0.18f, 0.24f, 0.3f, 0.36f, 0.42f, 0.48f, 0.54f, 0.6f, 0.66f, 0.72f };
    private static readonly float[] FootOffsets = { 0, -0.24f, 0.24f };

    /// Height of the nearest flat ledge ahead (or behind when moving backwards), or zero.
    internal static float NextStepRise(Vector3 body, Vector3 direction, bool backwards,
        bool hasGround, GroundPoint ground)
    {
        var lateral = Vector3.Cross(Vector3.up, direction);
        foreach (var offset in backwards
                     ? BackwardStepProbes : ForwardStepProbes)
        {
            var rise = 0f;
            foreach (var foot in FootOffsets)
            {
                var point = body + direction * offset + lateral * foot;
                if (!Floor(point, 0.34f, 0.5f, out var floor))
                    continue;
                var delta = floor.Position.y - body.y;
                // Counts as flat when either the ledge or the current ground is level.
                var flat = floor.Normal.y > 0.985f ||
                           hasGround && ground.Normal.y >= 0.985f;
                var clearedFoot = hasGround && floor.Position.y - ground.Position.y > 0.02f;
                if (flat && delta <= 0.34f &&
                    (delta > 0.025f || clearedFoot && delta > -0.005f))
                    rise = Mathf.Max(rise, Mathf.Max(0.026f, delta));
            }
            if (rise > 0f)
                return rise;
        }
        return 0f;
    }

    internal static float StepFootTravel(Vector3 body, Quaternion rotation, Vector3 direction,
        float distance)
    {
        var start = body + rotation * new Vector3(0, 0.068f, -0.1f);
        var half = new Vector3(0.315f, 0.05f, 0.315f);
        var travel = distance;
        // Only near-vertical faces that block movement may stop a foot.
        foreach (var hit in Physics.BoxCastAll(start, half, direction, rotation,
            distance + 0.005f, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
            if (Mathf.Abs(hit.normal.y) < 0.28f && WallSafety.BlocksMovement(hit.collider))
                travel = Mathf.Min(travel, Mathf.Max(0, hit.distance - 0.005f));
        return travel;
    }

    /// The nearest navmesh point to the body, accepted when the navigation rules allow it or
    /// when it lies close by on flat ground next to a step chain.
    public static bool NavProjection(Vector3 body, out Vector3 nav)
    {
        nav = default;
        if (!UnityEngine.AI.NavMesh.SamplePosition(body, out var sample, 0.8f, UnityEngine.AI.NavMesh.AllAreas))
            return false;
        // Both ends are raised 0.12 m so the clear check runs above the floor.
        var from = sample.position + Vector3.up * 0.12f;
        var to = body + Vector3.up * 0.12f;
        var blocked = Physics.OverlapSphere(from, 0.025f, WorldQueries.Mask, QueryTriggerInteraction.Ignore)
            .Any(WallSafety.BlocksMovement);
        var feetOnPath = Floor(body, 0.1f, 0.8f, out var feet) &&
                         Floor(sample.position, 0.08f, 0.4f, out var path) &&
                         Mathf.Abs(feet.Position.y - path.Position.y) < 0.08f;
        var supported = feetOnPath && !blocked && WorldQueries.Clear(from, to);
        if (!LocomotionRules.NavSurface(Vector3.ProjectOnPlane(sample.position - body, Vector3.up).magnitude,
                sample.position.y - body.y, supported))
        {
            // Flat treads next to the body are walked natively.
            if (Vector3.ProjectOnPlane(sample.position - body, Vector3.up).magnitude > 0.6f ||
                Mathf.Abs(sample.position.y - body.y) > 0.85f ||
                !Floor(sample.position, 0.34f, 0.4f, out var nearby) ||
                Mathf.Abs(nearby.Position.y - sample.position.y) > 0.28f ||
                !WorldQueries.Clear(body + Vector3.up, sample.position + Vector3.up))
                return false;
            var step = false;
            // These are world axes, not the body's facing.
            foreach (var direction in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
                if (StepChain(body, direction, 0.35f, out _, out _))
                {
                    step = true;
                    break;
                }
            if (!step)
                return false;
        }
        nav = sample.position;
        return true;
    }

    /// Biases the velocity toward the side of the corridor with more wall clearance.
    public static Vector3 CenterCorridor(Vector3 body, Vector3 velocity)
    {
        // Below 0.1 m/s the velocity is returned unchanged.
        if (velocity.sqrMagnitude < 0.01f) return velocity;
        var direction = velocity.normalized;
        var lateral = Vector3.Cross(Vector3.up, direction);
        float Clearance(Vector3 side)
        {
            // Clearance is capped at the 1 m cast length.
            var nearest = 1f;
            foreach (var hit in Physics.SphereCastAll(body + Vector3.up * 0.85f, 0.15f, side, 1f,
                WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                if (WallSafety.BlocksMovement(hit.collider) &&
                    !WorldQueries.PlayerOwner(hit.collider) && Mathf.Abs(hit.normal.y) < 0.4f)
                    nearest = Mathf.Min(nearest, hit.distance);
            return nearest;
        }
        var left = Clearance(-lateral);
        var right = Clearance(lateral);
        // Steers toward the roomier side. Left 0.2, right 0.8 gives 0.72, clamped to 0.45 toward
        // the right.
        var correction = Mathf.Clamp((right - left) * 1.2f, -0.45f, 0.45f);
        // The push scales with speed up to 1 m/s.
        return velocity + lateral * correction * Mathf.Min(1f, velocity.magnitude);
    }
}
