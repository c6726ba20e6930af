/*
 * Drives small timing state machines by repeated Tick or Advance calls with a frame time: a
 * roaming clock, an obstruction clock, a stride phase, a rear-surprise timer and a one-time soul
 * price. Each test counts ticks or sums frame times so that a threshold falls between two calls.
 */
using Flinch.Core;

namespace Flinch.Tests;

public class CoreClocksTests
{
    [Fact]
    public void RoamWaitsItsIdleTimeThenAsksForAPoint()
    {
        var clock = new RoamClock();
        clock.Idle(1f);
        // The wait adds up across ticks, 0.5 + 0.6 = 1.1, which passes the 1-second idle. Even so,
        // a tick whose fifth argument is true returns false; the next clear tick returns true.
        Assert.False(clock.Tick(0.5f, 0, 0, false, false, 2));
        Assert.False(clock.Tick(0.6f, 0, 0, false, true, 2));
        Assert.True(clock.Tick(0.6f, 0, 0, false, false, 2));
    }

    [Fact]
    public void RoamPointEndsOnArrivalWithTheReplacementWait()
    {
        var clock = new RoamClock();
        clock.Select();
        Assert.False(clock.Tick(0.1f, 5, 0, false, false, 4));
        Assert.True(clock.Selected);
        // A second argument of 5 keeps the point selected and 1.5 ends it. The last argument, 4,
        // then becomes the wait: 0.1 + 3.9 = 4.0 is not enough, and another 0.2 is.
        Assert.False(clock.Tick(0.1f, 1.5f, 0, false, false, 4));
        Assert.False(clock.Selected);
        Assert.False(clock.Tick(3.9f, 1.5f, 0, false, false, 4));
        Assert.True(clock.Tick(0.2f, 1.5f, 0, false, false, 4));
    }

    [Fact]
    public void RoamPointIsGivenUpWhenTheBlockedWindowRunsOut()
    {
        var clock = new RoamClock();
        clock.Select();
        float start = clock.BlockedRemaining;
        // A third argument of 0.5 leaves BlockedRemaining untouched, while 1.5 drains it by each
        // tick's 0.5 s until the point is dropped.
        clock.Tick(1f, 5, 0.5f, false, false, 2);
        Assert.Equal(start, clock.BlockedRemaining);
        for (float t = 0; t < start - 0.5f; t += 0.5f) { clock.Tick(0.5f, 5, 1.5f, false, false, 2); }
        Assert.True(clock.Selected);
        clock.Tick(0.5f, 5, 1.5f, false, false, 2);
        Assert.False(clock.Selected);
    }

    [Fact]
    public void RoamCapturesThreeValuesThatRestoreTakesBack()
    {
        var clock = new RoamClock();
        clock.Select();
        clock.Tick(0.5f, 5, 2f, false, false, 2);
        float[] values = clock.Capture();
        Assert.Equal(3, values.Length);
        var copy = new RoamClock();
        // Restore takes the three captured values in order, and a second Capture must return them
        // unchanged.
        copy.Restore(values[0], values[1], values[2]);
        Assert.True(copy.Selected);
        Assert.Equal(clock.BlockedRemaining, copy.BlockedRemaining);
        Assert.Equal(values, copy.Capture());
    }

    [Fact]
    public void ObstructionWarnsThenBreaks()
    {
        var clock = new ObstructionClock();
        var actions = new System.Collections.Generic.List<ObstructionAction>();
        // Ticks are 0.25 s, so the Warn on the sixth tick falls at 1.5 s and the Break on the
        // twelfth at 3 s. The other fourteen ticks return None.
        for (int i = 0; i < 16; i++) { actions.Add(clock.Tick(7, true, 0, 0.25f)); }
        Assert.Equal(ObstructionAction.Warn, actions[5]);
        Assert.Equal(ObstructionAction.Break, actions[11]);
        Assert.Equal(2, actions.FindAll(a => a != ObstructionAction.None).Count);
    }

    [Fact]
    public void ObstructionPendsFromWarningToBreak()
    {
        var clock = new ObstructionClock();
        for (int i = 0; i < 6; i++) { clock.Tick(7, true, 0, 0.25f); }
        Assert.True(clock.Pending);
        // Progress holds the clock; another obstacle starts it over.
        for (int i = 0; i < 10; i++) { Assert.Equal(ObstructionAction.None, clock.Tick(7, true, 0.1f, 0.25f)); }
        Assert.True(clock.Pending);
        // A different obstacle id, 8, ends the pending state even though the earlier ticks had
        // held it.
        Assert.Equal(ObstructionAction.None, clock.Tick(8, true, 0, 0.1f));
        Assert.False(clock.Pending);
        clock.Tick(0, false, 0, 0.1f);
        Assert.False(clock.Pending);
    }

    [Theory]
    [InlineData(0.5f, 2f, 0.25f)]
    [InlineData(2.5f, 2f, 0.25f)]
    [InlineData(1f, 1f, 0f)]
    public void StridePhaseFollowsDistanceOverTravel(float distance, float travel, float phase)
    {
        var stride = new StrideClock();
        stride.Advance(distance, travel);
        Assert.Equal(phase, stride.Phase, 4);
    }

    [Fact]
    public void StridePhaseAccumulatesAndWraps()
    {
        var stride = new StrideClock();
        // Five advances of 0.3 give 1.5, which wraps to 0.5.
        for (int i = 0; i < 5; i++) { stride.Advance(0.3f, 1f); }
        Assert.Equal(0.5f, stride.Phase, 4);
    }

    [Fact]
    public void RearSurpriseOnAppearingOrAfterASecondBehindThenCoolsDown()
    {
        var surprise = new RearSurprise();
        Assert.True(surprise.Tick(0.1f, false, true));
        Assert.False(surprise.Tick(0.1f, false, true));
        var quiet = new RearSurprise();
        for (int i = 0; i < 9; i++) { Assert.False(quiet.Tick(0.1f, true, false)); }
        // The second argument must stay true for just over a second: 0.9 s is not enough, and 0.9
        // + 0.11 is. After firing, 19.9 s pass without a fire, even with the third argument true
        // at one tick; the fire comes at 20.1 s.
        Assert.True(quiet.Tick(0.11f, true, false));
        for (int i = 0; i < 199; i++) { Assert.False(quiet.Tick(0.1f, true, i == 100)); }
        Assert.True(quiet.Tick(0.2f, false, true));
    }

    [Fact]
    public void SoulIsPricedOnceFromTheDraw()
    {
        // The price runs linearly from 5000 at draw 0 to 10000 at draw 1, so 0.5 gives 7500. The
        // first claim fixes it, and a later draw is ignored.
        Assert.Equal(5000, new SoulReward().Claim(0f));
        Assert.Equal(10000, new SoulReward().Claim(1f));
        var reward = new SoulReward();
        int price = reward.Claim(0.5f);
        Assert.Equal(7500, price);
        Assert.Equal(price, reward.Claim(0.9f));
    }
}
