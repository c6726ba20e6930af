using UnityEngine;
using static Flinch.Core.NativeBehaviour;
using Flinch.Core;

namespace Flinch.Mod;

/// <summary>
/// Authored attack performance for the monster: target lock during the
/// wind-up, cover and sill detection on the first attack frame, arm strike,
/// wrist aim and the lead-foot step.
/// </summary>
public sealed class AuthoredAttackPose(FlinchMotion motion)
{
    private readonly FlinchMotion motion = motion;

    /// <summary>Target locked during the wind-up. Feeds the arm strike and
    /// the wrist aim.</summary>
    private Vector3 lockedTarget;

    /// <summary>Last frame's target position, used for velocity
    /// computation during the wind-up.</summary>
    private Vector3 lastTarget;

    /// <summary>World-space rest position of the lead foot, sampled at
    /// attack start. The step lifts from here.</summary>
    private Vector3 leadFoot;
    /// <summary>Whether we're past the initial frame (velocity is valid).</summary>
    private bool tracking;

    /// <summary>Raised mode: the target stands on a surface well above the
    /// rig — detected once on the first attack frame and latched for the
    /// whole attack.</summary>
    private bool raised;
    /// <summary>World Y of the highest surface found under the target.</summary>
    private float raisedFloor;

    /// <summary>Through-opening mode: a ledge was found at target height just
    /// over a near collider; the strike is kept above it.</summary>
    private bool throughOpening;
    /// <summary>World Y of the ledge the target stands at.</summary>
    private float sillHeight;

    /// <summary>
    /// Starts at -1 so the first attack frame whose sequence is not -1 takes the latch branch below
    /// and samples the target, foot and cover.
    /// </summary>
    private int sequence = -1;

    /// <summary>Seconds left of the eased transition back to walk on attack exit.</summary>
    private float exitEaseTime;

    /// <summary>
    /// Heights below the target's Y at which to probe for cover, tried in order; the final 0 probes
    /// at the target's own height. The first probe that finds a ledge wins.
    /// </summary>
    private static readonly float[] SillProbes = [0.12f, 0.23f, 0.34f, 0f];

    /// <summary>
    /// Maps t from [a, b] to 0..1 with smoothing; it is 0 below a and 1 above b. For example,
    /// Ease(0, 0.23, 0.115) = 0.5.
    /// </summary>
    private static float Ease(float a, float b, float t) =>
        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));

    /// <summary>Finds the ledge the target stands on just over a near
    /// collider. Called once on the first attack frame; the result is
    /// latched for the whole attack.</summary>
    private static bool TrySill(Vector3 body, Vector3 target, float targetFloor, out float height)
    {
        height = 0f;
        var to = Vector3.ProjectOnPlane(target - body, Vector3.up);
        // With less than 0.1 m of horizontal offset there is no usable direction to probe along.
        if (to.sqrMagnitude < 0.01f) return false;
        var dir = to.normalized;
        foreach (var dy in SillProbes)
        {
            var probe = body;
            probe.y = target.y - dy;
            // Misses are skipped, and so are hits whose normal is mostly vertical, so only side
            // faces count as the near collider.
            if (!WorldQueries.Raycast(probe, dir, to.magnitude, out var probeHit)
                || Mathf.Abs(probeHit.normal.y) > 0.5f) continue;
            // Samples the floor 0.07 m past the hit face. The top only counts as a sill if it is
            // more than 0.2 m above the target's floor.
            if (!GroundSupport.Floor(probeHit.point + dir * 0.07f,
                    0.4f, 0.1f, out var sillHit)
                || sillHit.Position.y <= targetFloor + 0.2f) continue;
            height = sillHit.Position.y;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drive the attack pose for one frame. Outside the attack state, the
    /// arms are eased back toward the walk pose. Key behaviors: target lock
    /// at phase 0.32, body twist, arm strike, wrist aim and lead-foot step.
    /// </summary>
    public void Pose(State state, float phase, Vector3 target, int nextSequence,
        int variant, float dt)
    {
        if (state != State.Attack)
        {
            tracking = false;
            motion.UnplantedFoot = null;
            // These states drop the exit easing at once, so the arms are not eased back.
            if (state is State.Observe or State.Dead or State.Stunned) exitEaseTime = 0f;
            else if (exitEaseTime > 0f)
            {
                // For up to 0.24 s after leaving the attack, each arm bone may move at most 360
                // deg/s away from its previous-frame rotation.
                foreach (var side in new[] { "L", "R" })
                foreach (var limb in new[] { "upper_arm.", "forearm.", "hand." })
                {
                    var bone = motion.Map[limb + side];
                    bone.localRotation = Quaternion.RotateTowards(motion.PreviousRotation(bone), bone.localRotation, 360f * dt);
                }
                exitEaseTime = Mathf.Max(0f, exitEaseTime - dt);
            }
            return;
        }
        // This is re-armed on every attack frame, so the exit easing always gets the full 0.24 s.
        exitEaseTime = 0.24f;

        var root = motion.Visual.parent;
        // Alternate sides by variant.
        var sideSign = variant == 0 ? 1 : -1;
        var strikeHand = variant == 0 ? "R" : "L";
        var leadSide = variant == 0 ? "L" : "R";

        // This runs once per new attack sequence. Everything here stays latched until the sequence
        // changes.
        if (nextSequence != sequence)
        {
            sequence = nextSequence;
            lockedTarget = lastTarget = target;
            leadFoot = motion.PreviousPosition(motion.Map["foot." + leadSide]);
            tracking = false;
            raised = false;
            // Starts at rig height so the Max below keeps the highest surface. If nothing is
            // found, TrySill receives rig height as the target's floor.
            raisedFloor = root.position.y;
            // Cover probe: on the first attack frame, look for a walkable
            // surface under the target more than 0.4m above the rig.
            {
                // The ray starts 0.1 m above the target so the surface at its feet is hit, and it
                // reaches 2 m down. Our own colliders and player-owned colliders are skipped, so
                // the target's body is never taken as a floor.
                foreach (var hit in Physics.RaycastAll(target + Vector3.up * 0.1f,
                             Vector3.down, 2f,
                             WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                {
                    if (WorldQueries.Self(hit.collider)
                        || WorldQueries.PlayerOwner(hit.collider) != null)
                        continue;
                    // A normal.y above 0.6 means a slope under about 53 degrees. The surface must
                    // also be more than 0.4 m above the rig.
                    if (hit.normal.y > 0.6f && hit.point.y > root.position.y + 0.4f)
                    {
                        raised = true;
                        raisedFloor = Mathf.Max(raisedFloor, hit.point.y);
                    }
                }
            }
            throughOpening = TrySill(root.position, target, raisedFloor, out sillHeight);
        }

        // ======= Target leadership =======
        // During wind-up (phase < 0.32), track the target and lead it by its
        // velocity. After lock, the target is frozen at lockedTarget for the
        // remainder of the attack.
        if (phase < 0.32f)
        {
            // On the first frame, velocity is zero. The Max guards against a zero dt.
            var velocity = tracking
                ? (target - lastTarget) / Mathf.Max(0.001f, dt)
                : Vector3.zero;
            // The lead is 0.09 s of target velocity, capped at 0.25 m, or 0.08 m through an
            // opening. For example, 2 m/s gives 0.18 m, and 4 m/s gives 0.36 m, clamped to 0.25 m.
            lockedTarget = target +
                Vector3.ClampMagnitude(velocity * 0.09f,
                    throughOpening ? 0.08f : 0.25f);
            lastTarget = target;
            tracking = true;
        }

        // ======= Phase timing =======
        var windup = Ease(0f, 0.23f, phase);
        // In raised mode the strike starts and finishes later.
        var strike = Ease(raised ? 0.24f : 0.18f, raised ? 0.44f : 0.36f, phase);
        var sweep = Ease(0.44f, 0.67f, phase);
        var recover = Ease(0.68f, 1.04f, phase);
        // Zero before the strike starts; it rises with the strike and falls back as recover grows.
        var charge = strike * (1f - recover);

        // ======= Body pose =======
        // Wind-up loads the striking side; strike twists the striking shoulder
        // through toward the target; recover returns to neutral.
        var pelvis = motion.Map["pelvis"];
        var chest = motion.Map["chest"];
        var spine1 = motion.Map["spine_01"];
        // Offset in root space: sideways away from the strike side, up when raised and down
        // otherwise, and forward.
        pelvis.position += root.TransformDirection(new Vector3(
            -sideSign * 0.06f * charge,
            (raised ? 0.08f : -0.07f) * charge,
            0.12f * charge));
        pelvis.rotation = Quaternion.AngleAxis(
            -sideSign * ((raised ? -12f : -18f) * windup +
                (throughOpening ? 16f : raised ? 25f : 38f) * strike) * (1f - recover),
            root.up) * pelvis.rotation;
        chest.rotation = Quaternion.AngleAxis(
            -sideSign * ((raised ? -22f : -32f) * windup +
                (throughOpening ? 29f : raised ? 48f : 70f) * strike) * (1f - recover),
            root.up) * chest.rotation;
        spine1.rotation = Quaternion.AngleAxis(
            throughOpening ? -15f * charge
                : raised ? -8f * charge
                : (-10f * windup + 24f * strike) * (1f - recover),
            root.right) * spine1.rotation;

        // ======= Arm pose =======
        var upper = motion.Map["upper_arm." + strikeHand];
        var fore = motion.Map["forearm." + strikeHand];
        var hand = motion.Map["hand." + strikeHand];
        // Through-opening: lift the body so the shoulder clears the ledge.
        if (throughOpening)
        {
            // Enough lift to put the shoulder 0.22 m above the sill, clamped to 0..0.3. For
            // example, with the sill at 1.2 and the shoulder at 1.1, 0.32 is clamped to 0.3.
            var lift = Mathf.Clamp(sillHeight + 0.22f - upper.position.y, 0f, 0.3f);
            pelvis.position += Vector3.up * (lift * Ease(0.12f, 0.38f, phase) * (1f - recover));
        }
        // Wind-up hand position in root space. In raised mode, its height depends on the variant.
        var windupHand = root.TransformPoint(new Vector3(sideSign * (throughOpening ? 0.48f : raised ? 0.67f : 0.95f),
            raised ? variant == 0 ? 1.65f : 1.25f : 1.7f,
            raised ? -0.18f : -0.28f));
        if (raised)
        {
            windupHand.y = Mathf.Max(root.position.y + 1.75f, lockedTarget.y + 0.2f);
            windupHand += root.forward * 0.33f;
        }
        if (throughOpening) windupHand.y = Mathf.Max(sillHeight + 0.16f, lockedTarget.y + 0.12f);

        // ======= Strike: aim at target =======
        var aimPoint = lockedTarget;
        // The aim point never drops below 0.1 m over the sill.
        if (throughOpening) aimPoint.y = Mathf.Max(aimPoint.y, sillHeight + 0.1f);
        var aimDir = aimPoint - upper.position;
        var aimGoal = upper.position + root.right * (sideSign * (throughOpening ? 0.18f : 0.65f)) +
            root.up * (throughOpening ? 0.75f : raised ? 0.9f : 0.18f) -
            root.forward * (raised ? 0.2f : 0f);
        {
            // The strike ends short of the aim point, pulled back along the aim direction.
            var strikeEnd = aimPoint - aimDir.normalized * (throughOpening ? 0.30f : raised ? 0.14f : 0.30f);
            var towards = Vector3.Lerp(hand.position, windupHand, windup);
            towards = Vector3.Lerp(towards, strikeEnd, strike);
            towards += root.right * (-sideSign * (throughOpening ? 0.12f : raised ? 0.35f : 0.6f) * sweep) * (1f - recover);
            if (raised) towards.y = Mathf.Max(towards.y, lockedTarget.y + 0.1f * strike * (1f - recover));
            // When not raised, the sweep drifts down for variant 0 and up for variant 1.
            towards += root.up * (raised ? -0.1f : variant == 0 ? -0.14f : 0.2f) * sweep * (1f - recover);
            // Raised: keep the hand above the surface the target stands on.
            if (raised)
                towards.y = Mathf.Max(towards.y, raisedFloor +
                    Mathf.Clamp((upper.position.y - raisedFloor) * 1.5f, 0.15f, 0.45f));
            // Through-opening: keep the punching hand above the front ledge.
            if (throughOpening) towards.y = Mathf.Max(towards.y, sillHeight + 0.16f);
            // Recover returns the hand to the rest point.
            towards = Vector3.Lerp(towards,
                root.TransformPoint(new Vector3(sideSign * 0.38f, 1.05f, 0.24f)), recover);
            SolveArm(strikeHand, towards, aimGoal, dt);
        }

        // ======= Off hand =======
        {
            // Same side as the lead foot.
            var other = variant == 0 ? "L" : "R";
            var otherUpper = motion.Map["upper_arm." + other];
            SolveArm(other,
                root.TransformPoint(new Vector3(-sideSign * 0.58f, 1.1f, -0.18f)),
                otherUpper.position - root.right * sideSign * 0.55f,
                dt);
        }

        // ======= Wrist alignment — aim at target =======
        var handEnd = motion.Map[$"finger_2.03.{strikeHand}"];
        var fingerDirection = handEnd.position - hand.position;
        // Skipped when either vector is near zero, where FromToRotation has no stable axis.
        if (fingerDirection.sqrMagnitude > 1e-3f && aimDir.sqrMagnitude > 1e-3f)
            hand.rotation = Quaternion.Slerp(hand.rotation,
                Quaternion.FromToRotation(fingerDirection, aimPoint - hand.position) * hand.rotation,
                strike * (1f - recover));

        // Limit arm rotation speed to 900 deg/s against the previous frame,
        // every attack frame after IK.
        foreach (var side in new[] { "L", "R" })
        {
            // This runs after both IK solves and the wrist aim, so it limits all of them. At 60
            // fps, 900 deg/s is 15 degrees per frame.
            var armUpper = motion.Map["upper_arm." + side];
            var armFore = motion.Map["forearm." + side];
            var armHand = motion.Map["hand." + side];
            var goalUpper = armUpper.rotation;
            var goalFore = armFore.rotation;
            var goalHand = armHand.rotation;
            armUpper.rotation = Quaternion.RotateTowards(
                motion.PreviousWorldRotation(armUpper), goalUpper, 900f * dt);
            armFore.rotation = Quaternion.RotateTowards(
                motion.PreviousWorldRotation(armFore), goalFore, 900f * dt);
            armHand.rotation = Quaternion.RotateTowards(
                motion.PreviousWorldRotation(armHand), goalHand, 900f * dt);
        }

        // ======= Lead-foot step =======
        // The lead foot lifts from the rest position sampled at attack
        // entry and steps forward over the wind-up through the release.
        var stepFraction = Ease(0.08f, 0.64f, phase);
        // The lead side is reported as unplanted until phase 0.72.
        motion.UnplantedFoot = phase < 0.72f ? leadSide : null;
        var thigh = motion.Map["thigh." + leadSide];
        var shin = motion.Map["shin." + leadSide];
        var foot = motion.Map["foot." + leadSide];
        // The foot steps 0.55 m forward on an arc that peaks 0.15 m high at mid-step.
        var footGoal = leadFoot + root.forward * (0.55f * stepFraction) +
            root.up * (0.15f * Mathf.Sin(stepFraction * Mathf.PI));
        if (raised || throughOpening)
        {
            // Stop the step short of a wall in raised and through-opening attacks.
            var goalVector = footGoal - leadFoot;
            var goalReach = goalVector.magnitude;
            // Only wall-like hits (|normal.y| < 0.6) that block movement shorten the step, leaving
            // a 0.02 m gap.
            if (goalReach > 1e-3f)
                foreach (var wallHit in Physics.SphereCastAll(leadFoot, 0.34f, goalVector.normalized, goalReach,
                             WorldQueries.Mask, QueryTriggerInteraction.Ignore))
                    if (WallSafety.BlocksMovement(wallHit.collider) &&
                        Mathf.Abs(wallHit.normal.y) < 0.6f)
                        goalReach = Mathf.Min(goalReach, Mathf.Max(0f, wallHit.distance - 0.02f));
            footGoal = leadFoot + goalVector.normalized * goalReach;
        }
        // A floor found more than 0.1 m above the rig is ignored. Otherwise the foot stays at
        // least 0.21 m above it.
        if (GroundSupport.Floor(footGoal, 0.34f, 0.4f, out var footFloor)
            && footFloor.Position.y <= root.position.y + 0.1f)
            footGoal.y = Mathf.Max(footGoal.y, footFloor.Position.y + 0.21f);
        WallSafety.Solve(thigh, shin, foot, footGoal,
            // Pole ahead of the limb.
            thigh.position + root.forward * (raised ? 0.1f : 0.65f) +
            root.right * (-sideSign * (raised ? 0.35f : 0.15f)));
        // Lag-settle the lead leg.
        var footBlend = 1f - Mathf.Exp(-dt / 0.04f);
        thigh.localRotation = Quaternion.Slerp(
            motion.PreviousRotation(thigh), thigh.localRotation, footBlend);
        shin.localRotation = Quaternion.Slerp(
            motion.PreviousRotation(shin), shin.localRotation, footBlend);
    }

    private void SolveArm(string side, Vector3 goal, Vector3 pole, float dt)
    {
        var upper = motion.Map["upper_arm." + side];
        var fore = motion.Map["forearm." + side];
        var hand = motion.Map["hand." + side];
        WallSafety.Solve(upper, fore, hand, goal, pole);
        // Time constant of 0.035 s; at 60 fps the blend is about 0.38 per frame.
        var blend = 1f - Mathf.Exp(-dt / 0.035f);
        upper.localRotation = Quaternion.Slerp(
            motion.PreviousRotation(upper), upper.localRotation, blend);
        fore.localRotation = Quaternion.Slerp(
            motion.PreviousRotation(fore), fore.localRotation, blend);
    }
}
