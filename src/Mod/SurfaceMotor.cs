/*
 * Turns a desired horizontal velocity into rigidbody motion over floors, slopes and stairs, in two
 * calls per step. Plan reads the body pose and fills the public and private fields, then Apply
 * spends them on a Rigidbody. Plan begins with Stop, so a frame where it exits early leaves zero
 * motor velocity and no stair lift, which halts the body at unsupported edges. Apply only reads
 * the plan, so calling it without a fresh Plan repeats the last decisions.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Flinch.Mod
{
    public sealed class SurfaceMotor
    {
        private static readonly float[] SupportProbes = { 0.22f, 0.12f };
        private const float StairSpeed = 2.7f;
        private const float MaxLiftSpeed = 2.65f;
        private const float MaxStairFallSpeed = 3.5f;

        public GroundPoint supportedGround;
        public bool hasGround;
        public float slopeVelocity, stairRise, motorClearance;
        public Vector3 motorVelocity;
        private bool controlledStep;
        /// <summary>
        /// Signed stair slope from the step chain and the stair surface height it reports; both
        /// feed the lift and fall limits in Apply.
        /// </summary>
        private float stairGrade, stairSurface;
        private float stepSpeed;

        public void Stop()
        {
            motorVelocity = Vector3.zero;
            slopeVelocity = stairRise = motorClearance = 0f;
            controlledStep = false;
            stairGrade = 0f;
            stepSpeed = StairSpeed;
        }

        public void Plan(Vector3 body, Quaternion rotation, Vector3 velocity, float duck, float dt)
        {
            Stop();
            hasGround = GroundSupport.BodyFloor(body, rotation, out supportedGround);
            velocity = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // A near-zero horizontal velocity ends planning with everything at rest.
            if (velocity.sqrMagnitude < .001f) return;
            Vector3 dir = velocity.normalized;
            float travel = Flinch.Core.LocomotionRules.Probe(velocity.magnitude, dt);

            bool steps = GroundSupport.StepChain(body, dir, .35f, out GroundPoint stepFloor,
                out _, out stairGrade, out stairSurface);
            if (steps && !hasGround) { hasGround = true; supportedGround = stepFloor; }
            bool supported = steps || GroundSupport.Floor(body + dir * travel, .34f, .5f, out _);
            // When no floor lies at the full travel distance, shorter probes are tried in order
            // before the plan gives up.
            if (!supported) foreach (float probe in SupportProbes) if (supported = GroundSupport.Floor(
                body + dir * probe, .34f, .5f, out _)) break;
            if (!supported) return;

            // Travel counts as backwards when it is more than about 104 degrees from facing (dot
            // below -.25), which turns off the stair-climb boost.
            bool backwards = Vector3.Dot(rotation * Vector3.forward, dir) < -.25f;
            float rise = GroundSupport.NextStepRise(body, dir, backwards, hasGround, supportedGround);
            if (stairGrade > .15f && hasGround && !backwards &&
                GroundSupport.Floor(body + dir * .38f, .34f, .12f, out GroundPoint climbed))
            {
                float measured = climbed.Position.y - body.y;
                if (measured > .025f && measured <= .34f) rise = Mathf.Max(rise, measured);
                // The target height is capped at .16 above current support. For example, a surface
                // at 1.0 with grade .5 gives 1.075, which is kept only if support is at or above
                // .915.
                float potentialRise = Mathf.Min(stairSurface + stairGrade * .15f, supportedGround.Position.y + .16f);
                rise = Mathf.Max(rise, potentialRise - body.y);
            }
            if (rise > 0f && WallSafety.ClearStepPose(body + Vector3.up * (rise + .025f), rotation,
                    duck)) stairRise = rise;
            controlledStep = steps || stairRise > .025f;

            float support = hasGround ? supportedGround.Position.y - body.y : 0f;
            // When no real step was found, support between .005 and .025 above the body is taken
            // as a tiny rise, if the body fits there.
            if (stairRise < .025f && support > .005f && support <= .025f &&
                WallSafety.ClearStepPose(body + Vector3.up * (support + .003f), rotation, duck))
                stairRise = support;
            Vector3 sampled = body + Vector3.up * (stairRise > 0f ? stairRise + .015f : 0f);
            // The wall check starts from the lifted pose, so the riser being climbed is not tested
            // at foot height.
            Vector3 allowed = WallSafety.Move(sampled, rotation, dir * travel, duck);
            motorClearance = Vector3.ProjectOnPlane(allowed - sampled, Vector3.up).magnitude;
            // For example, grade .5 gives 5.2, which is clamped to 3.1, and grade 1 gives 2.6,
            // which is raised to 2.7. Flat ground keeps the 2.7 set by Stop.
            if (Mathf.Abs(stairGrade) > .15f)
                stepSpeed = Mathf.Clamp(2.6f / Mathf.Abs(stairGrade), StairSpeed, 3.1f);
            if (controlledStep)
                velocity = Vector3.ClampMagnitude(velocity, stepSpeed);
            // Speed scales with the share of the probe distance that the wall check allowed: half
            // the travel clear gives half the speed.
            motorVelocity = velocity * Mathf.Clamp01(motorClearance / travel);
            // This is the vertical speed that keeps motion in the surface plane, from n·v = 0
            // solved for vy. It applies only on slopes steeper than about 10 degrees while within
            // .28 of the ground.
            if (hasGround && supportedGround.Normal.y < .985f && body.y - supportedGround.Position.y < .28f)
                slopeVelocity = Mathf.Clamp(-Vector3.Dot(supportedGround.Normal,
                    motorVelocity) / supportedGround.Normal.y, -2.5f, 2.5f);
        }

        public void Apply(Rigidbody rb, Vector3 intent, float acceleration, float duck, float dt)
        {
            Vector3 v = rb.linearVelocity;
            Vector3 target = hasGround ? motorVelocity : Vector3.zero;
            // With no target, the body brakes at a fixed gain of 30.
            float gain = target.sqrMagnitude > .001f ? acceleration : 30f;
            float rise = rb.position.y - supportedGround.Position.y;
            if (hasGround && controlledStep && rise < .52f)
            {
                // Overshooting the stair speed along the intent raises the gain to at least 48 to
                // pull the speed back.
                if (Vector3.Dot(v, intent.normalized) > stepSpeed) gain = Mathf.Max(gain, 48f);
                float supportedFall = -MaxStairFallSpeed;
                if (stairGrade < -.15f && target.sqrMagnitude > .36f)
                {
                    float deviation = Mathf.Clamp(stairSurface - rb.position.y, -.16f, .16f);
                    // For example, grade -.6 at speed 2 gives -1.2; standing .1 above the stair
                    // surface adds -.5, for -1.7 in all. The clamp keeps the result between -3.5
                    // and -.25.
                    supportedFall = Mathf.Clamp(stairGrade * target.magnitude + deviation * 5f, -MaxStairFallSpeed, -.25f);
                }
                if (v.y < supportedFall) rb.linearVelocity = new Vector3(v.x, supportedFall, v.z);
            }
            System.Numerics.Vector2 drive = Flinch.Core.GroundMotor.Delta(v.x, v.z,
                target.x, target.z, gain, dt);
            Vector3 delta = new Vector3(drive.X, 0f, drive.Y);
            if (hasGround && stairRise > .005f && intent.sqrMagnitude > .01f && rise < .28f)
            {
                bool firstGeometryStep = stairRise <= .025f;
                // For example, speed 2 and grade .2 give 2 × .9 = 1.8, which is raised to the
                // minimum of 2.
                float maxLift = Mathf.Clamp(target.magnitude * Mathf.Max(.9f,
                    stairGrade + .45f), 2f, MaxLiftSpeed);
                // At 2.65 and dt .02 the lift is at most .053 per call, so a .2 step is climbed
                // over several calls.
                float lift = Mathf.Min(stairRise + (firstGeometryStep ? .003f : .02f), maxLift * dt);
                Vector3 step = rb.position + Vector3.up * lift;
                if (WallSafety.ClearStepPose(step, rb.rotation, duck))
                {
                    rb.position = step;
                    Vector3 lifted = rb.linearVelocity;
                    // Downward velocity is zeroed after a lift so the body does not keep falling
                    // from the new height.
                    if (lifted.y < 0f) rb.linearVelocity = new Vector3(lifted.x, 0f, lifted.z);
                    if (!firstGeometryStep)
                    {
                        Vector3 before = new Vector3(v.x, 0f, v.z);
                        Vector3 intended = before + delta;
                        float travel = intended.magnitude * dt;
                        if (travel > .0001f && Vector3.Dot(intended, intent) > 0f)
                        {
                            Vector3 stepDirection = intended.normalized;
                            float foot = GroundSupport.StepFootTravel(step, rb.rotation,
                                stepDirection, travel);
                            // The horizontal change is rewritten so that this call's horizontal
                            // speed equals the foot travel StepFootTravel allows, divided by dt.
                            delta = stepDirection * (foot / dt) - before;
                        }
                    }
                }
            }
            else if (hasGround && target.sqrMagnitude > 0.01f &&
                     supportedGround.Normal.y < 0.985f && rise < 0.28f)
                rb.AddForce(Vector3.up * Mathf.Clamp(slopeVelocity - v.y, -.4f, .4f), ForceMode.VelocityChange);
            rb.AddForce(delta, ForceMode.VelocityChange);
        }
    }
}
