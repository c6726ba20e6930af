/*
 * Tests Photon sync between the master's Flinch and a peer's copy of the prefab. Each test
 * serializes the master's FlinchActor and NativePresenceCycle into write streams, turns this
 * client into a non-master multiplayer client, and spawns a second copy of Plugin.Prefab through
 * REPOLib. It then feeds that copy read streams built from the written arrays. The tests check
 * that a peer sends back exactly what it read, hides a body reported as despawned, releases its
 * model offset on becoming master, and follows a ducking root under a low lintel. Multiplayer and
 * IsMasterClient are shared settings, so every test restores them in finally.
 */
using Flinch.Core;
using Flinch.Mod;
using Photon.Pun;
using UnityEngine;

namespace Flinch.Tests.Scenarios;

public class SyncTests
{
    [Fact]
    public void APeerReadingTheMastersStreamTakesItsStateAndKnowledge()
    {
        Stage.Level();
        FlinchActor master = Stage.Summon();
        StandIn.Run(1);
        StandInLevel.FaceAway(master.PhysicsRoot.position);
        // Waiting for Stalk means the snapshot carries a state other than the first Observe.
        Assert.True(Stage.RunUntil(() => Stage.StateOf(master) == State.Stalk, 5));
        // The hit lands before serializing, so the health loss and its effect on the state are in
        // the snapshot.
        master.GetComponent<EnemyHealth>().Hurt(40, Vector3.forward);
        StandIn.Frame();
        var info = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, master.photonView);
        // The true argument makes these write streams, and ToArray later yields their values in
        // the order they were written.
        PhotonStream actorStream = new(true, null), cycleStream = new(true, null);
        master.OnPhotonSerializeView(actorStream, info);
        master.ActorRoot.GetComponent<NativePresenceCycle>().OnPhotonSerializeView(cycleStream, info);
        try
        {
            // This client's own copy of the network prefab, fed by the master's streams.
            SemiFunc.Multiplayer = true;
            PhotonNetwork.IsMasterClient = false;
            GameObject copy = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(Plugin.Prefab, Vector3.zero, Quaternion.identity, 0, new object[] { true });
            StandIn.Frame();
            FlinchActor peer = copy.GetComponentInChildren<FlinchActor>();
            NativePresenceCycle cycle = copy.GetComponent<NativePresenceCycle>();
            // Before any stream arrives, the peer copy is not Ready.
            Assert.False(peer.Ready);
            info = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, peer.photonView); // no transit delay
            // In this test the presence cycle reads its snapshot before the actor does.
            cycle.OnPhotonSerializeView(new PhotonStream(false, cycleStream.ToArray()), info);
            peer.OnPhotonSerializeView(new PhotonStream(false, actorStream.ToArray()), info);
            // What the peer would now send is what it was sent: state, timers, knowledge, health.
            PhotonStream actorEcho = new(true, null), cycleEcho = new(true, null);
            peer.OnPhotonSerializeView(actorEcho, info);
            cycle.OnPhotonSerializeView(cycleEcho, info);
            // Arrays equal element by element mean every written field came through the round trip
            // unchanged.
            Assert.Equal(actorStream.ToArray(), actorEcho.ToArray());
            Assert.Equal(cycleStream.ToArray(), cycleEcho.ToArray());
            StandIn.Frame();
            // One frame on the received data alone is enough for the peer to reach this state.
            Assert.Equal(State.RageTransition, Stage.StateOf(peer)); // the damage forced a pursuit
            Assert.Equal(380, peer.CurrentHealth);
            // The positions must be exactly equal, not just close.
            Assert.Equal(master.PhysicsRoot.position, peer.PhysicsRoot.position);
        }
        finally
        {
            SemiFunc.Multiplayer = false;
            PhotonNetwork.IsMasterClient = true;
        }
    }

    /// This client's copy of the network prefab, fed the master's streams as a peer's would be, the
    /// actor's first or the presence cycle's first.
    static FlinchActor Peer(FlinchActor master, bool actorFirst, out GameObject copy)
    {
        var info = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, master.photonView);
        PhotonStream actorStream = new(true, null), cycleStream = new(true, null);
        master.OnPhotonSerializeView(actorStream, info);
        master.ActorRoot.GetComponent<NativePresenceCycle>().OnPhotonSerializeView(cycleStream, info);
        SemiFunc.Multiplayer = true;
        PhotonNetwork.IsMasterClient = false;
        copy = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(Plugin.Prefab, Vector3.zero, Quaternion.identity, 0, new object[] { true });
        StandIn.Frame();
        FlinchActor peer = copy.GetComponentInChildren<FlinchActor>();
        NativePresenceCycle cycle = copy.GetComponent<NativePresenceCycle>();
        info = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, peer.photonView);
        // actorFirst chooses which stream is read first, so the callers can cover both arrival
        // orders.
        if (actorFirst) peer.OnPhotonSerializeView(new PhotonStream(false, actorStream.ToArray()), info);
        cycle.OnPhotonSerializeView(new PhotonStream(false, cycleStream.ToArray()), info);
        if (!actorFirst) peer.OnPhotonSerializeView(new PhotonStream(false, actorStream.ToArray()), info);
        return peer;
    }

    [Fact]
    public void APeerWhoseFirstSnapshotSaysDespawnedKeepsTheBodyHidden()
    {
        Stage.Level();
        FlinchActor master = Stage.Summon();
        StandIn.Run(1);
        // The master is despawned and its presence cleared before the snapshot, so the peer's
        // first read reports it gone.
        master.ActorRoot.GetComponent<EnemyParent>().Despawn();
        master.SetPresence(false);
        try
        {
            FlinchActor peer = Peer(master, true, out _);
            StandIn.Run(1);
            Assert.True(peer.Ready);
            // Both the visual and the physics root stay inactive after a second of updates.
            Assert.False(peer.GetComponent<FlinchMotion>().Visual.gameObject.activeSelf);
            Assert.False(peer.PhysicsRoot.gameObject.activeSelf);
        }
        finally
        {
            SemiFunc.Multiplayer = false;
            PhotonNetwork.IsMasterClient = true;
        }
    }

    [Fact]
    public void ANewMasterReleasesTheModelItPinnedWhileWatched()
    {
        Stage.Level();
        FlinchActor master = Stage.Summon();
        StandIn.Run(1);
        try
        {
            FlinchActor peer = Peer(master, false, out GameObject copy);
            // Deactivating the master's copy leaves only the peer's copy running from here on.
            master.ActorRoot.gameObject.SetActive(false);
            Transform visual = peer.GetComponent<FlinchMotion>().Visual;
            StandIn.Run(.2f);
            peer.PhysicsRoot.position += new Vector3(0, 0, .5f); // a network correction, hidden while it is watched
            StandIn.Run(.2f);
            // Makes this client master and notifies both components, in the same order for every
            // master switch here.
            PhotonNetwork.IsMasterClient = true;
            copy.GetComponent<NativePresenceCycle>().OnMasterClientSwitched(PhotonNetwork.LocalPlayer);
            peer.OnMasterClientSwitched(PhotonNetwork.LocalPlayer);
            // Looking away ends the watching, so the pinned model can be released.
            StandInLevel.FaceAway(peer.PhysicsRoot.position);
            StandIn.Run(1);
            // A visual within 1 cm of its parent means the hidden offset was released.
            Assert.True(visual.localPosition.magnitude < .01f, visual.localPosition.ToString());
        }
        finally
        {
            SemiFunc.Multiplayer = false;
            PhotonNetwork.IsMasterClient = true;
        }
    }

    [Fact]
    public void APeersRootFollowsTheMasterDuckingUnderALowLintel()
    {
        Stage.Level();
        FlinchActor master = Stage.Summon();
        StandIn.Run(1);
        try
        {
            FlinchActor peer = Peer(master, false, out _);
            master.ActorRoot.gameObject.SetActive(false);
            var info = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, peer.photonView);
            PhotonStream written = new(true, null);
            // A fresh snapshot of the master, which is edited below before the peer reads it.
            master.OnPhotonSerializeView(written, info);
            // A doorway with its lintel at 2.1 m, which the master passed ducking.
            Vector3 from = master.transform.position, ahead = from + new Vector3(0, 0, -3f);
            // With walls at x ±5.8 that are 10 m wide, the gap between them is 1.6 m and lies 1.5
            // m ahead in -z. The block above the gap spans 2.1 m to 3 m and forms the lintel.
            StandInLevel.AddWall(from + new Vector3(-5.8f, 1.5f, -1.5f), new Vector3(10f, 3f, .2f));
            StandInLevel.AddWall(from + new Vector3(5.8f, 1.5f, -1.5f), new Vector3(10f, 3f, .2f));
            StandInLevel.AddWall(from + new Vector3(0, 2.55f, -1.5f), new Vector3(1.6f, .9f, .2f));
            // The indices below follow the order in which OnPhotonSerializeView writes its values.
            object[] moved = written.ToArray();
            moved[1] = ahead; // its root's position
            moved[32] = .45f; // its duck weight
            // The same snapshot is fed for 120 frames, giving the peer time to cover the 3 m
            // through the doorway.
            for (int i = 0; i < 120; i++)
            {
                peer.OnPhotonSerializeView(new PhotonStream(false, moved), info);
                StandIn.Frame();
            }
            // Ending within 0.3 m of the target shows it passed under the lintel rather than
            // stopping at it.
            Assert.True(Vector3.Distance(peer.transform.position, ahead) < .3f, peer.transform.position.ToString());
        }
        finally
        {
            SemiFunc.Multiplayer = false;
            PhotonNetwork.IsMasterClient = true;
        }
    }
}
