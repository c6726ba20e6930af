/*
 * Layers small procedural bone rotations on top of the monster's animated pose: gait sway on
 * pelvis and chest, a lean into turns, a forward tilt when running, a neck bob when standing
 * still, and a short flinch after Hurt. Apply rotates bones relative to their current rotation, so
 * it has to run after the animation has posed them each frame. The turn rate is updated before the
 * state checks, so it stays current even in states that get no sway.
 */
using UnityEngine;
using Core = Flinch.Core;

namespace Flinch.Mod;

public sealed class MotionPolish
{
    private float previousYaw, turn, hurtAt = -100;
    private bool initialized;
    public void Hurt() => hurtAt = Time.time;
    public void Apply(FlinchMotion motion, Transform body, float dt)
    {
        float yaw = body.eulerAngles.y;
        // Turn rate is in degrees per second, clamped to ±120; e.g. 3° of yaw in 0.02 s is 150 and
        // is clamped to 120. On the first call it is 0.
        float turnRate = initialized ? Mathf.Clamp(Mathf.DeltaAngle(previousYaw, yaw) /
            Mathf.Max(dt, .001f), -120, 120) : 0;
        previousYaw = yaw; initialized = true;
        // Frame-rate independent smoothing: at dt 0.02 about 15% of the gap to the new rate is
        // closed per frame.
        turn = Mathf.Lerp(turn, turnRate, 1 - Mathf.Exp(-dt * 8));
        if (motion.State == Core.State.Dead || motion.State == Core.State.Stunned ||
            motion.State == Core.State.Observe || motion.State == Core.State.LookUnder) return;
        if (motion.State == Core.State.UnderAttack) return;
        bool running = motion.State == Core.State.Chase || (motion.State == Core.State.RoamBurst && motion.StateTime >= .55f);
        // Pace is speed divided by 2 m/s and clamped to 0..1, so moving 1 m/s gives 0.5 and the
        // sway grows with speed.
        float pace = Mathf.Clamp01(motion.DistanceMoved / Mathf.Max(dt, .001f) / 2);
        float gait = motion.GaitPhase * Mathf.PI * 2;
        RotateBone(motion, body, "pelvis", Vector3.up, Mathf.Sin(gait) * (running ? 3 : 1.6f) * pace);
        RotateBone(motion, body, "chest", Vector3.forward, -turn * .035f + Mathf.Sin(gait) * (running ? 3 : 1.2f) * pace);
        RotateBone(motion, body, "spine_01", Vector3.right, (running ? 4 : 0) * pace);
        RotateBone(motion, body, "neck", Vector3.right, Mathf.Sin(Time.time * 2.5f) * .8f * (1 - pace));
        // hurt runs from 0 to 1 over 0.28 s; sin(πh)(1−h) peaks near h≈0.36 at about 0.58, tilting
        // the chest by roughly −4.6°.
        float hurt = Mathf.Clamp01((Time.time - hurtAt) / .28f);
        if (hurt < 1)
        {
            float flinch = Mathf.Sin(hurt * Mathf.PI) * (1 - hurt);
            RotateBone(motion, body, "chest", Vector3.right, -8 * flinch); RotateBone(motion, body, "neck", Vector3.right, 4 * flinch);
        }
    }
    private static void RotateBone(FlinchMotion motion, Transform body, string name, Vector3 axis, float degrees)
    {
        // Bones missing from the map are skipped; the body-space axis is turned into world space
        // and the extra rotation is applied on top of the bone's current world rotation.
        if (motion.Map.TryGetValue(name, out var bone))
            bone.rotation = Quaternion.AngleAxis(degrees, body.TransformDirection(axis)) * bone.rotation;
    }
}
