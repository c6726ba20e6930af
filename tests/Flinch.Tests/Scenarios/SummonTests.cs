/*
 * Tests the U key that summons the Flinch. One actor appears 1-8 m from the player with a notice;
 * a repeat within 1 s is ignored, and later repeats are refused while one is on the level.
 * Summoning is also refused when no spot has headroom and when this client is not the master. The
 * 1.1 s waits clear the 1 s cooldown before each refused press.
 */
using System.Linq;
using Flinch.Mod;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class SummonTests
{
    [Fact]
    public void PlacesOneFlinchNearThePlayerAndRefusesASecond()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        Assert.Contains("Нелюдим призван", SemiFunc.Notices);
        float distance = Vector3.Distance(actor.PhysicsRoot.position, StandInLevel.Player.transform.position);
        Assert.InRange(distance, 1f, 8f);
        int notices = SemiFunc.Notices.Count;
        Stage.Press(KeyCode.U);
        Assert.Equal(notices, SemiFunc.Notices.Count); // within 1 s: ignored
        StandIn.Run(1);
        Stage.Press(KeyCode.U);
        Assert.Equal("Нелюдим уже находится на уровне", SemiFunc.Notices.Last());
        Assert.Single(Object.FindObjectsByType<FlinchActor>(FindObjectsSortMode.None));
    }

    [Fact]
    public void RefusesWithoutRoomOrWhenNotTheHost()
    {
        Stage.Level();
        // A low ceiling over every spot within 7 m leaves no room for its 2.3 m body.
        StandInLevel.AddWall(new Vector3(0, 1.95f, 0), new Vector3(14, .1f, 14));
        StandIn.Run(1.1f);
        Stage.Press(KeyCode.U);
        Assert.Equal("Рядом нет свободного места для Нелюдима", SemiFunc.Notices.Last());
        Photon.Pun.PhotonNetwork.IsMasterClient = false;
        SemiFunc.Multiplayer = true;
        StandIn.Run(1.1f);
        Stage.Press(KeyCode.U);
        Assert.Equal("Призыв доступен хосту", SemiFunc.Notices.Last());
        // Neither refusal leaves a live actor.
        Assert.False(FlinchActor.Live);
    }
}
