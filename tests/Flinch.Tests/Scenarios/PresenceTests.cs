/*
 * Covers how the Flinch leaves and returns through its EnemyParent. It stays while the player is
 * near and deactivates its body once the player is far. It reappears after the despawned time set
 * on the parent, and on a forced leave it heads for the level point farthest from the player. The
 * parent's timers are pinned so the timing checks are exact.
 */
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class PresenceTests
{
    [Fact]
    public void LeavesWhenNobodyIsCloseAndComesBackAfterItsDespawnedTime()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        EnemyParent parent = actor.GetComponentInParent<EnemyParent>();
        GameObject body = actor.PhysicsRoot.gameObject;
        // Equal min and max pin the despawned time at 2 s, which the later 1.8-2.3 s range check
        // relies on.
        parent.DespawnedTimeMin = parent.DespawnedTimeMax = 2;
        parent.SpawnedTimer = 0;
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        StandIn.Run(2);
        Assert.True(body.activeInHierarchy); // the player is close: it stays

        // Moves the player to the far corner of the level so nobody is close.
        StandInLevel.Player.transform.position = new Vector3(-27, 0, -27);
        Assert.True(Stage.RunUntil(() => !body.activeInHierarchy, 2));
        float left = Time.time;
        Assert.True(Stage.RunUntil(() => body.activeInHierarchy, 4));
        // With a 2 s despawned time, the gap between leaving and returning must fall in this
        // range.
        Assert.InRange(Time.time - left, 1.8f, 2.3f);
        // Back at a level point at least 15 m from the player.
        Assert.True(Vector3.Distance(actor.PhysicsRoot.position, StandInLevel.Player.transform.position) >= 15, actor.PhysicsRoot.position.ToString());
    }

    [Fact]
    public void TheGamesForcedLeaveSendsItToTheFarthestPoint()
    {
        Stage.Level();
        StandInLevel.Player.transform.position = new Vector3(20, 0, 20);
        FlinchActor actor = Stage.Summon();
        StandInLevel.Player.transform.position = new Vector3(-20, 0, -20);
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        StandIn.Run(3);
        // A level point 3 m beyond it, the farthest from the player; its roaming only takes points
        // 5-15 m off.
        Vector3 body = actor.PhysicsRoot.position;
        // The point lies 3 m past the body on the line leading away from the player, so no other
        // point is farther.
        Vector3 leavePoint = body + (body - StandInLevel.Player.transform.position).normalized * 3;
        new GameObject("Level Point Far").AddComponent<LevelPoint>().transform.position = leavePoint;
        actor.GetComponentInParent<EnemyParent>().forceLeave = true;
        // Coming within 1.5 m of the point inside 5 s counts as having gone there.
        Assert.True(Stage.RunUntil(() => Vector3.Distance(actor.PhysicsRoot.position, leavePoint) < 1.5f, 5), actor.PhysicsRoot.position.ToString());
    }
}
