using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Flinch.Core;

namespace Flinch.Mod;

/// <summary>
/// Decides the body's facing each frame and adjusts the velocity so the
/// body turns toward its path without stepping into walls, backing out
/// when it is pressed into one.
/// </summary>

public sealed class BodySteering
{
    private float angularVelocity;

    public void Reset()
    {
        angularVelocity = 0f;
        Reversing = false;
    }

    /// <summary>True while the body is backing out of a wall.</summary>
    public bool Reversing { get; private set; }

    /// <summary>
    /// Choose the facing and fix the velocity.
    /// </summary>
    public void Plan(Vector3 body, Quaternion current, ref Vector3 velocity,
        float duck, bool running, float dt, out Quaternion rotation)
    {
        rotation = current;
        Reversing = false;
        // Near-zero velocity keeps the current facing, and Reversing stays false.
        if (velocity.sqrMagnitude < 1e-3f) return;
        var desiredPose = Quaternion.LookRotation(velocity);
        var desiredPoseClear = WallSafety.ClearStepPose(body, desiredPose, duck);
        // Uses how well the current facing lines up with the velocity, the clear-step result for
        // the desired pose, and whether duck is over 0.1.
        Reversing = NativeBehaviour.ReverseThroughNeck(
            Vector3.Dot(current * Vector3.forward, velocity.normalized),
            desiredPoseClear, duck > 0.1f);
        if (Reversing)
        {
            // While reversing, speed is capped at 1 and the turn rate is zeroed so yaw smoothing
            // restarts cleanly.
            velocity = Vector3.ClampMagnitude(velocity, 1f);
            angularVelocity = 0f;
            return;
        }
        // angularVelocity carries across frames. For example, at 75 deg/s a 90-degree turn takes
        // at least 1.2 s.
        var yaw = Mathf.SmoothDampAngle(current.eulerAngles.y,
            desiredPose.eulerAngles.y, ref angularVelocity, 0.28f,
            running ? 110f : 75f, dt);
        var pose = Quaternion.Euler(0f, yaw, 0f);
        // A blocked pose keeps the current rotation.
        if (WallSafety.ClearStepPose(body, pose, duck)) rotation = pose;
        else if (Vector3.Dot(current * Vector3.forward,
            velocity.normalized) < 0.3f)
        {
            // Pressed straight into a wall: try a short step along the
            // velocity first, otherwise back out.
            var step = velocity.normalized * 0.28f;
            var stepped = WallSafety.Move(body, current, step, duck);
            // 0.0324 is 0.18 squared, so the step must cover at least 0.18 m of the 0.28 m tried.
            if ((stepped - body).sqrMagnitude >= 0.0324f
                && WallSafety.ClearStepPose(stepped, current, duck))
            {
                velocity = Vector3.ClampMagnitude(velocity, 0.75f);
                angularVelocity = 0f;
                return;
            }
            // Backs out at 0.45 m/s against the current facing.
            velocity = -(current * Vector3.forward) * 0.45f;
            Reversing = true;
            return;
        }
        // This also runs when the pose was blocked but the facing is still within the 0.3 dot,
        // with rotation left unchanged.
        if (running)
        {
            // Speed scales with how well the body faces the velocity. Facing away (dot at or below
            // 0) stops it, and a dot of 0.5 keeps half.
            var facing = Mathf.Clamp01(Vector3.Dot(rotation * Vector3.forward, velocity.normalized));
            velocity *= Mathf.SmoothStep(0f, 1f, facing);
        }
    }
}

/// <summary>
/// Navigates around a shopping cart (or, in enemy mode, another enemy)
/// that sits ahead: plans a route along either side of it to a point
/// behind it, validating every chord with a sphere sweep, and keeps the
/// shortest valid route for the whole trip.
/// </summary>
public sealed class CartBypass
{
    public const float MaxLookAhead = 7f;
    private Component cart;
    private readonly Transform own;
    private readonly bool enemies;  // watch every enemy instead of carts
    private Vector3 center;
    private Vector3 goal;  // destination the route is for
    private Quaternion rotation;
    private Vector3[] route = [];  // validated points to follow
    private int cursor;

    private float retry;

    /// <summary>
    /// Leaves own null and enemies false. Own colliders then go unfiltered in Obstacle, and Ahead
    /// falls back to WorldQueries.Self.
    /// </summary>
    public CartBypass() { }

    public CartBypass(Transform own, bool enemies)
    {
        this.own = own;
        this.enemies = enemies;
    }

    /// <summary>
    /// Unity's bool conversion, so this is also false once the cart is destroyed.
    /// </summary>
    public bool Active => cart;

    /// <summary>True while the cart is within <paramref name="distance"/>
    /// of the body and no route was found.</summary>
    public bool BlockedNear(Vector3 body, float distance)
    {
        if (!cart || route.Length != 0
            || !BoundsFor(cart, out var bounds)) return false;
        // Moved to the bounds' centre height so the distance measured is horizontal.
        var flat = body; flat.y = bounds.center.y;
        return Vector3.ProjectOnPlane(bounds.ClosestPoint(flat) - flat,
            Vector3.up).magnitude <= distance;
    }

    public void Reset()
    {
        cart = null;
        route = [];
        cursor = 0;
        retry = 0f;
    }

    private static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up);

    /// <summary>Own colliders never count; under enemy watch, enemy
    /// bodies count instead of carts.</summary>
    private Component Obstacle(Collider c)
    {
        if (!c || (own && c.transform.IsChildOf(own))) return null;
        if (!enemies) return c.GetComponentInParent<PhysGrabCart>();
        // EnemyRigidbody is preferred over Enemy.
        var enemyRigidbody = c.GetComponentInParent<EnemyRigidbody>();
        if (enemyRigidbody) return enemyRigidbody;
        return c.GetComponentInParent<Enemy>();
    }

    /// <summary>Enemy watch queries every layer.</summary>
    private int QueryMask => enemies ? Physics.AllLayers : WorldQueries.Mask;

    /// <summary>Combined world bounds of the cart's enabled solid parts.</summary>
    private static bool BoundsFor(Component cart, out Bounds bounds)
    {
        // Returns false when no enabled, non-trigger collider exists.
        bounds = default;
        var found = false;
        foreach (var collider in cart.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger) continue;
            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else bounds.Encapsulate(collider.bounds);
        }
        return found;
    }

    /// <summary>A chord is walkable between its endpoints and free of
    /// obstacles (capsule overlap at every point). An obstacle already
    /// touching at the start is allowed if the chord does not get closer
    /// to it and does not head toward it.</summary>
    private bool Segment(Vector3 a, Vector3 b, out Vector3[] points)
    {
        points = null;
        var flat = Flat(b - a);
        var magnitude = flat.magnitude;
        // Chords under 0.04 m horizontal are accepted without checks.
        if (magnitude < 0.04f)
        {
            points = [a, b];
            return true;
        }
        if (!FloorBridge.Route(a, b,
            Quaternion.LookRotation(flat), out points, out _)) return false;
        var beforeChest = Physics.OverlapCapsule(a + Vector3.up * 0.4f, a + Vector3.up * 1.55f,
                0.48f, QueryMask,
                QueryTriggerInteraction.Ignore)
            .Where(c => Obstacle(c)).ToArray();
        foreach (var point in points)
        {
            foreach (var barrier in Physics.OverlapCapsule(point + Vector3.up * 0.4f, point + Vector3.up * 1.55f,
                         0.48f, QueryMask,
                         QueryTriggerInteraction.Ignore)
                         .Where(c => Obstacle(c)))
            {
                var aChest = a + Vector3.up * 0.65f;
                var bChest = point + Vector3.up * 0.65f;
                // An obstacle already overlapping at the start is tolerated only if the point gets
                // no closer to it and the motion does not head toward its centre.
                if (beforeChest.Contains(barrier)
                    && !((bChest - barrier.ClosestPoint(bChest)).sqrMagnitude
                        + 1e-4f < (aChest - barrier.ClosestPoint(aChest)).sqrMagnitude)
                    && Vector3.Dot(Flat(point - a), Flat(a - barrier.bounds.center)) >= -1e-3f)
                    continue;
                return false;
            }
        }
        return true;
    }

    /// <summary>Search both sides of the cart at two margins for a validated
    /// route and keep the shortest.</summary>
    private bool Plan(Vector3 body, Vector3 forward)
    {
        // Cleared first, so a failed plan leaves an empty route.
        route = [];
        cursor = 0;
        if (!BoundsFor(cart, out var bounds)) return false;
        center = cart.transform.position;
        rotation = cart.transform.rotation;
        var at = bounds.center; at.y = body.y;
        var lateral = Vector3.Cross(Vector3.up, forward);
        var extents = bounds.extents;
        // Axis-aligned extents projected onto the lateral and forward axes. For example, with
        // forward along +z and extents (0.4, _, 0.8), half is 0.4 and depth is 0.8.
        var half = Mathf.Abs(lateral.x) * extents.x + Mathf.Abs(lateral.z) * extents.z;
        var depth = Mathf.Abs(forward.x) * extents.x + Mathf.Abs(forward.z) * extents.z;
        var shortest = float.PositiveInfinity;
        foreach (var margin in new[] { 0.95f, 1.25f })
        for (var side = -1f; side <= 1f; side += 2f)
        {
            // The route goes beside the near end, then beside the far end, then 0.5 m past the far
            // end on the centre line.
            var first = at + lateral * (side * (half + margin)) -forward * (depth + margin);
            var deepest = at + lateral * (side * (half + margin)) +forward * (depth + margin);
            var behind = at + forward * (depth + margin + 0.5f);
            Vector3[] polyline = [first, deepest, behind];
            var bodyEnd = body;
            var length = 0f;
            var done = true;
            List<Vector3> points = [];
            foreach (var corner in polyline)
            {
                if (!Segment(bodyEnd, corner, out var chord)) { done = false; break; }
                // chord[0] repeats the previous end, so it is skipped.
                for (var i = 1; i < chord.Length; i++)
                {
                    length += Vector3.Distance(chord[i - 1], chord[i]);
                    points.Add(chord[i]);
                }
                bodyEnd = chord[^1];
            }
            // Shortest wins. On ties the earlier candidate is kept: the smaller margin, with side
            // -1 first.
            if (done && length < shortest)
            {
                shortest = length;
                route = [..points];
            }
        }
        return route.Length != 0;
    }

    /// <summary>The first obstacle in the way along the body heading,
    /// at two heights; a wall in between outranks it.</summary>
    private Component Ahead(Vector3 body, Vector3 direction, float range)
    {
        Component hit = null;
        var best = float.PositiveInfinity;
        var wall = float.PositiveInfinity;
        foreach (var height in new[] { 0.5f, 1f })
        {
            foreach (var result in Physics.SphereCastAll(body + Vector3.up * height, 0.45f,
                         direction, range, QueryMask, QueryTriggerInteraction.Ignore))
            {
                if ((own ? result.collider.transform.IsChildOf(own) : WorldQueries.Self(result.collider))
                    || WorldQueries.PlayerOwner(result.collider))
                    continue;
                var target = Obstacle(result.collider);
                if (target && result.distance < best) { hit = target; best = result.distance; }
                else if (!target && WallSafety.BlocksMovement(result.collider))
                    wall = Mathf.Min(wall, result.distance);
            }
        }
        // An obstacle counts only if no blocking wall is strictly nearer, at either height.
        return best <= wall ? hit : null;
    }

    /// <summary>Takes the desired velocity and destination and returns the
    /// velocity that follows the bypass route, if any.</summary>
    public Vector3 Resolve(Vector3 body, Vector3 destination, Vector3 velocity,
        float dt)
    {
        // The retry timer counts down, and a negative dt is ignored.
        retry = Mathf.Max(0f, retry - Mathf.Max(0f, dt));
        var speed = velocity.magnitude;
        // Near-still velocity drops all bypass state.
        if (speed < 0.1f)
        {
            Reset();
            return velocity;
        }
        // Re-plan when the destination changed or the cart moved or turned.
        if (cart && (Flat(goal - destination).magnitude > 3.0f
                || Flat(cart.transform.position - center).magnitude > 0.35f
                || Quaternion.Angle(rotation, cart.transform.rotation) > 12f))
            Reset();
        if (!cart)
        {
            // Range is speed × 0.65 + 1.6, clamped to 2.5..7. For example, 2 m/s gives 2.9 m.
            cart = Ahead(body, velocity.normalized,
                Mathf.Clamp(speed * 0.65f + 1.6f, 2.5f, MaxLookAhead));
            if (!cart) return velocity;
            goal = destination;
            Plan(body, velocity.normalized);
            // Set even when planning succeeded.
            retry = 0.5f;
        }
        // Without a route, hold still and re-plan at a slow cadence.
        if (route.Length == 0)
        {
            if (retry <= 0f) { Plan(body, velocity.normalized); retry = 0.5f; }
            if (route.Length == 0) return Vector3.zero;
        }
        // Waypoints within 0.22 m count as reached.
        while (cursor < route.Length && Flat(route[cursor] - body).magnitude < 0.22f)
            cursor++;
        if (cursor >= route.Length) { Reset(); return velocity; }
        var steer = Flat(route[cursor] - body);
        // Probes 0.55 m toward the waypoint every frame. On failure the route is dropped, the body
        // holds still, and a re-plan comes in 0.25 s.
        if (!Segment(body, body + steer.normalized * Mathf.Min(0.55f, steer.magnitude), out _))
        {
            route = [];
            retry = 0.25f;
            return Vector3.zero;
        }
        // Skip ahead along near points that lie in the same direction.
        var waypoint = cursor;
        // Near points are skipped only within 0.75 m and when the next point is within about 11
        // degrees of the steer direction.
        while (waypoint + 1 < route.Length
            && Flat(route[waypoint] - body).magnitude < 0.75f
            && Vector3.Dot(steer.normalized,
                Flat(route[waypoint + 1] - body).normalized) > 0.98f)
            waypoint++;
        steer = Flat(route[waypoint] - body);
        // Speed is limited to distance / 0.18. For example, 0.36 m away gives at most 2 m/s.
        return steer.normalized * Mathf.Min(speed, steer.magnitude / 0.18f);  // arrive, don't overshoot
    }
}
