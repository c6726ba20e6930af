/*
 * Checks the helpers the scenarios depend on, each one inside a freshly staged level with the
 * player at the origin: pursuit and spawn placement, recovery points, cover detection and
 * approach, the melee hit window, damage resistance, the natural spawn roll inside EnemyDirector,
 * sound loading and reflective field access. Most tests build geometry with StandInLevel, call one
 * static helper, and assert on distances or flags. Tests that change plugin settings or global
 * flags restore them in a finally block, so later tests start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Flinch.Core;
using Flinch.Mod;
using Flinch.Tests.Scenarios;
using UnityEngine;

namespace Flinch.Tests;

/// The rules and error paths the scenarios rest on, in the stand-in level with the plugin loaded.
public class ModRulesTests
{
    /// <summary>
    /// The level's one player, who starts at the origin.
    /// </summary>
    static PlayerAvatar Player => StandInLevel.Player;

    /// <summary>
    /// Drops the height, so distances in these tests are measured on the ground plane.
    /// </summary>
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

    [Fact]
    public void PursuitApproachStandsBesideALivingPlayerAndNoneForADeadOne()
    {
        Stage.Level();
        FlinchMotion motion = Stage.Summon().GetComponent<FlinchMotion>();
        Vector3 far = new Vector3(0, 0, 4);
        Quaternion facing = Quaternion.LookRotation(Vector3.back);
        // From 4 m out, facing the player, it finds a spot 0.4 to 1.9 m from the player on the
        // ground plane.
        Assert.True(PursuitApproach.TryFind(far, facing, motion, Player, out Vector3 beside));
        Assert.InRange(Flat(beside - Player.transform.position).magnitude, .4f, 1.9f);
        // Within striking reach already, it stays put rather than close in to the best ring.
        Vector3 near = new Vector3(0, 0, 1.6f);
        Assert.True(PursuitApproach.TryFind(near, facing, motion, Player, out Vector3 stay));
        // At 1.6 m it is already inside the accepted band, so the returned point is the starting
        // point unchanged.
        Assert.Equal(near, stay);
        // Once the player is dead, no pursuit point is offered.
        Player.playerHealth.Hurt(1000, false);
        Assert.False(PursuitApproach.TryFind(far, facing, motion, Player, out _));
    }

    [Fact]
    public void NearPlayerTakesTheNearestRingBeforeGoingFurtherAndFacesThePlayer()
    {
        Stage.Level();
        // A post refuses the spot 3 m straight ahead; 4 m ahead stays clear.
        StandInLevel.AddWall(new Vector3(0, 1, 2.8f), new Vector3(.5f, 2, .5f));
        Assert.True(SpawnPlacement.NearPlayer(Player, out Vector3 point, out Quaternion facing));
        // The spot 3 m out, rotated 35 degrees toward -x, is on the same 3 m ring as the blocked
        // straight-ahead spot. Finding it here shows the ring's other angles are tried before the
        // 4 m ring.
        Vector3 left = Quaternion.AngleAxis(-35, Vector3.up) * Vector3.forward * 3;
        Assert.True(Vector3.Distance(left, Flat(point)) < .05f, point.ToString());
        // A dot product above 0.99 with the direction from the point back to the origin means the
        // spawn faces the player.
        Assert.True(Vector3.Dot(facing * Vector3.forward, -Flat(point).normalized) > .99f);
    }

    [Fact]
    public void ClearIsRefusedByAPlayerButNotByFlinchItself()
    {
        // (A wall's refusal is the post in the test above.)
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        // A spot on top of the player is refused.
        Assert.False(SpawnPlacement.Clear(Player.transform.position, Quaternion.identity));
        // Its own colliders do not count against the body's current spot.
        Assert.True(SpawnPlacement.Clear(actor.PhysicsRoot.position, actor.PhysicsRoot.rotation));
    }

    [Fact]
    public void RecoveryPicksTheFarthestUnseenLevelPointAwayFromTheBlockedSpot()
    {
        Stage.Level();
        // The player at the origin looks along +z: (0, 0, 22) is seen, (0, 0, -22) is not.
        Assert.True(SpawnPlacement.Recovery(new Vector3(5, 0, 5), Quaternion.identity, out Vector3 point));
        Assert.True(Vector3.Distance(point, new Vector3(0, 0, -22)) < .1f, point.ToString());
        // From (0, 0, -22), the point (0, 0, 22) would be 44 m away but is in view, so it settles
        // on (22, 0, 0), about 31 m away.
        Assert.True(SpawnPlacement.Recovery(new Vector3(0, 0, -22), Quaternion.identity, out point));
        Assert.True(Vector3.Distance(point, new Vector3(22, 0, 0)) < .1f, point.ToString());
    }

    [Fact]
    public void CoverHidesOnlyALowPlayerUnderSomethingAndIsSensedOnlyInFront()
    {
        Stage.Level();
        StandInLevel.AddTable(Vector3.zero);
        // Under the table but standing, the player is not hidden; crawling hides them.
        Assert.False(CoverReach.Hidden(Player)); // standing
        Player.isCrawling = true;
        Assert.True(CoverReach.Hidden(Player));
        Transform body = new GameObject("Seeker").transform;
        // 2 m in front of the table and facing it, the seeker detects the hider.
        body.SetPositionAndRotation(new Vector3(0, 0, 2), Quaternion.LookRotation(Vector3.back));
        Assert.True(CoverReach.Detect(body, Player, out _));
        // The same body turned to face +z, away from the table, does not.
        body.rotation = Quaternion.identity;
        Assert.False(CoverReach.Detect(body, Player, out _));
        Player.transform.position = new Vector3(5, 0, 0);
        Assert.False(CoverReach.Hidden(Player)); // low in the open
    }

    [Fact]
    public void CoverApproachTakesAStanceInKickReachWhereTheBodyFits()
    {
        Stage.Level();
        StandInLevel.AddTable(Vector3.zero);
        // A cabinet on the near side takes the straight approach away.
        StandInLevel.AddWall(new Vector3(0, 1, 1.5f), new Vector3(1, 2, .4f));
        Vector3 target = new Vector3(0, .22f, 0);
        // Approaching from 4 m along +z, the cabinet at z = 1.5 blocks the direct line to the
        // table.
        Assert.True(CoverReach.TryApproach(new Vector3(0, 0, 4), target, 0, out Vector3 stance));
        Assert.InRange(Flat(stance - target).magnitude, .9f, 1.5f);
        // The stance is 0.9 to 1.5 m from the target, and an x offset over 0.8 shows it went round
        // to a side rather than through the cabinet.
        Assert.True(Mathf.Abs(stance.x) > .8f, stance.ToString());
    }

    [Fact]
    public void NativeMeleeHitsOnlyInTheAttackWindowOncePerSwing()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        FlinchMotion motion = actor.GetComponent<FlinchMotion>();
        NativeMelee melee = new NativeMelee(actor.PhysicsRoot, actor.GetComponent<Enemy>());
        Vector3 hand = motion.Map["hand.R"].position;
        // Puts the player right under the right hand, so any strike that is checked will reach
        // them.
        Player.transform.position = new Vector3(hand.x, 0, hand.z);
        // Swing 1 moves from 0.2 to 0.5 but leaves Attack, so no hit lands and health stays 100.
        melee.Tick(State.Attack, .2f, 1, 0, motion, 30);
        melee.Tick(State.Chase, .5f, 1, 0, motion, 30);
        Assert.Equal(100, Player.playerHealth.health);
        // A frame stepping over the whole window still strikes, once.
        melee.Tick(State.Attack, .3f, 2, 0, motion, 30);
        melee.Tick(State.Attack, .7f, 2, 0, motion, 30);
        Assert.Equal(70, Player.playerHealth.health);
        Player.tumble.TumbleRequest(false, false);
        // A further tick of the same swing after a tumble request deals nothing more.
        melee.Tick(State.Attack, .8f, 2, 0, motion, 30);
        Assert.Equal(70, Player.playerHealth.health);
        // The next swing may strike the same player again.
        melee.Tick(State.Attack, .4f, 3, 0, motion, 30);
        melee.Tick(State.Attack, .5f, 3, 0, motion, 30);
        Assert.Equal(40, Player.playerHealth.health);
    }

    [Fact]
    public void DamageIsResistedOutsideRageOnlyAndOnlyRealLossEnrages()
    {
        Stage.Level();
        FlinchActor actor = Stage.Summon();
        EnemyHealth health = actor.GetComponent<EnemyHealth>();
        // Outside rage a blow is halved, and 1 halves to nothing. No health is lost, so no forced
        // pursuit starts.
        health.Hurt(1, Vector3.forward); // halved to nothing
        Assert.Equal(400, actor.CurrentHealth);
        Assert.False(actor.ForcedPursuit);
        // 100 halved takes 50 (400 to 350), and this real loss forces pursuit.
        health.Hurt(100, Vector3.forward);
        Assert.Equal(350, actor.CurrentHealth);
        Assert.True(actor.ForcedPursuit);
        // Now enraged, it takes the full 100 (350 to 250).
        health.Hurt(100, Vector3.forward);
        Assert.Equal(250, actor.CurrentHealth);
    }

    [Fact]
    public void NaturalRollSkipsClientsAndModdedSlotsAndAFailedDrawSpendsIt()
    {
        Stage.Level();
        float chance = Plugin.ChanceFirst.Value;
        // GetEnemy is private, so it is called through reflection with the slot's candidate list,
        // the way the director picks an enemy.
        MethodInfo getEnemy = typeof(EnemyDirector).GetMethod("GetEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
        EnemySetup Pick(List<EnemySetup> list) => (EnemySetup)getEnemy.Invoke(EnemyDirector.instance, new object[] { list });
        List<EnemySetup> native = EnemyDirector.instance.enemiesDifficulty1;
        EnemySetup modded = ScriptableObject.CreateInstance<EnemySetup>();
        GameObject moddedPrefab = new GameObject("Modded enemy");
        // The prefab stays inactive and is never saved under a Resources folder.
        moddedPrefab.SetActive(false); // a dormant prefab that no Resources folder holds
        moddedPrefab.AddComponent<EnemyParent>();
        modded.spawnObjects = new List<PrefabRef> { new PrefabRef { Prefab = moddedPrefab } };
        try
        {
            Plugin.NaturalSpawn.Value = true;
            Plugin.ChanceFirst.Value = 1;
            Plugin.NaturalRollUsed = false;
            // A multiplayer non-master client is never swapped: it gets a native pick.
            SemiFunc.Multiplayer = true;
            Photon.Pun.PhotonNetwork.IsMasterClient = false;
            Assert.Contains(Pick(native), native);
            SemiFunc.Multiplayer = false;
            Photon.Pun.PhotonNetwork.IsMasterClient = true;
            // In single player, a list holding only the modded setup is left alone.
            Assert.Same(modded, Pick(new List<EnemySetup> { modded }));
            // The roll is still unspent, so the first native list is swapped for Flinch.
            Assert.Same(Plugin.Setup, Pick(native)); // neither spent the roll
            Plugin.NaturalRollUsed = false;
            // At chance 0 the draw fails, and a failed draw still spends the roll...
            Plugin.ChanceFirst.Value = 0;
            Assert.Contains(Pick(native), native);
            Plugin.ChanceFirst.Value = 1;
            // ...so even at chance 1 the native list is no longer swapped this level.
            Assert.Contains(Pick(native), native);
        }
        finally { Plugin.ChanceFirst.Value = chance; Plugin.NaturalSpawn.Value = false; }
    }

    [Fact]
    public void SoundBankThrowsOnABrokenOrMissingWav()
    {
        // A unique temporary directory keeps runs from sharing files.
        string directory = Path.Combine(Path.GetTempPath(), "flinch-audio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(directory, "Audio"));
        string first = Path.Combine(directory, "Audio", "hurt1.wav");
        // Four bytes are not a valid WAV, so loading throws InvalidDataException or a type derived
        // from it.
        File.WriteAllBytes(first, new byte[] { 1, 2, 3, 4 });
        Assert.ThrowsAny<InvalidDataException>(() => SoundBank.Load(directory));
        File.Delete(first);
        // With the file gone, the loader throws a missing-file error instead.
        Assert.Throws<FileNotFoundException>(() => SoundBank.Load(directory));
    }

    [Fact]
    public void FieldsNamesAMissingFieldEveryTime()
    {
        var hit = new HurtCollider.Hit();
        // Run twice, so the message names the type and field on a repeated lookup as well, not
        // only on the first. The + marks HurtCollider's nested Hit type.
        for (int i = 0; i < 2; i++)
            Assert.Contains("HurtCollider+Hit.cooldwn", Assert.Throws<MissingFieldException>(() => Fields.Get<float>(hit, "cooldwn")).Message);
        Assert.Throws<MissingFieldException>(() => Fields.Set(hit, "cooldwn", 1f));
    }
}
