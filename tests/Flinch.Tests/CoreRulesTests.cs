/*
 * Table-driven checks of pure static rules: spawn chance, lifting, death cleanup, gaze
 * eligibility, breathing, pushing, reversing, ducking, nav surfaces, step audio, vision layers,
 * reach, melee timing and ground motion. Each row pins a case on either side of a threshold, so a
 * changed limit shows up as a failing row.
 */
using Flinch.Core;

namespace Flinch.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// The rows mark the band edges: levels 1–2 take the first chance, 3–5 the second, 6–9 the
    /// third, and 10 and above the fourth.
    /// </summary>
    [Theory]
    [InlineData(1, 0.1f)]
    [InlineData(2, 0.1f)]
    [InlineData(3, 0.2f)]
    [InlineData(5, 0.2f)]
    [InlineData(6, 0.3f)]
    [InlineData(9, 0.3f)]
    [InlineData(10, 0.4f)]
    [InlineData(25, 0.4f)]
    public void SpawnChanceUsesTheLevelsBand(int level, float expected)
        => Assert.Equal(expected, NativeBehaviour.SpawnChance(level, 0.1f, 0.2f, 0.3f, 0.4f));

    /// <summary>
    /// Lifting is allowed once the upgrades reach the minimum, including 0 of 0.
    /// </summary>
    [Theory]
    [InlineData(3, 4, false)]
    [InlineData(4, 4, true)]
    [InlineData(0, 0, true)]
    public void LiftNeedsTheMinimumStrength(int upgrades, int minimum, bool allowed)
        => Assert.Equal(allowed, LiftGate.Allows(upgrades, minimum));

    /// <summary>
    /// With a soul the body goes at 2 s, without one at 10 s; both bounds are inclusive.
    /// </summary>
    [Theory]
    [InlineData(1.9f, true, false)]
    [InlineData(2f, true, true)]
    [InlineData(9.9f, false, false)]
    [InlineData(10f, false, true)]
    public void DeadBodyIsRemovedAfterItsSoulOrATimeout(float since, bool soul, bool removed)
        => Assert.Equal(removed, DeathRules.Cleanup(since, soul));

    [Fact]
    public void OnlyADeadBodyIsHidden()
    {
        Assert.True(DeathRules.HideBody(true));
        Assert.False(DeathRules.HideBody(false));
    }

    /// <summary>
    /// Any one of crouching, crawling or tumbling takes a player out of the gaze.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true)]
    [InlineData(true, false, false, false)]
    [InlineData(false, true, false, false)]
    [InlineData(false, false, true, false)]
    public void OnlyAStandingPlayerHoldsTheGaze(bool crouch, bool crawl, bool tumble, bool eligible)
        => Assert.Equal(eligible, StandingGaze.Eligible(crouch, crawl, tumble));

    [Fact]
    public void OnlyAGrabberProvokes()
    {
        Assert.True(ContactRules.Provokes(true));
        Assert.False(ContactRules.Provokes(false));
    }

    /// <summary>
    /// Nothing breathes unless present. Chase breathes only while moving, Exhausted breathes even
    /// at rest, and Observe and Dead do not breathe at the speeds tested.
    /// </summary>
    [Theory]
    [InlineData(State.Chase, 0f, true, false)]
    [InlineData(State.Chase, 2f, true, true)]
    [InlineData(State.Exhausted, 0f, true, true)]
    [InlineData(State.Observe, 2f, true, false)]
    [InlineData(State.Dead, 2f, true, false)]
    [InlineData(State.Chase, 2f, false, false)]
    public void BreathesWhileMovingOrWinded(State state, float speed, bool present, bool breathing)
        => Assert.Equal(breathing, NativeBehaviour.Breathing(state, speed, present));

    [Fact]
    public void PushReachesThePaceAndNeverPulls()
    {
        // Starting at 1 of a pace of 2 gives 10, starting at rest gives 30, and at the pace it
        // gives 0, so the push never pulls. At 0.5, a third argument of 40 gives less than 4 does.
        Assert.Equal(10f, NativeBehaviour.PushAcceleration(false, 1f, 2f, 0.02f), 3);
        Assert.Equal(30f, NativeBehaviour.PushAcceleration(false, 0f, 2f, 0.02f));
        Assert.Equal(0f, NativeBehaviour.PushAcceleration(false, 2f, 2f, 0.02f));
        Assert.True(NativeBehaviour.PushAcceleration(false, 0.5f, 40f, 0.1f) < NativeBehaviour.PushAcceleration(false, 0.5f, 4f, 0.1f));
    }

    /// <summary>
    /// Reversing needs a negative dot: a blocked turn reverses, and a clear turn reverses only
    /// while ducking.
    /// </summary>
    [Theory]
    [InlineData(-0.5f, false, false, true)]
    [InlineData(-0.5f, true, true, true)]
    [InlineData(-0.5f, true, false, false)]
    [InlineData(0f, false, true, false)]
    public void ReversesOnlyWhenTurningAroundIsBlocked(float dot, bool clear, bool ducking, bool reverse)
        => Assert.Equal(reverse, NativeBehaviour.ReverseThroughNeck(dot, clear, ducking));

    /// <summary>
    /// For a downward normal, a rise of 2.5 leaves weight 0, 2.02 gives half and 1.5 gives full.
    /// With a normal Y of 0, the weight is always 0.
    /// </summary>
    [Theory]
    [InlineData(2.5f, -1f, 0f)]
    [InlineData(2.02f, -1f, 0.5f)]
    [InlineData(1.5f, -1f, 1f)]
    [InlineData(2.02f, 0f, 0f)]
    public void DuckClearsTheHeadUnderACeiling(float rise, float normalY, float weight)
        => Assert.Equal(weight, LocomotionRules.Duck(rise, normalY), 3);

    /// <summary>
    /// A horizontal offset of 0.05 passes without support, 0.4 needs support, and 0.7 fails even
    /// with support.
    /// </summary>
    [Theory]
    [InlineData(0.05f, 0.2f, false, true)]
    [InlineData(0.4f, 0.05f, false, false)]
    [InlineData(0.4f, 0.05f, true, true)]
    [InlineData(0.7f, 0f, true, false)]
    public void NavSurfaceNeedsSupportBeyondTheFeet(float horizontal, float dy, bool supported, bool accepted)
        => Assert.Equal(accepted, LocomotionRules.NavSurface(horizontal, dy, supported));

    [Fact]
    public void ProbeRunsAStrideAheadOfTheStep()
        => Assert.Equal(0.36f, LocomotionRules.Probe(3f, 0.02f), 4);

    [Fact]
    public void QuietStepsAreShorterAndSofter()
    {
        Assert.True(StealthAudio.StepRange(false) < StealthAudio.StepRange(true));
        Assert.True(StealthAudio.StepGain(false) < StealthAudio.StepGain(true));
    }

    /// <summary>
    /// The player bits are masked out: 0b1011 &amp; ~0b0110 = 0b1001.
    /// </summary>
    [Fact]
    public void EnvironmentDropsThePlayerLayers()
        => Assert.Equal(0b1001, VisionLayers.Environment(0b1011, 0b0110));

    /// <summary>
    /// The last three rows each exceed the envelope: too far across, too low, or too high.
    /// </summary>
    [Theory]
    [InlineData(1f, -0.5f, true)]
    [InlineData(1.9f, 0.6f, false)]
    [InlineData(0.5f, -1.4f, false)]
    [InlineData(0.5f, 1.3f, false)]
    public void ReachIsBoundedFromTheShoulder(float horizontal, float vertical, bool allowed)
        => Assert.Equal(allowed, ReachEnvelope.Allows(horizontal, vertical));

    /// <summary>
    /// Active when the span from the previous phase to this one meets the window: 0.3–0.4 and
    /// 0.3–0.6 do, while 0.2–0.3 and 0.6–0.7 do not. UnderAttack never counts.
    /// </summary>
    [Theory]
    [InlineData(State.Attack, 0.2f, 0.3f, false)]
    [InlineData(State.Attack, 0.3f, 0.4f, true)]
    [InlineData(State.Attack, 0.3f, 0.6f, true)]
    [InlineData(State.Attack, 0.6f, 0.7f, false)]
    [InlineData(State.UnderAttack, 0.4f, 0.5f, false)]
    public void MeleeWindowCoversThePhaseSpanSinceLastTick(State state, float previous, float phase, bool active)
        => Assert.Equal(active, MeleeWindow.Active(state, previous, phase));

    [Fact]
    public void GroundMotorStepsTowardTheTargetByGainTimesDt()
    {
        // The step is capped at gain × dt = 1 along the direction to the target: (3,4) has length
        // 5, giving (0.6, 0.8). A target only 0.1 away is reached in one step.
        var capped = GroundMotor.Delta(0, 0, 3, 4, 10, 0.1f);
        Assert.Equal(0.6f, capped.X, 4);
        Assert.Equal(0.8f, capped.Y, 4);
        var reached = GroundMotor.Delta(1, 1, 1.1f, 1, 10, 0.1f);
        Assert.Equal(0.1f, reached.X, 4);
        Assert.Equal(0f, reached.Y, 4);
    }
}
