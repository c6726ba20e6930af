using System.Collections.Generic;
using Flinch.Core;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Jobs;

public class CoverTests
{
    [Fact]
    public void AHiderUnderCoverIsInspectedFromBesideItAndKickedForRageDamage()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        PlayerAvatar player = StandInLevel.Player;
        StandInLevel.FaceAway(actor.PhysicsRoot.position);
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.RageTransition, 8));
        // The player runs off, the rage runs after it, and the player crawls under a table.
        player.transform.position = new Vector3(0f, 0f, -6f);
        Assert.True(Stage.RunUntil(() => Stage.StateOf(actor) == State.Chase, 2));
        StandIn.Run(.2f);
        StandInLevel.AddTable(player.transform.position);
        player.isCrawling = true;

        var states = new HashSet<State>();
        Vector3 kickedFrom = default;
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
        Assert.True(Mathf.Abs(offset.x) > .9f || Mathf.Abs(offset.z) > .6f, offset.ToString());
    }
}
