/*
 * Drives the T key that summons a test handgun. The first press places one ItemGun about 1.1 m
 * ahead at 0.6 m height and posts a notice, and a second press within 3 s posts nothing. Later
 * presses are refused with their own notices when a gun already exists, when a wall or the Flinch
 * body fills the spot, and when this client is not the master in multiplayer. Each refusal follows
 * a 3 s wait so the cooldown cannot hide it.
 */
using System.Linq;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class PistolTests
{
    [Fact]
    public void PlacesTheHandgunAheadAndRefusesTheRest()
    {
        Stage.Level();
        Input.Press(KeyCode.T);
        StandIn.Frame();
        Assert.Equal("Тестовый пистолет призван (T)", SemiFunc.Notices.Last());
        ItemGun gun = Assert.Single(Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None));
        // The position string is the failure message, so a miss shows where the gun actually
        // landed.
        Assert.True(Vector3.Distance(gun.transform.position, new Vector3(0, .6f, 1.1f)) < .05f, gun.transform.position.ToString());

        int notices = SemiFunc.Notices.Count;
        Stage.Press(KeyCode.T); // within 3 s: ignored
        Assert.Equal(notices, SemiFunc.Notices.Count);
        StandIn.Run(3);
        Stage.Press(KeyCode.T);
        Assert.Equal("Тестовый пистолет уже призван — подними его", SemiFunc.Notices.Last());

        Object.Destroy(gun.gameObject);
        // The wall is centred at z 0.8 and is 0.1 m deep, so it stands between the player and the
        // 1.1 m placement point.
        GameObject wall = StandInLevel.AddWall(new Vector3(0, 1, .8f), new Vector3(2, 2, .1f));
        StandIn.Run(3);
        Stage.Press(KeyCode.T);
        Assert.Equal("Перед игроком нет места для пистолета", SemiFunc.Notices.Last());
        // Nor is there room inside Flinch.
        Object.Destroy(wall);
        Vector3 body = Stage.Summon().PhysicsRoot.position;
        // The player stands 1.1 m behind the body and looks at its 0.6 m point, so the placement
        // spot falls inside Flinch.
        StandInLevel.Player.transform.position = body - new Vector3(0, 0, 1.1f);
        StandInLevel.Face(body + Vector3.up * .6f);
        StandIn.Run(3);
        Stage.Press(KeyCode.T);
        Assert.Equal("Перед игроком нет места для пистолета", SemiFunc.Notices.Last());

        Photon.Pun.PhotonNetwork.IsMasterClient = false;
        SemiFunc.Multiplayer = true;
        StandIn.Run(3);
        Stage.Press(KeyCode.T);
        Assert.Equal("Тестовый пистолет призывает хост", SemiFunc.Notices.Last());
        // The refused client spawns no gun.
        Assert.Empty(Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None));
    }
}
