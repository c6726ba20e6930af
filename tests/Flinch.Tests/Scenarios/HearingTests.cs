/*
 * Checks that Flinch answers EnemyDirector.SetInvestigate noises: each test starts a fresh level,
 * summons it, keeps the player away, places a spot near it and runs frames so it can move toward
 * the spot.
 */
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class HearingTests
{
    [Fact]
    public void ANoiseWithinItsRadiusTurnsItTowardTheSpot()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        Vector3 start = actor.PhysicsRoot.position;
        // The player walks off out of sight and looks away; Flinch roams off.
        StandInLevel.Player.transform.position = new Vector3(start.x > 0 ? -22 : 22, 0, start.z > 0 ? -22 : 22);
        StandInLevel.FaceAway(start);
        StandIn.Run(4);
        // A spot 6 m behind its way.
        Vector3 here = actor.PhysicsRoot.position;
        // Subtracting its flat travel since the summon, scaled to 6 m, sets the spot 6 m back
        // along the way it came.
        Vector3 spot = here - Vector3.ProjectOnPlane(here - start, Vector3.up).normalized * 6f;
        spot.y = 0;
        float Distance() => Vector3.Distance(actor.PhysicsRoot.position, spot);

        EnemyDirector.instance.SetInvestigate(spot, 5f); // out of its hearing
        StandIn.Run(1);
        float before = Distance();
        // Still over 6.5 m after the 5 m call shows that noise was ignored.
        Assert.True(before > 6.5f, $"{before}");
        EnemyDirector.instance.SetInvestigate(spot, 12f);
        StandIn.Run(4);
        Assert.True(Distance() < before - 3f, $"{Distance()} from {before}");
    }

    [Fact]
    public void ANoiseHeardAfterStandingStillIsFollowed()
    {
        Stage.Level();
        // Unseen, it stands through its spawn pose and its first roam wait.
        FlinchActor actor = Stage.SummonUnseen();
        EnemyRigidbody body = actor.ActorRoot.GetComponentInChildren<EnemyRigidbody>(true);
        // Over 2.2 s without moving means it stands still when the noise comes.
        Assert.True(Stage.RunUntil(() => body.notMovingTimer > 2.2f, 30));
        Vector3 here = actor.PhysicsRoot.position;
        // The spot is 6 m from it, toward the origin on the ground.
        Vector3 spot = here + Vector3.ProjectOnPlane(-here, Vector3.up).normalized * 6f;
        spot.y = 0;
        EnemyDirector.instance.SetInvestigate(spot, 12f);
        StandIn.Run(4);
        Assert.True(Vector3.Distance(actor.PhysicsRoot.position, spot) < 3f, actor.PhysicsRoot.position.ToString());
    }
}
