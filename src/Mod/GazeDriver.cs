using UnityEngine;
using System.Linq;
using Flinch.Core;

namespace Flinch.Mod;

/// Head and eye tracking. Without a target the gaze relaxes to the body's forward; with
/// one the head turns part of the way and each eye bone aims at it independently,
/// eased on every tick.
public sealed class GazeDriver
{
    private readonly FlinchMotion motion;
    private readonly Transform frame;
    private readonly Quaternion[] rest = new Quaternion[2];
    private readonly Quaternion[] smoothed = new Quaternion[2];
    private bool initialized;
    private float yaw, pitch;
    private float yawVelocity, pitchVelocity;

    /// <summary>
    /// Single throws unless the model has exactly one bone named for each eye.
    /// </summary>
    public GazeDriver(FlinchMotion motion, Transform body)
    {
        this.motion = motion;
        frame = body;
        for (var i = 0; i < 2; i++)
            rest[i] = RuntimeAssets.ReadQuaternion(RuntimeAssets.Model.Bones.Single(
                b => b.Name == "eye." + (i == 0 ? "L" : "R")).Rest, 3);
    }

    public void Update(bool hasTarget, Vector3 target, float dt, float headWeight = 1f)
    {
        // A dead actor's head and eye bones are left untouched.
        if (motion.State == State.Dead) return;
        var head = motion.Map["head"];

        // Head: turns up to 40° toward the target; its pitch covers part of what the
        // eyes' current elevation leaves over.
        var inBody = hasTarget
            ? frame.InverseTransformDirection(target - head.position)
            : Vector3.forward;
        // Head yaw is 60% of the target bearing, clamped to ±40°. A target 50° to the right gives
        // 30°.
        var desiredYaw = hasTarget
            ? Mathf.Clamp(Mathf.Atan2(inBody.x, inBody.z) * Mathf.Rad2Deg * 0.6f,
                -40f, 40f)
            : 0f;
        var eyeWorld = Vector3.zero;
        for (var i = 0; i < 2; i++)
        {
            var name = "eye." + (i == 0 ? "L" : "R");
            eyeWorld += motion.Map[name].parent.rotation * rest[i] * RuntimeAssets.EyeAxes[name];
        }

        var eyeBody = frame.InverseTransformDirection(eyeWorld.normalized);
        var eyePitch = Mathf.Atan2(eyeBody.y, new Vector2(eyeBody.x, eyeBody.z).magnitude) * Mathf.Rad2Deg;
        var targetPitch = Mathf.Atan2(inBody.y, new Vector2(inBody.x, inBody.z).magnitude) * Mathf.Rad2Deg;
        // Pitch is 35% of the gap between target and eye elevation, clamped to -18°..22°. A 30°
        // gap gives 10.5°.
        var desiredPitch = hasTarget
            ? Mathf.Clamp((targetPitch - eyePitch) * 0.35f,
                -18f, 22f)
            : 0f;
        yaw = Mathf.SmoothDamp(yaw, desiredYaw, ref yawVelocity, 0.17f, 145f, dt);
        pitch = Mathf.SmoothDamp(pitch, desiredPitch, ref pitchVelocity,
            0.17f, 90f, dt);

        // In Observe the head keeps its pose but the eyes still track.
        if (motion.State != State.Observe)
            head.rotation = Quaternion.AngleAxis(yaw * headWeight, frame.up) *
                            Quaternion.AngleAxis(-pitch * headWeight, frame.right) * head.rotation;

        // Each eye starts from its rest orientation under the current head and turns
        // toward the target by at most 24° in each direction; the result is rate-capped
        // and eased exponentially so pursuit never snaps.
        for (var i = 0; i < 2; i++)
        {
            var name = "eye." + (i == 0 ? "L" : "R");
            var bone = motion.Map[name];
            var axis = RuntimeAssets.EyeAxes[name];
            var observed = bone.parent.rotation * rest[i];
            var forward = observed * axis;
            var desired = observed;
            if (hasTarget)
            {
                var fromEye = (target - bone.position).normalized;
                var frameRotation = Quaternion.LookRotation(forward, frame.up);
                var local = Quaternion.Inverse(frameRotation) * fromEye;
                var eyeYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) *
                    Mathf.Rad2Deg, -24f, 24f);
                var eyeUp = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) *
                    Mathf.Rad2Deg, -24f, 24f);
                var aimed = frameRotation * Quaternion.Euler(-eyeUp, eyeYaw, 0) * Vector3.forward;
                desired = Quaternion.FromToRotation(forward, aimed) * observed;
            }

            // The first tick seeds the smoothed pose from the rest pose, so the eyes do not ease
            // in from identity.
            if (!initialized) smoothed[i] = observed;
            // Turning is capped at 300°/s. At dt = 1/60 the blend factor is 1 - e^-0.4, about
            // 0.33.
            smoothed[i] = Quaternion.Slerp(smoothed[i],
                Quaternion.RotateTowards(smoothed[i], desired, 300f * dt),
                1f - Mathf.Exp(-dt * 24f));
            bone.rotation = smoothed[i];
        }
        // Set only after both eyes have been seeded.
        initialized = true;
    }
}
