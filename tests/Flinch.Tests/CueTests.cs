/*
 * Drives AudioCues and EncounterCue one Tick at a time and checks on which frames each fires:
 * detect and lost voices, idle lines, footsteps and the encounter cue. Helpers turn per-frame
 * sight, patrol and busy flags into lists of frame indexes, so each rule becomes a comparison of
 * frame numbers. Both cue types must ignore a zero, negative or non-finite frame time.
 */
using System.Collections.Generic;
using System.Linq;
using Flinch.Core;

namespace Flinch.Tests;

public class AudioCuesTests
{
    // Runs one-second frames; a frame is seen when see(i) is true. Returns the voice of each frame.
    private static List<VoiceCue> Voices(AudioCues cues, int frames, System.Func<int, bool> see,
        bool patrol = false, System.Func<int, bool> busy = null)
    {
        var voices = new List<VoiceCue>();
        for (int i = 0; i < frames; i++)
        {
            // The gait-phase argument is always 0 here, so no steps arise. Distance is 1 only
            // while patrolling, which is what lets the idle time build up.
            voices.Add(cues.Tick(1, see(i), patrol, false, 0, busy?.Invoke(i) ?? false, patrol ? 1 : 0).Voice);
        }
        return voices;
    }

    private static int[] Frames(List<VoiceCue> voices, VoiceCue cue)
        => voices.Select((v, i) => (v, i)).Where(x => x.v == cue).Select(x => x.i).ToArray();

    [Fact]
    public void DetectFiresWhenSightBeginsAtMostOncePer8Seconds()
    {
        // In view on frames 0-1, 4 and 9.
        var voices = Voices(new AudioCues(), 10, i => i <= 1 || i == 4 || i == 9);
        // Frame 0 starts a sighting; the start at 4 comes within 8 s of it and is dropped, while 9
        // is far enough after.
        Assert.Equal(new[] { 0, 9 }, Frames(voices, VoiceCue.Detect));
    }

    [Fact]
    public void LostFollowsAfterAbsenceAndAMutedLostStillForgetsTheSighting()
    {
        // Seen on frames 0, 3 and 20: lost on 2; muted on 5 and never later; lost again on 22.
        var voices = Voices(new AudioCues(), 24, i => i == 0 || i == 3 || i == 20);
        Assert.Equal(new[] { 2, 22 }, Frames(voices, VoiceCue.Lost));
    }

    [Theory]
    [InlineData(0, 44)]
    [InlineData(30, 44)]
    [InlineData(100, 99)]
    public void TheFirstIdleLineNeeds45SecondsOfPatrolMovementOrALaterDelay(float delay, int frame)
    {
        var cues = new AudioCues();
        cues.DelayIdle(delay);
        var voices = Voices(cues, 110, i => false, patrol: true);
        // With no delay, or one of 30, the first idle line comes on frame 44, after 45 one-second
        // frames. A delay of 100 moves it to frame 99.
        Assert.Equal(frame, Frames(voices, VoiceCue.Idle).First());
    }

    [Fact]
    public void IdleRepeatsEvery60SecondsButWaitsForABusyVoice()
    {
        var voices = Voices(new AudioCues(), 110, i => false, patrol: true, busy: i => i is >= 100 and < 106);
        // The second line falls due 60 s after 44, at 104, but busy frames 100 to 105 hold it
        // until 106.
        Assert.Equal(new[] { 44, 106 }, Frames(voices, VoiceCue.Idle));
    }

    [Fact]
    public void IdleWaitsWhileNotPatrolling()
    {
        var voices = Voices(new AudioCues(), 100, i => false);
        Assert.DoesNotContain(VoiceCue.Idle, voices);
    }

    [Fact]
    public void ADetectPushesTheIdleLineBackTo35Seconds()
    {
        var voices = Voices(new AudioCues(), 100, i => i >= 40, patrol: true);
        Assert.Equal(new[] { 40 }, Frames(voices, VoiceCue.Detect));
        // The detect on frame 40 pushes the first idle to 40 + 35 = 75.
        Assert.Equal(75, Frames(voices, VoiceCue.Idle).First());
    }

    // Gait phases per frame; a negative phase is a frame standing still. 'x' marks a step.
    [Theory]
    [InlineData(0.1f, 1f, new[] { 0.2f, 0.4f, 0.6f, 0.8f, 0.1f }, "..x.x")]
    [InlineData(0.05f, 1f, new[] { 0.2f, 0.6f, 0.2f, 0.6f, 0.2f }, ".x..x")]
    [InlineData(0.1f, 1f, new[] { 0.2f, -1f, 0.6f, 0.2f }, "...x")]
    [InlineData(0.1f, 0f, new[] { 0.2f, 0.6f, 0.2f }, "...")]
    public void StepsFallOnGaitHalvesWhileMovingAtLeast012SecondsApart(float dt, float distance, float[] gaits, string steps)
    {
        var cues = new AudioCues();
        // A step is heard when the gait passes 0.5 or wraps past 1, but only while moving and at
        // least 0.12 s after the last step. In the second row, 0.2 → 0.6 steps at 0.05 s, the wrap
        // 0.05 s later is too soon, and the wrap at 0.2 s, 0.15 s after the step, counts. A
        // standing frame, or a distance of 0, yields no steps.
        string heard = string.Concat(gaits.Select(g => cues.Tick(dt, false, false, g >= 0, g, false, distance).Step ? 'x' : '.'));
        Assert.Equal(steps, heard);
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(-1f)]
    [InlineData(float.NaN)]
    [InlineData(float.PositiveInfinity)]
    public void ABadFrameTimeEmitsNothingAndChangesNothing(float dt)
    {
        var cues = new AudioCues();
        // A bad frame time yields the default decision and changes no state, so the next good tick
        // still raises Detect.
        Assert.Equal(default(AudioDecision), cues.Tick(dt, true, true, true, 0.7f, false, 1));
        Assert.Equal(VoiceCue.Detect, cues.Tick(0.1f, true, false, false, 0, false, 0).Voice);
    }
}

public class EncounterCueTests
{
    // Segments in ticks of 1/32 s: positive ones in view, negative ones hidden. Returns the number of cues.
    [Theory]
    [InlineData(new[] { 3 }, 0)]
    [InlineData(new[] { 4, 20 }, 1)]
    [InlineData(new[] { 3, -1, 3 }, 0)]
    [InlineData(new[] { 4, -960, 4 }, 2)]
    [InlineData(new[] { 4, -320, 4 }, 1)]
    [InlineData(new[] { 4, 960, -128, 4 }, 1)]
    [InlineData(new[] { 4, 960, -160, 4 }, 2)]
    public void ItFiresAfterSteadyViewAndRearmsAfter5HiddenSecondsOnceCooledDown(int[] segments, int cues)
    {
        var cue = new EncounterCue();
        int fired = 0;
        foreach (int segment in segments)
        {
            // At 1/32 s per tick, 4 ticks (0.125 s) of view fire the cue and 3 do not. A hidden
            // spell of 160 ticks (5 s) re-arms it and 128 does not. 320 hidden ticks right after a
            // fire are not enough, since the cooldown has not passed yet.
            for (int i = 0; i < System.Math.Abs(segment); i++) { fired += cue.Tick(segment > 0, 1 / 32f) ? 1 : 0; }
        }
        Assert.Equal(cues, fired);
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(float.NaN)]
    [InlineData(float.PositiveInfinity)]
    public void ABadFrameTimeNeverFires(float dt) => Assert.False(new EncounterCue().Tick(true, dt));
}
