/*
 * Has the player grab Flinch's physics body and pull it upward, then checks that the grab provokes
 * a rage and that only enough Strength lifts it. The label test checks the held item's name and
 * its vertical colour gradient on the item info text. Both tests start from Grabbed, which stages
 * a level, waits out the spawn pose and starts the grab.
 */
using System.Collections.Generic;
using System.Reflection;
using Flinch.Core;
using Flinch.Mod;
using TMPro;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class GrabTests
{
    /// The player grabs Flinch's physics body and pulls it 3 m up.
    static FlinchActor Grabbed()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        StandIn.Run(3.5f);
        // The grab goes through the player's own PhysGrabber, as a real grab would.
        StandInLevel.Player.GetComponent<PhysGrabber>().Grab(actor.PhysicsRoot.GetComponent<PhysGrabObject>());
        StandInLevel.Face(actor.PhysicsRoot.position + Vector3.up * 3);
        return actor;
    }

    [Fact]
    public void AGrabProvokesRageAndLiftsItOnlyWithEnoughStrength()
    {
        FlinchActor actor = Grabbed();
        StandIn.Run(1.5f);
        Assert.Contains(Stage.StateOf(actor), new[] { State.RageTransition, State.Chase, State.Attack });
        // With no Strength upgrade, the body stays within 0.2 m of the floor.
        Assert.True(actor.PhysicsRoot.position.y < .2f, $"lifted to {actor.PhysicsRoot.position.y} with no Strength");

        // The Strength table is private in StatsManager and keyed by steamID, so it is reached
        // through reflection. A value of 4 lets the same pull hold it above 1 m.
        var strength = (Dictionary<string, int>)typeof(StatsManager)
            .GetField("playerUpgradeStrength", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(StatsManager.instance);
        strength[StandInLevel.Player.steamID] = 4;
        StandIn.Run(1);
        Assert.True(actor.PhysicsRoot.position.y > 1f, $"held at {actor.PhysicsRoot.position.y} with 4 Strength");
    }

    [Fact]
    public void WhileHeldTheItemInfoShowsItsNameInAYellowToOrangeGradient()
    {
        Grabbed();
        StandIn.Run(.1f);
        TextMeshProUGUI label = ItemInfoUI.instance.GetComponent<TextMeshProUGUI>();
        Assert.Equal("Нелюдим", label.text);
        VertexGradient gradient = label.colorGradient;
        // Matching corners in each row mean the colour changes only from top to bottom.
        Assert.Equal(gradient.topLeft, gradient.topRight);
        Assert.Equal(gradient.bottomLeft, gradient.bottomRight);
        Assert.True(gradient.topLeft.r > .9f && gradient.topLeft.g > .7f && gradient.topLeft.b < .3f, $"top {gradient.topLeft}");
        Assert.True(gradient.bottomLeft.r > .9f && gradient.bottomLeft.g is > .2f and < .6f && gradient.bottomLeft.b < .2f, $"bottom {gradient.bottomLeft}");
    }
}
