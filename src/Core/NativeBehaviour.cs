using System;

namespace Flinch.Core;

// Small rules that keep the body's behaviour in line with the native enemies around it.
public static class NativeBehaviour
{
    /// <summary>
    /// The breathing loop runs while the body is present and moving faster than the 0.035 m/s
    /// the motion treats as moving, or while it is Exhausted. It holds its breath standing still,
    /// frozen in Observe and once dead.
    /// </summary>
    public static bool Breathing(State state, float speed, bool present)
    {
        if (!present || state == State.Dead || state == State.Observe) { return false; }
        return state == State.Exhausted || speed > 0.035f;
    }

    /// <summary>
    /// The acceleration that brings a pushed body to the push pace within this step, never a pull
    /// and at most 30 m/s². The pace is 1.2 m/s (0.8 for a cart); bodies over 8 kg go slower in
    /// proportion to their mass.
    /// </summary>
    public static float PushAcceleration(bool cart, float alongSpeed, float mass, float dt)
    {
        float pace = (cart ? 0.8f : 1.2f) * Math.Min(1f, 8f / Math.Max(mass, 0.001f));
        if (dt <= 0) { return 0; }
        return Math.Min(30f, Math.Max(0f, (pace - alongSpeed) / dt));
    }

    /// <summary>
    /// A path more than about 104° behind the facing (dot below -0.25) is backed along, looking
    /// over the neck, when turning to face it would put the body into a wall or the body is ducking
    /// under a ceiling.
    /// </summary>
    public static bool ReverseThroughNeck(float facingDot, bool clearStepPose, bool ducking)
        => facingDot < -0.25f && (!clearStepPose || ducking);

    /// <summary>
    /// The natural spawn chance of the level's band: levels 1-2, 3-5, 6-9 and 10 on.
    /// </summary>
    public static float SpawnChance(int level, float first, float early, float middle, float late)
        => level <= 2 ? first : level <= 5 ? early : level <= 9 ? middle : late;
}
