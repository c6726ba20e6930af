using System;

namespace Flinch.Core;

public readonly struct AudioDecision
{
    public readonly VoiceCue Voice;
    public readonly bool Step;
    public AudioDecision(VoiceCue voice, bool step) { Voice = voice; Step = step; }
}

// Decides which one-shot cues the presented body should emit this frame.
public sealed class AudioCues
{
    /// <summary>
    /// The first idle line needs 45 seconds of patrol movement.
    /// </summary>
    private float idleClock = 45, noticeCooldown, lostCooldown, stepCooldown;
    private bool seen, hadTarget, gaitSeeded;
    private int half;
    private float absent;
    /// <summary>
    /// This can only push the idle line later, never bring it sooner.
    /// </summary>
    public void DelayIdle(float seconds) => idleClock = Math.Max(idleClock, seconds);

    // patrol: the body is walking its own route
    // gait: the mesh's walk phase, 0..1
    public AudioDecision Tick(float dt, bool visible, bool patrol, bool locomotion,
        float gait, bool voiceBusy, float distance)
    {
        // A bad dt emits nothing and advances no timer.
        if (dt <= 0 || float.IsNaN(dt) || float.IsInfinity(dt)) { return default; }
        noticeCooldown = Math.Max(0, noticeCooldown - dt);
        stepCooldown = Math.Max(0, stepCooldown - dt);
        lostCooldown = Math.Max(0, lostCooldown - dt);

        var voice = VoiceCue.None;
        if (visible)
        {
            // Detect fires only on the frame visibility begins, at most once per 8 seconds.
            if (!seen && noticeCooldown <= 0) { voice = VoiceCue.Detect; noticeCooldown = 8; }
            hadTarget = true; absent = 0;
        }
        else
        {
            absent += dt;
            // Lost needs 1.1 seconds of continuous absence after a sighting. The sighting is
            // forgotten even when the cooldown mutes the line.
            if (hadTarget && absent >= 1.1f) { hadTarget = false; if (lostCooldown <= 0) { voice = VoiceCue.Lost; lostCooldown = 8; } }
        }
        seen = visible;

        if (patrol && distance > 0.001f) { idleClock -= dt; }
        // Any detect or lost line pushes the idle line back to 35 seconds.
        if (voice != VoiceCue.None) { idleClock = 35; }
        else if (idleClock <= 0 && !voiceBusy) { voice = VoiceCue.Idle; idleClock = 60; }

        // Phase 0.49 maps to half 0 and 0.51 to half 1, so a full walk cycle yields two steps.
        int currentHalf = (int)Math.Floor(gait * 2);
        bool step = false;
        // nothing is heard moving while the body stands still, and the first frame of a
        // walk has no previous phase to compare, so neither of them is its own sound
        if (locomotion)
        {
            step = gaitSeeded && currentHalf != half && distance > 0.001f && stepCooldown <= 0;
            half = currentHalf; gaitSeeded = true;
        }
        else { gaitSeeded = false; }
        // Steps are at least 0.12 seconds apart, however fast the gait phase turns.
        if (step) { stepCooldown = 0.12f; }
        return new AudioDecision(voice, step);
    }
}
