/*
 * Lowers the player's torso and head colliders and bends the skeleton to duck under low overhangs.
 * Plan probes the ceiling, turns clearance into a target weight, briefly holds recent demand,
 * eases Weight toward it and resizes the colliders. Pose smooths Weight again, offsets pelvis,
 * spine and neck, then nudges the pelvis so the head reaches the blended height.
 */
using UnityEngine;
using Flinch.Core;

namespace Flinch.Mod;
public sealed class DuckController
{
    /// <summary>
    /// Blend from standing (0) to low (1), used as the lerp factor, which Lerp clamps to 0..1.
    /// </summary>
    public float Weight;
    readonly Transform body;
    readonly CapsuleCollider torso;
    readonly CapsuleCollider head;
    readonly Vector3 headOffset;
    /// <summary>
    /// keepLowUntil holds the seconds left to keep heldWeight as a floor for the target.
    /// </summary>
    float keepLowUntil, heldWeight;
    float poseWeight, poseVelocity;
    static readonly Vector3 TorsoBase = new(0, .995f, -.3f), TorsoLow = new(0, .66f, -.2f);
    static readonly Vector3 HeadBase = new(0, 2.02f, .24f), HeadLow = new(0, 1.32f, .5f);
    public DuckController(Transform body, FlinchMotion motion)
    {
        // Find returns null without children named Torso and Head, and the GetComponent call then
        // throws.
        this.body = body; torso = body.Find("Torso").GetComponent<CapsuleCollider>(); head = body.Find("Head").GetComponent<CapsuleCollider>();
        // Stores the standing head center in head-bone space so Pose can track it as the bones
        // move.
        headOffset = motion.Map["head"].InverseTransformPoint(body.TransformPoint(HeadBase));
    }
    public void Plan(Vector3 direction, float dt)
    {
        keepLowUntil = Mathf.Max(0, keepLowUntil - dt);
        // Probes the movement direction plus backward and forward along the facing.
        float raw = Mathf.Max(RequiredAt(body.position, direction),
            RequiredAt(body.position, -body.forward * .65f), RequiredAt(body.position, body.forward * .65f));
        // Raw 0.6 holds the target at 0.6 for 0.25 s even if later probes find nothing.
        if (raw > .01f) { heldWeight = raw; keepLowUntil = .25f; }
        float target = keepLowUntil > 0 ? Mathf.Max(raw, heldWeight) : raw;
        // Rises at 3/s and falls at 2/s, so 0 to 1 takes about 0.33 s and back about 0.5 s.
        Weight = Mathf.MoveTowards(Weight, target, dt * (target > Weight ? 3 : 2));
        ApplyColliders();
    }
    public static float RequiredAt(Vector3 position, Vector3 direction)
    {
        float required = 0;
        foreach (float forward in new[] { 0f, 0.55f })
        {
            var probe = position + direction.normalized * forward;
            // Raises the probe to a higher floor, never below the body, so clearance is measured
            // from a step.
            if (GroundSupport.Floor(probe, 0.34f, 0.5f, out var g)) probe.y = Mathf.Max(position.y, g.Position.y);
            foreach (var hit in Physics.SphereCastAll(probe + Vector3.up * .65f, .3f, Vector3.up, 1.5f,
                                                      WorldQueries.Mask, QueryTriggerInteraction.Ignore))
            {
                // Hits under 1.7 above the probe are obstacles to walk around, not a ceiling.
                if (WorldQueries.Self(hit.collider) || WorldQueries.PlayerOwner(hit.collider) ||
                    !WallSafety.BlocksMovement(hit.collider) || hit.point.y < probe.y + 1.7f) continue;
                required = Mathf.Max(required, Flinch.Core.LocomotionRules.Duck(hit.point.y - probe.y, hit.normal.y));
            }
        }
        return required;
    }
    /// <summary>
    /// Only sets the hold; Weight changes on the next Plan.
    /// </summary>
    public void Request() { float raw = RequiredAt(body.position, body.forward); if (raw > .01f) { heldWeight = raw; keepLowUntil = .35f; } }
    public void ApplyColliders()
    {
        // Weight 0.5 gives torso height 1.595.
        torso.center = Vector3.Lerp(TorsoBase, TorsoLow, Weight); torso.height = Mathf.Lerp(1.92f, 1.27f, Weight);
        head.center = Vector3.Lerp(HeadBase, HeadLow, Weight);
    }
    public void Pose(FlinchMotion motion, float dt = -1f)   // -1 = фактический интервал кадра
    {
        if (dt < 0) dt = Time.deltaTime;
        poseWeight = Mathf.SmoothDamp(poseWeight, Weight, ref poseVelocity, .07f, 5, dt);
        if (poseWeight < .001f) return;
        if (motion.Map.TryGetValue("pelvis", out var pelvis)) pelvis.position -= Vector3.up * (.4f * poseWeight);
        if (motion.Map.TryGetValue("spine_01", out var spine)) spine.rotation = Quaternion.AngleAxis(38 * poseWeight, body.right) * spine.rotation;
        if (motion.Map.TryGetValue("neck", out var neck)) neck.rotation = Quaternion.AngleAxis(-12 * poseWeight, body.right) * neck.rotation;
        if (pelvis)
        {
            float current = body.InverseTransformPoint(motion.Map["head"].TransformPoint(headOffset)).y;
            float target = Mathf.Lerp(HeadBase.y, HeadLow.y, poseWeight);
            // Weight 1, head at 1.5: the target 1.32 moves the pelvis 0.18 down; the clamp allows
            // at most 0.35 down or 0.15 up.
            pelvis.position += Vector3.up * Mathf.Clamp(target - current, -.35f, .15f) * poseWeight;
        }
    }
}
