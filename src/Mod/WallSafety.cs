using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Flinch.Mod;

/// <summary>
/// Wall tests for the body and limbs. The body is the torso capsule and head sphere that
/// NativePhysics builds, lowered by the duck weight as DuckController lowers them; the monster's
/// own colliders, players, triggers and loose bodies never block.
/// </summary>
public static class WallSafety
{
    // The torso and head shapes of NativePhysics.Build, standing and fully ducked.
    static readonly Vector3 TorsoBase = new(0, .995f, -.3f), TorsoLow = new(0, .66f, -.2f);
    static readonly Vector3 HeadBase = new(0, 2.02f, .24f), HeadLow = new(0, 1.32f, .5f);
    const float TorsoRadius = .34f, HeadRadius = .35f;
    /// <summary>
    /// Shapes are tested 2 cm thinner, so a body resting against a wall or standing on the floor
    /// still counts as clear.
    /// </summary>
    const float Skin = .02f;
    /// <summary>
    /// A step pose ignores the lowest 0.34 m, the tallest step the stair probes accept.
    /// </summary>
    const float StepHeight = .34f;
    /// <summary>
    /// Move advances in sub-steps of 0.1 m, well under the body's width, so no wall is skipped.
    /// </summary>
    const float MoveStep = .1f;

    /// <summary>
    /// Solid world geometry: not a trigger, not the monster itself, not a player and not a loose
    /// (non-kinematic) body, which the monster pushes instead.
    /// </summary>
    public static bool BlocksMovement(Collider c) =>
        c && !c.isTrigger && !WorldQueries.Self(c) && !WorldQueries.PlayerOwner(c) &&
        !(c.attachedRigidbody && !c.attachedRigidbody.isKinematic);

    /// <summary>The whole body fits at this pose, feet included.</summary>
    public static bool ClearPose(Vector3 position, Quaternion rotation, float duck) =>
        !Blockers(position, rotation, duck, false).Any();

    /// <summary>The body fits above a small step at the feet.</summary>
    public static bool ClearStepPose(Vector3 position, Quaternion rotation, float duck = 0) =>
        !Blockers(position, rotation, duck, true).Any();

    /// <summary>
    /// The furthest point along delta that the body reaches in the step pose. Colliders already
    /// touching at the start block only when the move heads into them, so a body pressed against
    /// a wall can still slide along it or leave.
    /// </summary>
    public static Vector3 Move(Vector3 from, Quaternion rotation, Vector3 delta, float duck)
    {
        float length = delta.magnitude;
        if (length < 1e-5f) return from;
        var ignored = new HashSet<Collider>();
        var torso = from + rotation * Vector3.Lerp(TorsoBase, TorsoLow, duck);
        foreach (var c in Blockers(from, rotation, duck, true))
        {
            var away = torso - c.ClosestPoint(torso);
            // With the torso centre inside the collider there is no way out to tell.
            if (away.sqrMagnitude < 1e-8f || Vector3.Dot(away, delta) < 0) return from;
            ignored.Add(c);
        }
        bool Clear(float t) => !Blockers(from + delta * t, rotation, duck, true).Any(c => !ignored.Contains(c));
        int steps = Mathf.CeilToInt(length / MoveStep);
        float free = 0;
        for (int i = 1; i <= steps; i++)
        {
            float t = i / (float)steps;
            if (!Clear(t))
            {
                // Halves the blocked sub-step six times, about 1.5 mm for a full 0.1 m step.
                float blocked = t;
                for (int j = 0; j < 6; j++)
                {
                    float middle = (free + blocked) * .5f;
                    if (Clear(middle)) free = middle; else blocked = middle;
                }
                return from + delta * free;
            }
            free = t;
        }
        return from + delta;
    }

    static IEnumerable<Collider> Blockers(Vector3 position, Quaternion rotation, float duck, bool step)
    {
        var up = rotation * Vector3.up;
        var torso = position + rotation * Vector3.Lerp(TorsoBase, TorsoLow, duck);
        float radius = TorsoRadius - Skin, half = Mathf.Lerp(1.92f, 1.27f, duck) * .5f - TorsoRadius;
        Vector3 bottom = torso - up * half, top = torso + up * half;
        if (step)
        {
            // Raises the lower end until the capsule starts StepHeight above the feet, never past
            // the upper end.
            float lift = Mathf.Min(Mathf.Max(0, StepHeight + radius - Vector3.Dot(bottom - position, up)), 2 * half);
            bottom += up * lift;
        }
        var head = position + rotation * Vector3.Lerp(HeadBase, HeadLow, duck);
        return Physics.OverlapCapsule(bottom, top, radius, WorldQueries.Mask, QueryTriggerInteraction.Ignore)
            .Concat(Physics.OverlapSphere(head, HeadRadius - Skin, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
            .Where(BlocksMovement);
    }

    /// <summary>
    /// Two-bone reach: turns upper and middle so that end lands on goal, with the middle joint
    /// bent toward pole. A goal out of reach leaves the limb straight toward it, stopping short;
    /// one too close folds it as far as the bone lengths allow.
    /// </summary>
    public static void Solve(Transform upper, Transform middle, Transform end, Vector3 goal, Vector3 pole)
    {
        Vector3 a = upper.position, b = middle.position, c = end.position;
        float first = Vector3.Distance(a, b), second = Vector3.Distance(b, c);
        var toGoal = goal - a;
        if (first < 1e-5f || second < 1e-5f || toGoal.sqrMagnitude < 1e-10f) return;
        var direction = toGoal.normalized;
        float reach = Mathf.Clamp(toGoal.magnitude, Mathf.Max(Mathf.Abs(first - second), 1e-4f), first + second);
        // The bend side is the pole's side of the line to the goal; without one, the limb keeps
        // its current bend.
        var bend = Vector3.ProjectOnPlane(pole - a, direction);
        if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(b - a, direction);
        if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(Vector3.up, direction);
        if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(Vector3.forward, direction);
        bend.Normalize();
        // Law of cosines: the angle at the upper joint between the goal line and the upper bone.
        float cos = Mathf.Clamp((first * first + reach * reach - second * second) / (2 * first * reach), -1, 1);
        var joint = a + (direction * cos + bend * Mathf.Sqrt(1 - cos * cos)) * first;
        upper.rotation = Quaternion.FromToRotation(b - a, joint - a) * upper.rotation;
        b = middle.position;
        middle.rotation = Quaternion.FromToRotation(end.position - b, a + direction * reach - b) * middle.rotation;
    }

    /// <summary>
    /// Puts a capsule along every bone toward each child bone, on its own child object on the
    /// given layer. The radius is a quarter of the bone's length, within 3 to 14 cm; bones
    /// shorter than 4 cm get none. NativePhysics.Build turns them into triggers.
    /// </summary>
    public static void AddHitShapes(Transform[] bones, int layer)
    {
        foreach (var bone in bones)
        foreach (var child in bones)
        {
            if (child.parent != bone) continue;
            var offset = child.position - bone.position;
            float length = offset.magnitude;
            if (length < .04f) continue;
            var shape = new GameObject("Hit " + bone.name + " " + child.name);
            shape.layer = layer;
            shape.transform.SetParent(bone, false);
            // The shape's local up runs along the bone, so the capsule's default Y axis fits it.
            shape.transform.rotation = Quaternion.FromToRotation(Vector3.up, offset);
            var capsule = shape.AddComponent<CapsuleCollider>();
            // Sizes are set in the shape's own space, which carries the bones' scale.
            float height = shape.transform.InverseTransformPoint(child.position).magnitude;
            float radius = Mathf.Clamp(length * .25f, .03f, .14f) * height / length;
            capsule.center = Vector3.up * (height * .5f);
            capsule.radius = radius;
            capsule.height = height + 2 * radius;
        }
    }

    /// <summary>
    /// Keeps each arm out of walls. The chain shoulder, elbow, hand and middle fingertip is traced
    /// from the shoulder; the first wall crossed gives a correction that lifts every later joint
    /// 4 cm back out along the wall normal. The correction is smoothed with Velocity and faded in
    /// and out with Weight, then reached with Solve.
    /// </summary>
    public static void Arms(FlinchMotion motion)
    {
        float dt = Time.deltaTime;
        for (int side = 0; side < 2; side++)
        {
            string s = side == 0 ? "L" : "R";
            var state = motion.Avoidance[side];
            var upper = motion.Map["upper_arm." + s];
            var fore = motion.Map["forearm." + s];
            var hand = motion.Map["hand." + s];
            var chain = new[] { upper.position, fore.position, hand.position, motion.Map["finger_2.03." + s].position };
            if (!state.Initialized)
            {
                state.Offset = state.Velocity = Vector3.zero;
                state.Weight = state.WeightVelocity = 0;
                state.Initialized = true;
            }
            bool blocked = false;
            var correction = Vector3.zero;
            for (int i = 1; i < chain.Length && !blocked; i++)
            {
                if (!Nearest(chain[i - 1], chain[i], out var hit)) continue;
                blocked = true;
                float depth = 0;
                for (int j = i; j < chain.Length; j++)
                    depth = Mathf.Max(depth, Vector3.Dot(hit.point - chain[j], hit.normal));
                correction = hit.normal * (depth + .04f);
            }
            // A correction that clears is held while Weight fades it out.
            if (blocked)
                state.Offset = Vector3.SmoothDamp(state.Offset, correction, ref state.Velocity, .06f, Mathf.Infinity, dt);
            // Rises in about 0.05 s and falls in about 0.15 s.
            state.Weight = Mathf.SmoothDamp(state.Weight, blocked ? 1 : 0, ref state.WeightVelocity,
                blocked ? .05f : .15f, Mathf.Infinity, dt);
            if (state.Weight < .001f) continue;
            // The pole keeps the elbow on its current side of the shoulder-hand line.
            var pole = chain[1] + (chain[1] - Vector3.Lerp(chain[0], chain[2], .5f));
            Solve(upper, fore, hand, chain[2] + state.Offset * state.Weight, pole);
        }
    }

    /// <summary>The nearest movement-blocking surface crossed from a to b.</summary>
    static bool Nearest(Vector3 a, Vector3 b, out RaycastHit hit)
    {
        hit = default;
        var ray = b - a;
        float length = ray.magnitude, nearest = float.PositiveInfinity;
        if (length < 1e-5f) return false;
        foreach (var candidate in Physics.RaycastAll(a, ray / length, length, WorldQueries.Mask, QueryTriggerInteraction.Ignore))
        {
            if (!BlocksMovement(candidate.collider) || candidate.distance >= nearest) continue;
            hit = candidate;
            nearest = candidate.distance;
        }
        return nearest < float.PositiveInfinity;
    }
}
