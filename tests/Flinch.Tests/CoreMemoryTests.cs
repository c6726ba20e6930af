/*
 * Drives the small memory and routing objects used while hunting: target knowledge, remembered
 * sounds, gaze and search-point choice, shared gaze reports, a path cursor, a stall watch and a
 * return trail. Each one is a plain object fed ids, distances or points along with a current time.
 * The tests step through chosen timestamps so that each window's edge falls between two calls.
 */
using System.Collections.Generic;
using System.Linq;
using Flinch.Core;

namespace Flinch.Tests;

public class TargetKnowledgeTests
{
    /// <summary>
    /// Two fixed points whose X and Z differ, so the assertions can tell which one was stored.
    /// </summary>
    private static readonly KnowledgePoint A = new(1, 0, 2), B = new(3, 0, 4);

    [Fact]
    public void TrackingFollowsTheTargetForFiveSecondsAfterTheLastSighting()
    {
        var k = new TargetKnowledge();
        Assert.False(k.TrackingActive(0));
        k.See(7, A, 10, true);
        Assert.False(k.UpdateTracking(8, B, 11));
        // Only id 7, the target seen at 10, can be updated. An update at 14.9 moves LastSeen and
        // SeenAt, but the 5-second window still ends at 15.
        Assert.True(k.UpdateTracking(7, B, 14.9f));
        Assert.Equal(3, k.LastSeen.X);
        Assert.Equal(14.9f, k.SeenAt);
        // tracking updates do not extend the window
        Assert.False(k.TrackingActive(15.1f));
        Assert.False(k.UpdateTracking(7, A, 15.1f));
    }

    [Fact]
    public void ForgetDropsTargetAndCover()
    {
        var k = new TargetKnowledge();
        k.RecordGrab(7, A, 0, true, true);
        k.Forget();
        // Forget returns the id to -1 and clears both the cover and the tracking window.
        Assert.Equal(-1, k.Id);
        Assert.False(k.CoverKnown(1));
        Assert.False(k.TrackingActive(1));
    }

    [Fact]
    public void HidingIsLearnedOnlyForTheKnownTargetAndOnlyOnce()
    {
        var k = new TargetKnowledge();
        // With no target known, Hide fails. Once id 7 is seen at 0, a hide at 1 succeeds without
        // focus, stores B as the cover and is not learned a second time.
        Assert.False(k.Hide(7, A, 0, true));
        k.See(7, A, 0, true);
        Assert.False(k.Hide(8, B, 1, true));
        Assert.True(k.Hide(7, B, 1, false));
        Assert.True(k.CoverKnown(2));
        Assert.Equal(4, k.CoverPoint.Z);
        Assert.False(k.Hide(7, A, 2, true));
        // past the tracking window only a focused look finds the cover
        var late = new TargetKnowledge();
        late.See(7, A, 0, true);
        // At time 6 the 5-second window from the sighting at 0 is over, so only the call with the
        // last argument true succeeds.
        Assert.False(late.Hide(7, B, 6, false));
        Assert.True(late.Hide(7, B, 6, true));
    }

    [Fact]
    public void CoverMemoryExpiresUnlessObservedAndIsDroppedWhenSeenInTheOpen()
    {
        var k = new TargetKnowledge();
        k.RecordGrab(7, A, 0, true, true);
        // A grab at 0 with cover leaves the cover known through 11.9 but not at 12. Observing it
        // for id 7 at 5 keeps it known at 16. Seeing the target in the open, or a grab whose last
        // argument is false, clears it.
        Assert.True(k.CoverKnown(11.9f));
        Assert.False(k.CoverKnown(12));
        Assert.False(k.ObserveCover(8, B, 5, true));
        Assert.True(k.ObserveCover(7, B, 5, true));
        Assert.True(k.CoverKnown(16));
        k.See(7, A, 6, true);
        Assert.False(k.CoverKnown(6));
        k.RecordGrab(7, A, 7, true, false);
        Assert.False(k.CoverKnown(7));
    }

    [Fact]
    public void APlayerSensedBehindCountsAsInFrontBrieflyAndNearby()
    {
        var k = new TargetKnowledge();
        k.See(7, A, 0, true);
        // A sighting with the last argument true never counts as a rear sighting. One with false
        // at time 1 counts at 2 but not at 2.6, only for id 7, and only with a third argument of
        // 1, not 4.
        Assert.False(k.RecentRear(7, 0.1f, 1));
        k.See(7, A, 1, false);
        Assert.True(k.RecentRear(7, 2, 1));
        Assert.False(k.RecentRear(8, 2, 1));
        Assert.False(k.RecentRear(7, 2, 4));
        Assert.False(k.RecentRear(7, 2.6f, 1));
    }

    [Fact]
    public void ObservationTimeAddsTransitDelayToTheAge()
        => Assert.Equal(9.4f, TargetKnowledge.ObservationTime(10, 0.5f, 0.1f), 4);
}

public class SoundMemoryTests
{
    [Fact]
    public void AHeardNoiseIsWalkedToScannedAndThenForgotten()
    {
        var s = new SoundMemory();
        Assert.False(s.Active(0));
        // The first argument is the noise's distance and the second its reach. A 4 within a reach
        // of 10 is taken, and the memory starts active.
        Assert.True(s.Hear(4, 10, false, 0, false));
        Assert.True(s.Active(1));
        s.Tick(1, 3, 0, false);
        Assert.False(s.Searching);
        // A tick at a distance of 0.5 counts as arrival and starts the scan; after that tick, 2.5
        // s of scanning remain. Using them up ends the memory.
        s.Tick(0.5f, 0.5f, 0.2f, false);
        Assert.True(s.Searching);
        Assert.Equal(2.5f, s.SearchRemaining);
        s.Tick(2.5f, 0.5f, 0, false);
        Assert.False(s.Active(4));
    }

    [Fact]
    public void ABlockedOrTooLongWalkGivesUp()
    {
        var s = new SoundMemory();
        s.Hear(4, 10, false, 0, false);
        // A last argument of true means a blocked walk, which ends the memory at once. Fifteen
        // one-second ticks that never arrive also give up.
        s.Tick(0.1f, 3, 0, true);
        Assert.False(s.Active(0.1f));
        s.Hear(4, 10, false, 1, false);
        for (int i = 0; i < 15; i++) { s.Tick(1, 3, 0, false); }
        Assert.False(s.Active(2));
    }

    [Fact]
    public void AnUnattendedNoiseFadesFromMemory()
    {
        var s = new SoundMemory();
        s.Hear(1, 10, false, 0, false);
        // With no ticks, a noise heard at 0 is still active at 19.9 and gone at 20.
        Assert.True(s.Active(19.9f));
        Assert.False(s.Active(20));
    }

    [Fact]
    public void ABarrierHalvesTheReachAndAQuieterNoiseDoesNotTakeOver()
    {
        var s = new SoundMemory();
        // A barrier halves the reach of 10 to 5, so a noise at 6 is refused. Without a barrier, a
        // noise at 2 is held, a later one at 6 is refused, and one at 1 takes over.
        Assert.False(s.Hear(6, 10, true, 0, false));
        Assert.True(s.Hear(2, 10, false, 0, false));
        Assert.False(s.Hear(6, 10, false, 1, false));
        Assert.True(s.Hear(1, 10, false, 1, false));
        // the same event renews the memory without a new destination
        Assert.False(s.Hear(1, 10, false, 15, true));
        Assert.True(s.Active(34));
    }

    [Fact]
    public void CaptureCarriesFiveValuesThatRestoreRebuilds()
    {
        var s = new SoundMemory();
        s.Hear(5, 10, false, 0, false);
        s.Tick(2, 3, 0, false);
        float[] sent = s.Capture(3);
        // The five values come back unchanged after a round trip through Restore. The peer passes
        // its own current time, 100, and a second value altered by 0.5 comes back as 3.5. The
        // restored noise then keeps out the noise at 6.
        Assert.Equal(new[] { 13f, 3f, 0.5f, 2f, 0f }, sent);
        var peer = new SoundMemory();
        peer.Restore(100, sent[0], sent[1] + 0.5f, sent[2], sent[3], sent[4]);
        Assert.Equal(new[] { 13f, 3.5f, 0.5f, 2f, 0f }, peer.Capture(100));
        Assert.False(peer.Hear(6, 10, false, 100, false));
    }

    [Fact]
    public void ArrivalIsWithinSixtyCentimetresAcrossAndInHeight()
    {
        // Both limits include 0.6: the height is compared by its size, so -0.6 passes, and 0.7
        // fails on either axis.
        Assert.True(SoundMemory.WithinArrival(0.6f, -0.6f));
        Assert.False(SoundMemory.WithinArrival(0.7f, 0));
        Assert.False(SoundMemory.WithinArrival(0.2f, 0.7f));
    }
}

public class GazeSelectorTests
{
    private static List<GazeCandidate> At(params (int id, float distance)[] players)
        => players.Select(p => new GazeCandidate(p.id, p.distance, true, true)).ToList();

    [Fact]
    public void TheNearestIsChosenAndHeldBrieflyButAProvokerWins()
    {
        var g = new GazeSelector();
        // An empty list yields a negative id. The nearest player, 2 at distance 3, is then chosen
        // at time 0.
        Assert.True(g.Select(At(), 0, -1) < 0);
        Assert.Equal(2, g.Select(At((1, 5), (2, 3)), 0, -1));
        // At 0.5 the held choice stays, although player 1 is nearer. By 1 it switches to player 1.
        // The provoker id 2 wins at 1.2 despite being farther away, and once id 2 is missing at
        // 1.3, the nearest player wins again.
        Assert.Equal(2, g.Select(At((1, 1), (2, 3)), 0.5f, -1));
        Assert.Equal(1, g.Select(At((1, 1), (2, 3)), 1, -1));
        Assert.Equal(2, g.Select(At((1, 1), (2, 3)), 1.2f, 2));
        Assert.Equal(1, g.Select(At((1, 1), (3, 3)), 1.3f, 2));
    }

    [Fact]
    public void CandidatesNotSeenOrRecognizedAreIgnored()
    {
        var g = new GazeSelector();
        var list = new List<GazeCandidate> { new(1, 1, false, true), new(2, 2, true, false), new(3, 4, true, true) };
        // Candidates 1 and 2 fail one of the two flags, so 3 is chosen, even though it is farthest
        // and id 1 is passed as the provoker.
        Assert.Equal(3, g.Select(list, 0, 1));
    }
}

public class SearchRouteTests
{
    [Fact]
    public void OnlyMinusOneIsNoPoint()
    {
        Assert.False(SearchRoute.IsSelected(-1));
        // Every other int is treated as selected, including int.MinValue and other negatives.
        Assert.True(SearchRoute.IsSelected(int.MinValue));
        Assert.True(SearchRoute.IsSelected(-12345));
    }

    [Fact]
    public void VisitsArePenalisedAndTheirPenaltyFades()
    {
        var r = new SearchRoute();
        Assert.Equal(0, r.RecentPenalty(5, 0));
        r.Visit(5, 10);
        // A visit costs 30 at once. After 30 s the cost is halved to 15, and by 70 s it is 0.
        Assert.Equal(30, r.RecentPenalty(5, 10));
        Assert.Equal(15, r.RecentPenalty(5, 40));
        Assert.Equal(0, r.RecentPenalty(5, 80));
    }

    [Fact]
    public void TheShortestReachableUnvisitedPathIsChosen()
    {
        var r = new SearchRoute();
        var points = new List<SearchPoint> { new(1, 2, 9, false), new(2, 5, 9, true), new(3, 8, 1, true) };
        // Point 1 is shortest but flagged false as unreachable, so point 2 (5) beats point 3 (8).
        // Once 2 is visited, 3 is chosen. When no reachable point remains, the result is -1.
        Assert.Equal(2, r.Choose(points, 0, false));
        r.Visit(2, 0);
        Assert.Equal(3, r.Choose(points, 1, false));
        Assert.Equal(-1, r.Choose(new List<SearchPoint> { new(1, 2, 9, false) }, 0, false));
    }

    [Fact]
    public void AfterARecentEncounterTheSearchStaysNearTheRememberedSpot()
    {
        var points = new List<SearchPoint> { new(2, 5, 9, true), new(3, 8, 1, true) };
        // With the last argument true, the third value decides instead of the second, so point 3
        // (1) beats point 2 (9).
        Assert.Equal(3, new SearchRoute().Choose(points, 0, true));
    }
}

public class SharedGazeTests
{
    [Fact]
    public void AFreshReportOfAStandingNearbyPlayerHoldsTheBody()
    {
        var g = new SharedGaze();
        // A report counts only when both flags are true. It holds the body for 0.2 s after its
        // time, but not 0.3 s. A later false report for the same id, or Clear, ends the hold at
        // once.
        g.Report(1, true, false, 0);
        g.Report(2, false, true, 0);
        Assert.False(g.Watched(0));
        g.Report(3, true, true, 0);
        Assert.True(g.Watched(0.2f));
        Assert.False(g.Watched(0.3f));
        g.Report(3, false, true, 0.3f);
        Assert.False(g.Watched(0.3f));
        g.Report(3, true, true, 0.4f);
        g.Clear();
        Assert.False(g.Watched(0.4f));
    }
}

public class PathCursorTests
{
    [Fact]
    public void CornersArePassedWithinTheRadiusAndTheEndWithinTheStopDistance()
    {
        var c = new PathCursor();
        // Each array holds the distances to the remaining points, indexed by Next. 0.2 lies within
        // the corner radius of 0.22, so the cursor moves on. At the last point, 0.2 is outside the
        // stop distance of 0.12 and 0.1 is inside it. An empty array leaves the cursor at 0.
        Assert.Equal(0, c.Advance(new[] { 2f, 5f }, 0.12f, 0.22f));
        Assert.Equal(1, c.Advance(new[] { 0.2f, 3f }, 0.12f, 0.22f));
        Assert.Equal(1, c.Advance(new[] { 0.5f, 0.2f }, 0.12f, 0.22f));
        Assert.Equal(2, c.Advance(new[] { 0.5f, 0.1f }, 0.12f, 0.22f));
        Assert.Equal(2, c.Next);
        c.Reset();
        Assert.Equal(0, c.Next);
        Assert.Equal(0, c.Advance(new float[0], 0.12f, 0.22f));
    }
}

public class TravelWatchTests
{
    private static readonly KnowledgePoint Here = new(0, 0, 0);

    [Fact]
    public void FourSecondsOfTryingWithoutGettingAwayIsAStall()
    {
        var w = new TravelWatch();
        // the first tick only marks where the trying started
        for (int i = 0; i < 8; i++) { Assert.False(w.Tick(new KnowledgePoint(i * 0.03f, 0, 0), true, 0.5f)); }
        // Eight half-second ticks drift at most 0.21 from the start without stalling. The ninth
        // makes 4 s, which is a stall, and it stays stalled.
        Assert.True(w.Tick(Here, true, 0.5f));
        Assert.True(w.Tick(Here, true, 0.5f));
    }

    [Fact]
    public void MovingAwayOrNotTryingStartsTheWatchOver()
    {
        var w = new TravelWatch();
        for (int i = 0; i < 8; i++) { w.Tick(Here, true, 0.5f); }
        // A move of 0.4 from the marked start resets the watch, as does a tick that is not trying.
        // After Reset, even a 4-second tick only marks the start again.
        Assert.False(w.Tick(new KnowledgePoint(0.4f, 0, 0), true, 0.5f));
        for (int i = 0; i < 8; i++) { w.Tick(Here, true, 0.5f); }
        Assert.False(w.Tick(Here, false, 0.5f));
        Assert.False(w.Tick(Here, true, 0.5f));
        w.Reset();
        Assert.False(w.Tick(Here, true, 4));
    }
}

public class ReturnTrailTests
{
    [Fact]
    public void TheTrailStartsAtTheNavMeshAndKeepsSpacedPoints()
    {
        var t = new ReturnTrail();
        // A point recorded before the nav mesh is ignored. From then on, 0.1 is too close to keep,
        // while 0.5 and 1 are kept.
        t.Record(new(9, 0, 0), false);
        t.Record(new(0, 0, 0), true);
        t.Record(new(0.1f, 0, 0), false);
        t.Record(new(0.5f, 0, 0), false);
        t.Record(new(1, 0, 0), false);
        Assert.Equal(new[] { 0f, 0.5f, 1f }, t.Capture().Select(p => p.X));
        // 103 points are recorded in all, but only 64 are kept. The first point, 0, and the
        // newest, 101, are both among them.
        for (int i = 0; i < 100; i++) { t.Record(new(2 + i, 0, 0), false); }
        KnowledgePoint[] kept = t.Capture();
        Assert.Equal(64, kept.Length);
        Assert.Equal(0, kept[0].X);
        Assert.Equal(101, kept[63].X);
    }

    [Fact]
    public void BacktrackWalksBackFromThePointNearestTheBody()
    {
        var t = new ReturnTrail();
        t.Restore(new List<KnowledgePoint> { new(0, 0, 0), new(1, 0, 0), new(2, 0, 0), new(3, 0, 0) });
        // The walk starts at the stored point nearest the body and returns to the start. For
        // example, (1.1, 0, 0.2) lies nearest 1, which gives 1 then 0.
        Assert.Equal(new[] { 3f, 2f, 1f, 0f }, t.Backtrack(new(3.2f, 0, 0)).Select(p => p.X));
        Assert.Equal(new[] { 1f, 0f }, t.Backtrack(new(1.1f, 0, 0.2f)).Select(p => p.X));
    }
}
