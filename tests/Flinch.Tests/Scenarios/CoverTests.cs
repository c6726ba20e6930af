/*
 * Runs whole scenes where the player enrages Flinch, flees 6 m and crawls under a table, then
 * checks how it inspects and kicks the hider. Both tests tick the level with Stage.RunUntil and
 * watch the brain state and the player's health. KickedUnderCover repeats the full sequence from
 * any current actor position, so the second test can use it once before and once after a despawn
 * and respawn.
 */
using System.Collections.Generic;
using Flinch.Core;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class CoverTests
{
    [Fact]
    public void AHiderUnderCoverIsInspectedFromBesideItAndKickedForRageDamage()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        PlayerAvatar player = StandInLevel.Player;
        // Looking away from it lets the neglect rage build.
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.RageTransition, 8));
        // The player runs off, the rage runs after it, and the player crawls under a table.
        player.transform.position = new Vector3(0f, 0f, -6f);
        // Chase is reached within 2 s of the player moving away.
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.Chase, 2));
        StandIn.Run(.2f);
        // The table is placed over the player's spot, and crawling makes the player hidden under
        // it.
        StandInLevel.AddTable(player.transform.position);
        player.isCrawling = true;

        var states = new HashSet<State>();
        Vector3 kickedFrom = default;
        // Each frame records the state and the body's position, so when health first drops,
        // kickedFrom holds the spot the kick came from.
        Assert.True(Stage.RunUntil(() =>
        {
            states.Add(Stage.StateOf(actor));
            kickedFrom = actor.PhysicsRoot.position;
            return player.playerHealth.health < 100;
        }, 10), string.Join(", ", states));
        Assert.Equal(100 - 35, player.playerHealth.health); // RageDamage, from the kick alone
        Assert.Contains(State.InspectUnder, states);
        Assert.Contains(State.UnderAttack, states);
        Assert.DoesNotContain(State.Attack, states);
        // Beside the 1.8 x 1.2 m table, not over it.
        Vector3 offset = kickedFrom - new Vector3(0f, 0f, -6f);
        // The table's half sizes are 0.9 in x and 0.6 in z. An offset beyond either one means the
        // kick came from outside its footprint.
        Assert.True(Mathf.Abs(offset.x) > .9f || Mathf.Abs(offset.z) > .6f, offset.ToString());
    }

    /// Enrages Flinch beside the player, who then hides under a table 6 m on; answers whether its
    /// first kick landed.
    static bool KickedUnderCover(FlinchActor actor)
    {
        PlayerAvatar player = StandInLevel.Player;
        // Resets the player each call, so the health check below shows only this call's kick.
        player.playerHealth.health = 100;
        player.isCrawling = false;
        player.transform.position = actor.PhysicsRoot.position + new Vector3(0, 0, -2.5f);
        // Looking at it for a second gives the encounter that a neglect rage needs.
        StandInLevel.Face(actor.PhysicsRoot.position + Vector3.up);
        StandIn.Run(1);
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.RageTransition, 10));
        player.transform.position = actor.PhysicsRoot.position + new Vector3(0, 0, -6f);
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.Chase, 2));
        StandIn.Run(.2f);
        GameObject table = StandInLevel.AddTable(player.transform.position);
        player.isCrawling = true;
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.UnderAttack, 10));
        // Waits up to 2 s for the kick to finish before reading health.
        Stage.RunUntil(() => Stage.StateOf(actor) != State.UnderAttack, 2);
        bool kicked = player.playerHealth.health < 100;
        // Removes the table, so a later call starts without it.
        Object.Destroy(table);
        return kicked;
    }

    [Fact]
    public void AfterComingBackItsFirstKickStillLands()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        Assert.True(KickedUnderCover(actor));
        EnemyParent parent = actor.GetComponentInParent<EnemyParent>();
        // One-second despawn times and a zeroed spawn timer make it leave and return within the
        // waits below.
        parent.DespawnedTimeMin = parent.DespawnedTimeMax = 1;
        parent.SpawnedTimer = 0;
        StandInLevel.Player.isCrawling = false;
        // Standing far off in the corner keeps the player out of its way while it despawns.
        StandInLevel.Player.transform.position = new Vector3(-27, 0, -27);
        Assert.True(Stage.RunUntil(() => !actor.PhysicsRoot.gameObject.activeInHierarchy, 3));
        Assert.True(Stage.RunUntil(() => actor.PhysicsRoot.gameObject.activeInHierarchy, 3));
        // Waits 3.2 s, which its spawn pose takes, before it acts again.
        StandIn.Run(3.2f); // its spawn pose
        Assert.True(KickedUnderCover(actor));
    }
}
