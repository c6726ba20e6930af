/*
 * Drives the FlinchBrain state machine alone, with no game objects, by feeding it perception
 * values in fixed time steps and reading back its state, rage cause, speed and damage pulses.
 * Every test builds a fresh brain from the same settings, so no state carries between tests. The
 * Run helper and the NeglectRage setup let each test reach a known point (calm, neglect rage or
 * forced pursuit) before checking how damage, cover results, hiding or death change it. Timings
 * are counted in whole 0.25 s ticks, so the asserted seconds are exact multiples of Dt.
 */
using System.Collections.Generic;
using Flinch.Core;

namespace Flinch.Tests;

// The brain under the settings the plugin gives it in single player with its config defaults.
public class FlinchBrainTests
{
    /// <summary>
    /// Every tick in these tests is a quarter second, an exact binary fraction, so repeated
    /// addition in Run never drifts and the tick counts below are exact.
    /// </summary>
    private const float Dt = 0.25f;
    /// <summary>
    /// Seen only puts one body in view; Stared also marks it as watched. The tests show that only
    /// the watched input holds the brain still and drains its alarm.
    /// </summary>
    private static readonly Perception Seen = new(visible: 1), Stared = new(visible: 1, watched: true);

    /// <summary>
    /// AttackSeconds, ImpactSeconds and AttackCooldown are divided by 1.75, giving about 0.629 s,
    /// 0.263 s and 1.143 s. The impact therefore falls well inside the swing, and the cooldown
    /// outlasts it.
    /// </summary>
    private static FlinchBrain Brain() => new(new Settings
    {
        StatueRules = true, SingleplayerRules = true, SingleNeglectSeconds = 4, SingleRageMultiplier = 2.4f,
        RageSeconds = 10, ExhaustedSeconds = 3.5f, RearmSeconds = 10, CalmDamage = 15, RageDamage = 35,
        AttackSeconds = 1.1f / 1.75f, ImpactSeconds = 0.46f / 1.75f, AttackCooldown = 2.0f / 1.75f,
        LowWindupSeconds = 0.20f, LowAttackSeconds = 1.25f, LowImpactSeconds = 0.28f
    });

    private static void Run(FlinchBrain brain, float seconds, Perception input)
    {
        // Ticks while t < seconds, so 4 gives 16 ticks and 3.75 gives 15. A length that is not a
        // multiple of Dt rounds up to the next whole tick.
        for (float t = 0; t < seconds; t += Dt) { brain.Tick(Dt, input); }
    }

    // One sighting, then nobody in view until the neglect rage starts.
    private static FlinchBrain NeglectRage()
    {
        var brain = Brain();
        // This single watched tick is the encounter. Without one, the brain patrols and never
        // rages (see the test below).
        brain.Tick(Dt, Stared);
        // 16 empty ticks make exactly SingleNeglectSeconds (4) without attention, which is the
        // tick on which the rage starts.
        Run(brain, 4, default);
        return brain;
    }

    [Fact]
    public void AWatchedBodyObservesStandingStill()
    {
        var brain = Brain();
        Run(brain, 10, Stared);
        Assert.Equal(State.Observe, brain.State);
        Assert.Equal(0, brain.SpeedFraction);
        Assert.False(brain.Enraged);
    }

    [Fact]
    public void WithoutAnEncounterItPatrolsAndNeverRages()
    {
        var brain = Brain();
        Run(brain, 30, default);
        Assert.Equal(State.Patrol, brain.State);
        Assert.False(brain.Enraged);
    }

    [Fact]
    public void UnwatchedAfterAnEncounterItRagesWhenTheNeglectSecondsPass()
    {
        var brain = Brain();
        brain.Tick(Dt, Stared);
        // 15 ticks give 3.75 s, one tick short of the 4-second neglect limit, so the brain is
        // still scanning.
        Run(brain, 3.75f, default);
        Assert.Equal(State.Scan, brain.State);
        Assert.False(brain.Enraged);
        brain.Tick(Dt, default);
        Assert.Equal(State.RageTransition, brain.State);
        Assert.Equal(RageCause.Neglect, brain.Cause);
    }

    [Fact]
    public void AStareEndsAnOrdinaryRageOnceTheAlarmDrains()
    {
        var brain = NeglectRage();
        // The full 4-second alarm drains at 2 per second.
        Run(brain, 1.75f, Stared);
        // After 7 stared ticks, 3.5 of the 4 seconds have drained and 0.5 s remains, so the rage
        // still holds.
        Assert.Equal(State.Observe, brain.State);
        Assert.True(brain.Enraged);
        // The eighth tick drains the last 0.5 s, and the rage ends while the brain goes on
        // observing.
        brain.Tick(Dt, Stared);
        Assert.Equal(State.Observe, brain.State);
        Assert.False(brain.Enraged);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RealDamageMakesAForcedPursuitThatAStareNoLongerStops(bool alreadyEnraged)
    {
        var brain = alreadyEnraged ? NeglectRage() : Brain();
        brain.ReceiveDamage();
        // 80 stared ticks, twice RageSeconds, still leave a damage-caused chase, so the ordinary
        // stare-and-drain ending does not apply.
        Run(brain, 20, Stared);
        Assert.Equal(State.Chase, brain.State);
        Assert.Equal(RageCause.Damage, brain.Cause);
        // Chase speed equals SingleRageMultiplier, 2.4.
        Assert.Equal(2.4f, brain.SpeedFraction);
    }

    [Fact]
    public void ASwingInReachLandsOneRageHitAtTheImpactTime()
    {
        var brain = Brain();
        brain.ReceiveDamage();
        // Two ticks of sight after the damage put it into pursuit before the target comes into
        // reach.
        Run(brain, 0.5f, Seen);
        var reach = new Perception(visible: 1, reach: true);
        brain.Tick(Dt, reach);
        Assert.Equal(State.Attack, brain.State);
        var hits = new List<(int, int)>();
        for (int i = 1; i <= 20; i++)
        {
            brain.Tick(0.05f, reach);
            // DamagePulse is nonzero only on the tick the impact lands: at 0.05 s per tick, tick 5
            // reaches 0.25 s and tick 6 reaches 0.30 s, the first past 0.263 s.
            if (brain.DamagePulse != 0) { hits.Add((i, brain.DamagePulse)); }
        }
        // Impact at 0.46 / 1.75 = 0.263 s is the sixth 0.05 s tick; the cooldown then holds the next swing.
        Assert.Equal(new[] { (6, 35) }, hits);
        Assert.Equal(State.Chase, brain.State);
    }

    [Theory]
    [InlineData(new[] { false, false, false }, State.Retreat)]
    [InlineData(new[] { false, false, true, false, false }, State.RageTransition)]
    public void ThreeFailedCoverResultsInARowGiveRetreat(bool[] results, State expected)
    {
        var brain = Brain();
        brain.ReceiveDamage();
        // Only consecutive failures count. In the second case the success resets the run, so the
        // two failures after it leave the rage going.
        foreach (bool success in results) { brain.CoverResult(success); }
        Assert.Equal(expected, brain.State);
        Assert.Equal(expected != State.Retreat, brain.Enraged);
    }

    [Fact]
    public void ARetreatIgnoresThePlayerAndRageStaysBlockedFor18Seconds()
    {
        var brain = Brain();
        brain.ReceiveDamage();
        for (int i = 0; i < 3; i++) { brain.CoverResult(false); }
        // 39 ticks, 9.75 s, into the retreat it still ignores a visible player.
        Run(brain, 9.75f, Seen);
        Assert.Equal(State.Retreat, brain.State);
        // 32 more ticks bring the total to 17.75 s: the retreat has ended in a scan, but rage is
        // still blocked.
        Run(brain, 8, Seen);
        Assert.Equal(State.Scan, brain.State);
        Assert.False(brain.Enraged);
        // The tick that reaches 18 s starts a rage. Seen is not watched, so its cause is neglect.
        brain.Tick(Dt, Seen);
        Assert.Equal(RageCause.Neglect, brain.Cause);
    }

    [Theory]
    [InlineData(false, State.Retreat)]
    [InlineData(true, State.Chase)]
    public void HidingUnseenEndsTheHuntUnlessTheChaseWasCommitted(bool running, State expected)
    {
        var brain = Brain();
        brain.ReceiveDamage();
        // runningChase marks the chase as committed. Only that flag decides whether hiding unseen
        // ends the hunt.
        Run(brain, 0.5f, new Perception(visible: 1, runningChase: running));
        brain.Tick(Dt, new Perception(hidden: true));
        Assert.Equal(expected, brain.State);
    }

    [Fact]
    public void TheDeathInputGivesDeadForGood()
    {
        var brain = Brain();
        brain.ReceiveDamage();
        brain.Tick(Dt, new Perception(visible: 1, dead: true));
        Assert.Equal(State.Dead, brain.State);
        Assert.False(brain.Enraged);
        // After death, damage, provocation and five seconds in view all leave the state Dead and
        // calm.
        brain.ReceiveDamage();
        brain.ReceiveProvocation();
        Run(brain, 5, Seen);
        Assert.Equal(State.Dead, brain.State);
        Assert.False(brain.Enraged);
    }
}
