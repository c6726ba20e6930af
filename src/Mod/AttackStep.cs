using UnityEngine;

namespace Flinch.Mod
{
    /// <summary>
    /// The body's step into an attack, as a horizontal velocity. Each new attack sequence plans a
    /// lunge toward the target that closes to striking distance, at most 0.45 m, spread over the
    /// wind-up to the impact (phase 0.06 to 0.46). Later phases plan no motion, and the step never
    /// carries the body closer to the target than striking distance.
    /// </summary>
    public sealed class AttackStep
    {
        /// <summary>Flat distance from the body to the strike point at which the step stops.</summary>
        private const float Reach = .85f;
        private const float MaxLunge = .45f;
        private const float MaxSpeed = 3.5f;
        /// <summary>The velocity closes the gap to the planned point over 0.1 s.</summary>
        private const float Lead = .1f;
        /// <summary>The target is re-aimed until phase 0.32, when the strike locks it.</summary>
        private const float LockPhase = .32f;

        private int sequence = int.MinValue;
        private Vector3 direction, last;
        private float distance, moved, carried;

        public Vector3 Plan(Vector3 body, Quaternion rotation, Vector3 target, float phase,
            int sequence, float dt, Vector3 currentVelocity)
        {
            Vector3 toTarget = Vector3.ProjectOnPlane(target - body, Vector3.up);
            if (sequence != this.sequence)
            {
                this.sequence = sequence;
                direction = toTarget.sqrMagnitude > .0001f ? toTarget.normalized
                    : Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up).normalized;
                distance = Mathf.Clamp(toTarget.magnitude - Reach, 0f, MaxLunge);
                // Speed already carried toward the target at the start fades out over the
                // wind-up instead of stopping dead.
                carried = Mathf.Max(0f, Vector3.Dot(Vector3.ProjectOnPlane(currentVelocity, Vector3.up), direction));
                moved = 0f;
                last = body;
            }
            if (phase < LockPhase && toTarget.sqrMagnitude > .0001f)
                direction = toTarget.normalized;
            moved += Mathf.Max(0f, Vector3.Dot(Vector3.ProjectOnPlane(body - last, Vector3.up), direction));
            last = body;
            if (dt <= 0f)
                return Vector3.zero;

            float planned = distance * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.06f, .46f, phase));
            float speed = Mathf.Max(0f, planned - moved) / Lead;
            speed = Mathf.Max(speed, carried * (1f - Mathf.InverseLerp(0f, .3f, phase)));
            // The lunge follows the facing: a body still turning toward the target steps less.
            speed *= Mathf.Clamp01(Vector3.Dot(rotation * Vector3.forward, direction));
            // Never past the plan's end within this step, nor inside striking distance.
            float room = Mathf.Min(distance - moved, Vector3.Dot(toTarget, direction) - Reach);
            speed = Mathf.Min(speed, MaxSpeed, Mathf.Max(0f, room) / dt);
            return direction * speed;
        }
    }
}
