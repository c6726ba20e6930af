/*
 * Scenarios for the chase. While watched the actor holds still in Observe; unwatched it goes
 * through Stalk to RageTransition after about 4 s, creeps closer and lands one rage hit. A stare
 * during an ordinary rage drains its alarm back to Observe. A roam point down a corridor blocked
 * by another enemy ends in waiting, then in a route back the other way. The RunUntil callbacks
 * sample state every frame, and the private fields attackPoint and roaming are read by reflection
 * to inspect the aim and to set roam points with Restore.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Flinch.Core;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class PursuitTests
{
    [Fact]
    public void WatchedItStandsFrozenUnwatchedItCreepsRagesAndHitsForRageDamage()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        PlayerAvatar player = StandInLevel.Player;
        Vector3 start = actor.PhysicsRoot.position;
        StandIn.Run(3);
        Assert.Equal(State.Observe, Stage.StateOf(actor));
        // Less than 1 cm of drift over 3 s means it stood frozen while watched.
        Assert.True(Vector3.Distance(start, actor.PhysicsRoot.position) < .01f);

        StandInLevel.FaceAway(start);
        float turned = Time.time;
        var states = new List<State>();
        float ragedAt = -1, ragedDistance = 0;
        FlinchMotion motion = actor.GetComponent<FlinchMotion>();
        var aimedAtTheOtherArm = new List<float>();
        Assert.True(Stage.RunUntil(() =>
        {
            State state = Stage.StateOf(actor);
            // A state is recorded only when it differs from the last one, so the list holds the
            // sequence of distinct states.
            if (states.Count == 0 || states[^1] != state) states.Add(state);
            // The first 0.32 s of an attack is treated as the wind-up, when the aim is checked.
            if (state == State.Attack && motion.StateTime < .32f)
            {
                // While it winds up, it aims at the striking arm's side of the player.
                var aim = (Vector3)typeof(FlinchActor).GetField("attackPoint", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(actor);
                // AttackVariant 0 maps to the right upper arm; any other value maps to the left.
                Transform shoulder = motion.Map[motion.AttackVariant == 0 ? "upper_arm.R" : "upper_arm.L"];
                // Both points are taken into the body's local space, where opposite signs of x
                // mean the aim is on the other side from the striking shoulder. For example, an
                // aim at x 0.3 and a shoulder at x -0.2 give a negative product, so the time is
                // recorded.
                if (actor.PhysicsRoot.InverseTransformPoint(aim).x * actor.PhysicsRoot.InverseTransformPoint(shoulder.position).x < 0)
                    aimedAtTheOtherArm.Add(motion.StateTime);
            }
            if (state == State.RageTransition && ragedAt < 0)
            {
                ragedAt = Time.time;
                ragedDistance = Vector3.Distance(actor.PhysicsRoot.position, player.transform.position);
            }
            // The loop ends at the first damage to the player, whose health starts at 100.
            return player.playerHealth.health < 100;
        }, 12), string.Join(", ", states));
        // Skipping the leading Observe means the next two distinct states must be Stalk and then
        // RageTransition, with nothing between them.
        Assert.Equal(new[] { State.Stalk, State.RageTransition }, states.SkipWhile(s => s == State.Observe).Take(2));
        Assert.InRange(ragedAt - turned, 3.8f, 4.3f); // SecondsWithoutAttention
        Assert.True(ragedDistance < Vector3.Distance(start, player.transform.position) - .5f, "it crept closer");
        // 100 - 35 = 65 shows that exactly one hit was dealt, and that it dealt rage damage.
        Assert.Equal(100 - 35, player.playerHealth.health); // RageDamage
        Assert.Single(states, s => s == State.Attack); // from its first swing
        Assert.Empty(aimedAtTheOtherArm);
        // The player starts at the origin, so moving more than 0.5 m from it within 1 s shows the
        // shove.
        Assert.True(Stage.RunUntil(() => player.transform.position.magnitude > .5f, 1), "the hit shoves the player");
    }

    [Fact]
    public void AStareEndsAnOrdinaryRage()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        PlayerAvatar player = StandInLevel.Player;
        StandIn.Run(.5f);
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.RageTransition, 6));
        StandInLevel.Face(actor.PhysicsRoot.position + Vector3.up);
        StandIn.Run(2.5f); // the full alarm drains in 2 s
        Assert.Equal(State.Observe, Stage.StateOf(actor));
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        // This second second-long run without attention checks which state it returns to.
        StandIn.Run(1);
        // Still enraged it would chase at once; calmed, it creeps again.
        Assert.Equal(State.Stalk, Stage.StateOf(actor));
        Assert.Equal(100, player.playerHealth.health);
    }

    [Fact]
    public void AnIdleEnemyInACorridorHoldsItOnlyWhileItsWayLeadsPast()
    {
        Stage.Level();
        FlinchActor actor = Stage.SummonUnseen();
        Vector3 start = actor.PhysicsRoot.position;
        StandIn.Run(2.5f);
        var roaming = (NativeRoaming)typeof(FlinchActor).GetField("roaming", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(actor);
        // Its roam point lies down a 2 m corridor where another enemy stands.
        roaming.Restore(start + new Vector3(8, 0, 0), 1, 0, 3);
        // Two 10 m walls at z ±1.05 form a corridor about 2 m wide, running from 1 m behind the
        // start to 9 m ahead of it.
        StandInLevel.AddWall(start + new Vector3(4, 1.2f, 1.05f), new Vector3(10, 2.4f, .1f));
        StandInLevel.AddWall(start + new Vector3(4, 1.2f, -1.05f), new Vector3(10, 2.4f, .1f));
        var other = new GameObject("Idle enemy");
        // The object is kept inactive while its collider, kinematic Rigidbody and EnemyRigidbody
        // are added, then activated with all of them in place.
        other.SetActive(false);
        other.layer = LayerMask.NameToLayer("Enemy");
        // The other enemy stands 3.5 m down the corridor, in the way of the roam point.
        other.transform.position = start + new Vector3(3.5f, 0, 0);
        var shape = other.AddComponent<CapsuleCollider>();
        shape.center = new Vector3(0, .9f, 0); shape.radius = .4f; shape.height = 1.8f;
        other.AddComponent<Rigidbody>().isKinematic = true;
        other.AddComponent<EnemyRigidbody>();
        other.SetActive(true);
        // It stops short of the enemy and gives the point up; the next one lies back the way it came.
        Assert.True(Stage.RunUntil(() => roaming.Waiting, 12));
        // After it settles for 0.3 s, its held position is recorded and a new point 8 m the other
        // way is given.
        StandIn.Run(.3f);
        Vector3 held = actor.PhysicsRoot.position;
        roaming.Restore(start - new Vector3(8, 0, 0), 1, 0, 3);
        StandIn.Run(4);
        // Moving more than 2 m back along -x within 4 s shows it stops holding once its way no
        // longer leads past the enemy.
        Assert.True(actor.PhysicsRoot.position.x < held.x - 2, $"held at {held}, now {actor.PhysicsRoot.position}");
    }
}
