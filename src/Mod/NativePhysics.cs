/*
 * Builds and runs a networked physics enemy inside the host game's enemy framework.
 * NativePhysics.Build gives an enemy root a Rigidbody, grab and impact components, colliders and a
 * PhotonView, and routes impact events into EnemyRigidbody's handlers. NativePresenceCycle sits
 * next to an EnemyParent. On the master client or in singleplayer it drives the spawn and despawn
 * timers and relocates a stalled actor through a recovery RPC. It streams that state to other
 * clients, which accept it only from the master and only when its epoch and recovery serial are
 * not older than their own. NativeRoaming uses a RoamClock to decide when to choose a new navmesh
 * destination near a level point.
 */
using UnityEngine;
using UnityEngine.Events;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;

namespace Flinch.Mod;

public static class NativePhysics
{
    /// <summary>
    /// bones[0] is read in the collider loop, so bones must hold at least one element. Colliders
    /// under bones[0] become triggers, and every other collider stays solid. Components are added
    /// without checking for existing ones, so Build should run once per root.
    /// </summary>
    public static void Build(GameObject go, Enemy enemy, Transform follow, Transform[] bones)
    {
        go.tag = "Enemy";
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 12f;
        rb.useGravity = true;
        // The body starts kinematic, and nothing in Build turns physics on.
        rb.isKinematic = true;
        rb.linearDamping = 0.4f;
        rb.angularDamping = 5f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
        var centerOfMass = new GameObject("Center of Mass").transform;
        centerOfMass.SetParent(go.transform, false);
        centerOfMass.localPosition = new Vector3(0f, .8f, -.15f);

        var view = go.AddComponent<PhotonView>();
        var transformView = go.AddComponent<PhotonTransformView>();
        var roomCheck = go.AddComponent<RoomVolumeCheck>();
        roomCheck.CheckPosition = new Vector3(0f, 1.1f, 0f);
        var phys = go.AddComponent<PhysGrabObject>();
        phys.overrideTagsAndLayers = false;
        phys.ignoreGrabPointCentering = true;
        var valuable = go.AddComponent<NotValuableObject>();
        valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
        // The preset mass is copied from the Rigidbody (12), so the grab preset and the body
        // report the same mass.
        valuable.physAttributePreset.mass = rb.mass;
        valuable.hasHealth = false;
        valuable.healthDestroy = false;
        valuable.particleColors = new Gradient();
        valuable.particleColors.SetKeys(new GradientColorKey[]{
            new(new Color(.30f,.34f,.05f),0),new(new Color(.16f,.19f,.02f),1)
        }, new GradientAlphaKey[]{new(1,0),new(1,1)});
        var impact = go.AddComponent<PhysGrabObjectImpactDetector>();
        // The chained assignment sets all four disable flags to true.
        impact.particleDisable = impact.slidingDisable = impact.destroyDisable = impact.playerHurtDisable = true;

        var rigidbody = go.AddComponent<EnemyRigidbody>();
        rigidbody.enemy = enemy;
        rigidbody.followTarget = follow;
        rigidbody.gravity = true;
        rigidbody.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
        rigidbody.grabForceNeeded.amount = .1f;
        rigidbody.grabTimeNeeded = .35f; rigidbody.grabStun = rigidbody.grabOverride = true;
        rigidbody.grabPositionStrength = rigidbody.grabRotationStrength = .08f;
        rigidbody.grabTimeMax = 3f;
        rigidbody.positionSpeedIdle = 3f; rigidbody.positionSpeedChase = 6f;
        rigidbody.positionSpeedLerpIdle = rigidbody.positionSpeedLerpChase = 30f;
        rigidbody.rotationSpeedIdle = 3f; rigidbody.rotationSpeedChase = 4f; rigidbody.rotationSpeedDamping = 15f;
        rigidbody.speedResetCurve = AnimationCurve.EaseInOut(0f,0f,1f,1f);
        rigidbody.distanceWarpIdle = rigidbody.distanceWarpChase = 100f;
        rigidbody.notMovingDistance = .015f;
        // These two values are written through Fields.Set by field name instead of as public
        // members.
        Fields.Set(rigidbody, "disableFollowPositionResetSpeed", 10f);
        Fields.Set(rigidbody, "disableFollowRotationResetSpeed", 10f);
        // Every event is given a new UnityEvent before the AddListener calls below, so those calls
        // always have an event to attach to.
        rigidbody.onImpactLight = new UnityEvent(); rigidbody.onImpactMedium = new UnityEvent();
        rigidbody.onImpactHeavy = new UnityEvent(); rigidbody.onTouchPlayer = new UnityEvent();
        rigidbody.onTouchPlayerGrabbedObject = new UnityEvent(); rigidbody.onTouchPhysObject = new UnityEvent();
        rigidbody.onGrabbed = new UnityEvent();
        impact.onAllImpacts = new UnityEvent(); impact.onImpactLight = new UnityEvent();
        impact.onImpactMedium = new UnityEvent(); impact.onImpactHeavy = new UnityEvent();
        impact.onAllBreaks = new UnityEvent(); impact.onBreakLight = new UnityEvent();
        impact.onBreakMedium = new UnityEvent(); impact.onBreakHeavy = new UnityEvent();
        impact.onDestroy = new UnityEvent(); impact.onHurtColliderHit = new UnityEvent();
        // The detector's light, medium and heavy impact tiers are forwarded to the matching
        // EnemyRigidbody handlers.
        impact.onImpactLight.AddListener(rigidbody.LightImpact);
        impact.onImpactMedium.AddListener(rigidbody.MediumImpact);
        impact.onImpactHeavy.AddListener(rigidbody.HeavyImpact);
        // With the Minimum combine mode, contact friction is at most 0.08 whatever the other
        // surface uses.
        var material = new PhysicsMaterial("Flinch physics") {
            dynamicFriction=.08f, staticFriction=.08f, bounciness=0f,
            frictionCombine=PhysicsMaterialCombine.Minimum
        };
        // One material for every state, so friction and bounce do not change when the enemy is
        // stunned, grabbed or jumping.
        rigidbody.ColliderMaterialDefault = rigidbody.ColliderMaterialDisabled =
            rigidbody.ColliderMaterialStunned = rigidbody.ColliderMaterialGrabbed =
            rigidbody.ColliderMaterialJumping = material;

        // The torso capsule is centred at y 0.995 with height 1.92, so it spans about y 0.035 to
        // 1.955. The head spans 1.67 to 2.37, which overlaps the torso top.
        Capsule(go, "Torso", new Vector3(0f,.995f,-.30f), .34f, 1.92f, material);
        Capsule(go, "Head", new Vector3(0f,2.02f,.24f), .35f, .7f, material);
        var feet = new GameObject("Feet support");
        feet.transform.SetParent(go.transform,false); feet.layer=go.layer; feet.tag="Phys Grab Object";
        var pad=feet.AddComponent<BoxCollider>();
        // With a centre of 0.06 and a height of 0.12, the pad's bottom sits at the root's origin
        // height and its top at 0.12.
        pad.center=new Vector3(0f,.06f,-.10f); pad.size=new Vector3(.64f,.12f,.64f);
        pad.sharedMaterial=material;
        feet.AddComponent<PhysGrabObjectCollider>();
        // This runs before the collider loop, so any colliders it adds under the root are also
        // tagged and given grab colliders there.
        WallSafety.AddHitShapes(bones,go.layer);

        // Inactive children are included. The GetComponent check keeps the capsules and the pad,
        // which already have a PhysGrabObjectCollider, from getting a second one.
        foreach (var collider in go.GetComponentsInChildren<Collider>(true)) {
            if (collider.transform.IsChildOf(bones[0])) collider.isTrigger = true;
            collider.gameObject.tag="Phys Grab Object";
            if (!collider.GetComponent<PhysGrabObjectCollider>()) collider.gameObject.AddComponent<PhysGrabObjectCollider>();
        }
        // The observed list holds the transform view, the grab object and the impact detector.
        view.ObservedComponents = new System.Collections.Generic.List<Component>{transformView,phys,impact};
        view.Synchronization = ViewSynchronization.ReliableDeltaCompressed;
    }

    /// <summary>
    /// Creates a child on the root's layer with one capsule collider and a grab collider, tagged
    /// like the other grab parts.
    /// </summary>
    static void Capsule(GameObject root, string name, Vector3 center, float radius, float height, PhysicsMaterial material)
    {
        var go=new GameObject(name);
        go.transform.SetParent(root.transform,false); go.layer=root.layer; go.tag="Phys Grab Object";
        var capsule=go.AddComponent<CapsuleCollider>();
        capsule.center=center; capsule.radius=radius; capsule.height=height; capsule.sharedMaterial=material;
        go.AddComponent<PhysGrabObjectCollider>();
    }
}

/// <summary>
/// Execution order 250 runs this Update after scripts at the default order 0. Epoch counts
/// master-side native spawns and recoverySerial counts recoveries. Both are sent with every
/// placement, recovery and stream packet, and older values are rejected. A recoveryHealth of -1
/// means no recovery is pending.
/// </summary>
[DefaultExecutionOrder(250)]
public sealed class NativePresenceCycle : MonoBehaviourPunCallbacks, IPunObservable
{
    private EnemyParent parent; private FlinchActor actor;
    /// <summary>
    /// pause is the number of seconds before the spawned timer starts counting down. checkAt is the
    /// next time for the proximity scan, and close holds that scan's result.
    /// </summary>
    private float pause, checkAt; private bool initialized, close; private int recoveryHealth = -1;
    public int Epoch; public int RecoverySerial => recoverySerial;
    private float recoveryCooldown;
    private int recoverySerial;

    private void Awake()
    {
        // Requires a FlinchActor child that carries an EnemyStateSpawn. Otherwise AddListener is
        // called on null.
        parent=GetComponent<EnemyParent>(); actor=GetComponentInChildren<FlinchActor>(true);
        actor.GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnNativeSpawn);
    }

    public void Initialize()
    {
        // The flag makes Initialize run once. Only the master or a singleplayer host rolls timers;
        // other clients receive them through OnPhotonSerializeView.
        if (initialized) return; initialized=true;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            parent.SpawnedTimer=Random.Range(parent.SpawnedTimeMin,parent.SpawnedTimeMax);
            // The pause is 180 to 240 seconds (3 to 4 minutes × 60), or 0 when the director's
            // debug flag is set.
            pause=Fields.Get<bool>(EnemyDirector.instance,"debugNoSpawnedPause")?0:Random.Range(3f,4f)*60f;
            if (actor.TestSummon) Fields.Set(parent,"firstSpawnPointUsed",true);
            else {
                parent.Despawn(); parent.DespawnedTimer=Random.Range(2f,5f); actor.SetPresence(false);
            }
        }
    }

    /// <summary>
    /// Runs on every client through the OnSpawn listener, but only the master bumps Epoch and
    /// broadcasts the placement.
    /// </summary>
    public void OnNativeSpawn()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            Epoch++;
            pause=Fields.Get<bool>(EnemyDirector.instance,"debugNoSpawnedPause")?0:Random.Range(3f,4f)*60f;
        }
        // Pending recovery health is applied before NativeSpawn, and the flag tells the actor this
        // spawn is a recovery.
        if (recoveryHealth>0) actor.RestoreRecoveryHealth(recoveryHealth);
        actor.NativeSpawn(recoveryHealth>0);
        if (SemiFunc.IsMasterClientOrSingleplayer() && Fields.Get<bool>(parent,"Spawned"))
        {
            // hp is read, and recoveryHealth is cleared on the master. Other clients clear it when
            // PlacementRPC arrives.
            int hp=actor.CurrentHealth; recoveryHealth=-1;
            if (SemiFunc.IsMultiplayer()) photonView.RPC("PlacementRPC",RpcTarget.All,actor.transform.position,Epoch,recoverySerial,hp);
            else PlacementRPC(actor.transform.position,Epoch,recoverySerial,hp);
        }
    }

    /// <summary>
    /// Returns true only when a relocation has started. It refuses while the stall is unconfirmed,
    /// the cooldown is running, or the actor is observed, held, paused or seen.
    /// </summary>
    public bool TryStuckRecovery()
    {
        if (!initialized || !actor || !actor.ConfirmedStall || !SemiFunc.IsMasterClientOrSingleplayer()
            || !Fields.Get<bool>(parent,"Spawned") || recoveryCooldown>0f || actor.ObservedOrHeld
            || actor.RecoveryPaused || actor.SeenByAnyPlayer()) return false;
        int hp=actor.CurrentHealth; if (hp<=0) return false;
        // If no recovery placement is found, retries are held back for 2 seconds.
        if (!SpawnPlacement.Recovery(actor.PhysicsRoot.position,actor.PhysicsRoot.rotation,out _)) { recoveryCooldown=2f; return false; }
        // Sends serial+1, and RecoveryRPC adopts it. The despawn below then leads through Update's
        // DespawnedTimer countdown to Spawn and OnNativeSpawn, which applies the stored health.
        if (SemiFunc.IsMultiplayer()) photonView.RPC("RecoveryRPC",RpcTarget.All,hp,recoverySerial+1);
        else RecoveryRPC(hp,recoverySerial+1);
        parent.Despawn(); parent.DespawnedTimer=2f; actor.SetPresence(false);
        Plugin.Instance?.CombatLog("FLINCH_RECOVERY: blocked travel -> native Robe relocation, hp="+hp);
        return true;
    }

    [PunRPC] private void RecoveryRPC(int hp,int serial,PhotonMessageInfo info=default)
    {
        // By precedence, the sender check applies only in multiplayer, but a serial below the
        // current one is rejected everywhere. An equal serial is accepted.
        if (SemiFunc.IsMultiplayer() && info.Sender!=PhotonNetwork.MasterClient||serial<recoverySerial) return;
        recoverySerial=serial;
        // Example: with a health field of 100, hp 150 is stored as 100 and hp 0 as 1. The
        // 15-second cooldown blocks an immediate second recovery.
        recoveryHealth=Mathf.Clamp(hp,1,actor.GetComponent<EnemyHealth>().health); recoveryCooldown=15f;
        Fields.Set(parent,"firstSpawnPointUsed",true);
    }
    [PunRPC] private void PlacementRPC(Vector3 position,int epoch,int serial,int hp,PhotonMessageInfo info=default)
    {
        if (SemiFunc.IsMultiplayer() && info.Sender!=PhotonNetwork.MasterClient) return;
        // A stale epoch or serial is ignored, and equal values pass. Clearing recoveryHealth stops
        // a later spawn from reapplying it.
        if (epoch<Epoch||serial<recoverySerial) return; Epoch=epoch; recoverySerial=serial; recoveryHealth=-1;
        Fields.Set(parent,"Spawned",true); actor.RestoreRecoveryHealth(hp); actor.SyncNativePlacement(position);
    }

    private void Update()
    {
        // Every client mirrors presence from Spawned, and only the master runs the timers below.
        if (!actor || !actor.Ready || !initialized || actor.Dying || !Plugin.ActiveLevel()) return;
        bool spawned=Fields.Get<bool>(parent,"Spawned"); actor.SetPresence(spawned);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        recoveryCooldown=Mathf.Max(0f,recoveryCooldown-Time.deltaTime);
        if (Time.time>=checkAt)
        {
            // The scan runs at most once per second. Distance is measured on the horizontal plane,
            // so a player 15 m away and 30 m above still counts as within 20 m.
            checkAt=Time.time+1f; close=false; parent.GetRoomVolume();
            foreach (var player in SemiFunc.PlayerGetList())
                if (WorldQueries.Living(player) && Vector3.ProjectOnPlane(player.transform.position-actor.PhysicsRoot.position,Vector3.up).magnitude<=20f) close=true;
            foreach (var spot in Fields.Get<System.Collections.Generic.List<PlayerDeathSpot>>(GameDirector.instance,"PlayerDeathSpots"))
                if (spot && Vector3.ProjectOnPlane(spot.transform.position-actor.PhysicsRoot.position,Vector3.up).magnitude<=20f) close=true;
            Fields.Set(parent,"playerClose",close);
            // Being close resets the director's spawn idle pause timer to 0.
            if (close) Fields.Set(EnemyDirector.instance,"spawnIdlePauseTimer",0f);
        }
        if (spawned)
        {
            if (actor.CanNativeLeave && SemiFunc.EnemyForceLeave(actor.GetComponent<Enemy>()))
                actor.BeginNativeLeave();
            if (parent.SpawnedTimer<=0f)
            {
                // Once the timer reaches 0, the despawn waits until nobody is close and the actor
                // is neither observed nor held. Until then the actor stays spawned.
                if (!close && !actor.ObservedOrHeld) { parent.Despawn(); actor.SetPresence(false); }
            }
            else if (pause>0f) pause=Mathf.Max(0f,pause-Time.deltaTime);
            else if (!close && !actor.ObservedOrHeld) parent.SpawnedTimer=Mathf.Max(0f,parent.SpawnedTimer-Time.deltaTime);
        }
        else
        {
            parent.DespawnedTimer-=Time.deltaTime;
            // Spawn is looked up by name through AccessTools and called once the despawned timer
            // reaches 0.
            if (parent.DespawnedTimer<=0f) AccessTools.Method(typeof(EnemyParent),"Spawn").Invoke(parent,null);
        }
    }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // Twelve values are written, and the reader must take them in exactly this order and type.
        if (stream.IsWriting) {
            stream.SendNext(initialized); stream.SendNext(pause); stream.SendNext(parent.SpawnedTimer);
            stream.SendNext(parent.DespawnedTimer); stream.SendNext(Fields.Get<bool>(parent,"Spawned"));
            stream.SendNext(Epoch);
            stream.SendNext(Fields.Get<bool>(parent,"firstSpawnPointUsed"));
            var spawnPoint=Fields.Get<LevelPoint>(parent,"firstSpawnPoint");
            // A LevelPoint reference is sent as a presence flag plus a position, and receivers
            // match it back to a local point.
            stream.SendNext((bool)spawnPoint); stream.SendNext(spawnPoint?spawnPoint.transform.position:Vector3.zero);
            stream.SendNext(recoveryHealth); stream.SendNext(recoveryCooldown); stream.SendNext(recoverySerial);
        } else {
            bool wasInitialized=(bool)stream.ReceiveNext(); float requestedPause=(float)stream.ReceiveNext();
            float spawnedTimer=(float)stream.ReceiveNext(),despawnedTimer=(float)stream.ReceiveNext(); bool spawned=(bool)stream.ReceiveNext();
            int receivedEpoch=(int)stream.ReceiveNext();
            bool used=(bool)stream.ReceiveNext(); bool hasSpawnPoint=(bool)stream.ReceiveNext();
            Vector3 spawnPosition=(Vector3)stream.ReceiveNext();
            int respawnHealth=(int)stream.ReceiveNext(); float cooldown=(float)stream.ReceiveNext();
            int serial=(int)stream.ReceiveNext();
            // All values are read before this check, so the stream is consumed even when the
            // packet is rejected.
            if (info.Sender!=PhotonNetwork.MasterClient||receivedEpoch<Epoch||serial<recoverySerial) return;
            recoverySerial=serial;
            initialized=wasInitialized; pause=requestedPause; parent.SpawnedTimer=spawnedTimer; parent.DespawnedTimer=despawnedTimer;
            Fields.Set(parent,"Spawned",spawned); Epoch=receivedEpoch;
            recoveryHealth=respawnHealth; recoveryCooldown=Mathf.Max(0f,cooldown);
            if (initialized && !spawned && actor) actor.RestoreDormantReadiness();
            Fields.Set(parent,"firstSpawnPointUsed",used);
            if (!used && hasSpawnPoint) {
                // Takes the first level point within 0.2 m of the sent position.
                foreach (var point in SemiFunc.LevelPointsGetAll()) if (point && Vector3.Distance(point.transform.position,spawnPosition)<.2f) {
                    Fields.Set(parent,"firstSpawnPoint",point); break;
                }
            }
            if (actor&&actor.Ready) actor.SetPresence(spawned);
        }
    }

    public override void OnMasterClientSwitched(Player player)
    {
        base.OnMasterClientSwitched(player);
        // Runs only when the local player becomes master, so the new master takes over dormant
        // readiness and first-spawn-point registration.
        if (actor&&player==PhotonNetwork.LocalPlayer)
        {
            if (initialized && !Fields.Get<bool>(parent,"Spawned")) actor.RestoreDormantReadiness();
            if (!Fields.Get<bool>(parent,"firstSpawnPointUsed") && !Fields.Get<LevelPoint>(parent,"firstSpawnPoint"))
                EnemyDirector.instance.FirstSpawnPointAdd(parent);
            actor.OnMasterClientSwitched(player);
        }
    }
}

/// <summary>
/// Wraps a RoamClock. Pause does nothing, and Avoid ignores its arguments and only starts a new 2
/// to 5 second idle.
/// </summary>
public sealed class NativeRoaming
{
    private readonly Enemy enemy; private UnityEngine.Vector3 destination;
    private readonly Flinch.Core.RoamClock clock=new();
    public NativeRoaming(Enemy enemy){this.enemy=enemy;clock.Idle(UnityEngine.Random.Range(2f,5f));}
    public bool Waiting => !clock.Selected;
    public UnityEngine.Vector3 Goal => destination;
    public float[] Capture()=>clock.Capture();
    public void Restore(UnityEngine.Vector3 goal,float selected,float idle,float blocked)
    {destination=goal; clock.Restore(selected,idle,blocked);}
    public void Pause(){}
    public void ChangeRoute()=>clock.Idle(UnityEngine.Random.Range(2f,5f));
    public void Avoid(UnityEngine.Vector3 point, float seconds) => ChangeRoute();
    /// <summary>
    /// Returns body whenever no goal is selected, so the caller stays put while waiting.
    /// </summary>
    public UnityEngine.Vector3 Destination(UnityEngine.Vector3 body,float dt, bool clearingObstacle=false)
    {
        var rigidbody=Fields.Get<EnemyRigidbody>(enemy,"Rigidbody");
        float blockedTime=rigidbody?Fields.Get<float>(rigidbody,"notMovingTimer"):0f;
        // While an obstacle is being cleared, the current goal is kept and the clock is not
        // ticked.
        if (clearingObstacle && clock.Selected) return destination;
        float remainingDistance=UnityEngine.Vector3.Distance(body,destination);
        // && binds tighter than ||. A random 2 to 5 second wait is used when the body is within 2
        // m of the goal, or when it has been blocked for over 1 s and the clock's blocked time
        // ends this tick. Otherwise the wait is 2. Example: 1.5 m from the goal gives a random
        // wait.
        float replacementWait=clock.Selected && (remainingDistance<2f
            || blockedTime>1f && clock.BlockedRemaining<=dt)?UnityEngine.Random.Range(2f,5f):2f;
        bool ready=clock.Tick(dt,remainingDistance,blockedTime,false,SemiFunc.EnemySpawnIdlePause(),replacementWait);
        if (ready) {
            // Tries a level point 5 to 15 m away, then any point within 999 m.
            var point=SemiFunc.LevelPointGet(body,5f,15f); if(!point) point=SemiFunc.LevelPointGet(body,0f,999f);
            // The point is jittered up to 3 m and snapped to the navmesh within 5 m. The
            // Default-layer raycast requires ground within 5 m below it. Otherwise the clock idles
            // 2 to 5 seconds before the next try.
            if(point&&UnityEngine.AI.NavMesh.SamplePosition(point.transform.position+UnityEngine.Random.insideUnitSphere*3f,out var hit,5f,UnityEngine.AI.NavMesh.AllAreas)
                && UnityEngine.Physics.Raycast(hit.position,UnityEngine.Vector3.down,5f,UnityEngine.LayerMask.GetMask("Default"))){destination=hit.position;clock.Select();Plugin.Instance.CombatLog("FLINCH_ROAM: Robe level point selected");}
            else clock.Idle(UnityEngine.Random.Range(2f,5f));
        } return clock.Selected?destination:body;
    }
}
