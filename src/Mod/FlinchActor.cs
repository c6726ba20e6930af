/*
 * Drives one networked monster. On the master client, or in singleplayer, it senses players, feeds
 * what it finds to a FlinchBrain state machine, steers a physical rigidbody along NavMesh or
 * floor-bridge routes, and sends sounds and hits to every client over Photon RPCs. Other clients
 * take the master's full state from OnPhotonSerializeView, smooth the pose toward it, animate it
 * and play their own local audio. Update does perception, the brain tick and posing each frame,
 * and FixedUpdate does Navigate and the surface motor. Both wait until Start or the first received
 * snapshot sets ready. Setting pathAt or patrolAt to zero is how a method asks for the route to be
 * rebuilt on the next physics step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Flinch.Core;

namespace Flinch.Mod
{
    /// <summary>
    /// The negative execution order runs this component's Update, FixedUpdate and LateUpdate before
    /// scripts at the default order 0, so the brain state and pose are already set when those
    /// scripts run.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class FlinchActor : MonoBehaviourPunCallbacks, IPunObservable
    {
        /// <summary>
        /// Obstacle handler subscribed in Awake. It roars first and holds the idle voice cue for 35
        /// s, so an idle line does not follow right after the roar. EmitSound does nothing off the
        /// master, so on peers this only writes the log line.
        /// </summary>
        private void WarnObstacle(Vector3 point)
        {
            EmitSound(MonsterSound.Roar);
            audioCues.DelayIdle(35f);
            Plugin.Instance.CombatLog("FLINCH_OBSTRUCTION: roar before clearing blocker");
        }

        /// <summary>
        /// Decides the step and voice cues that TickAudio plays each master frame.
        /// </summary>
        private readonly Flinch.Core.AudioCues audioCues = new();
        /// <summary>
        /// Highest audio serial MonsterSoundRPC has accepted. It starts at -1, so the first serial
        /// EmitSound produces, 1, passes.
        /// </summary>
        private int lastAudioSerial = -1;
        /// <summary>
        /// Brain sequence that already played a Hit sound, which limits each attack to one impact
        /// sound.
        /// </summary>
        private int lastImpactSequence = -1;
        /// <summary>
        /// Index (0 to 3) of the last hurt sound played, or -1 before the first one. The hurt
        /// listener uses it so the same sound never plays twice in a row.
        /// </summary>
        private int lastHurt = -1;
        /// <summary>
        /// Sequence of the last RoamBurst that roared, so a burst that lasts many frames roars
        /// once.
        /// </summary>
        private int lastRoarSequence = -1;
        private MonsterAudio audio;
        private int audioSerial;
        private float hurtSoundAt;
        private float ambienceAt;
        /// <summary>
        /// Starts at Dead, which is not Observe, so an actor that is already in Observe on its
        /// first local audio tick still counts as appearing.
        /// </summary>
        private State localPreviousState = State.Dead;
        /// <summary>
        /// Builds up close-range surprise conditions and reports when a surprise sound should play.
        /// </summary>
        private readonly Flinch.Core.RearSurprise surprise = new();

        /// <summary>
        /// Set by the last actor whose Awake finished. It is cleared when that actor starts dying
        /// or is destroyed.
        /// </summary>
        public static FlinchActor Live;
        /// <summary>
        /// Every actor whose Awake finished. OnDestroy removes it.
        /// </summary>
        public static readonly HashSet<FlinchActor> Actors = new();
        /// <summary>
        /// Only read in singleplayer. There it replaces the instantiation-data flag that lets Start
        /// skip the native spawn point.
        /// </summary>
        public bool TestSummon;
        private FlinchBrain brain;
        private FlinchMotion motion;
        private Enemy enemy;
        private EnemyHealth health;
        private EnemyStateStunned stun;
        private EnemyParent parent;
        private NavMeshAgent agent;
        private PlayerAvatar visibleTarget;
        /// <summary>
        /// Last known world position of the target or noise. It is the default route destination
        /// and the point Panic and Retreat move away from.
        /// </summary>
        private Vector3 remembered;
        /// <summary>
        /// Pose received from the master. Peers move toward it each Update, and the master keeps it
        /// equal to its own transform.
        /// </summary>
        private Vector3 networkPosition;
        private Quaternion networkRotation;
        private float perceptionAt;
        private float pathAt;
        private float patrolAt;
        /// <summary>
        /// Time until which the brain's Perception reports provoked. Provoke sets it 0.25 s ahead.
        /// </summary>
        private float provokedUntil;
        private Vector3 patrolPoint;
        private int visibleCount;
        /// <summary>
        /// True while sharedGaze reports any player watching. It stops ordinary movement through
        /// OrdinaryGazeStop.
        /// </summary>
        private bool watched;
        /// <summary>
        /// False until placement finishes (master) or the first ready snapshot arrives (peer).
        /// Update, FixedUpdate and LateUpdate do nothing until then.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Set only after this parent was added to the director's spawned list, so OnDestroy
        /// removes only what it added.
        /// </summary>
        private bool registered;
        /// <summary>
        /// Local clock for the current state. The master copies brain.StateTime into it, and peers
        /// advance it by deltaTime between snapshots.
        /// </summary>
        private float displayPhase;
        private EnemyRigidbody physical;
        private Rigidbody physicalBody;
        private PhysGrabObject grab;
        /// <summary>
        /// Physical body position at the end of the last Update. Movement deltas, DistanceMoved and
        /// the running and patrol checks are measured from it.
        /// </summary>
        private Vector3 previousPhysicalPosition;
        private GazeDriver gaze;
        private Vector3 gazePoint;
        /// <summary>
        /// Time until which the head keeps looking at gazePoint. ObservePlayers sets it 0.7 s ahead
        /// each time a gaze target is chosen.
        /// </summary>
        private float gazeUntil;
        /// <summary>
        /// Time until which the gaze selector prefers gazeProvokerId. RememberContact sets both for
        /// 3 s.
        /// </summary>
        private float gazeProvokerUntil;
        private float lastStuckCheck;
        private float searchStuckChecks;
        private Vector3 searchLastPosition;
        private CoverReach cover;
        private AuthoredAttackPose attackPose;
        private NativeMelee melee;
        private LocalPresentation presentation;
        /// <summary>
        /// Player the monster is going after in cover. It stays set only while cover memory exists
        /// and pursuit is forced or committed.
        /// </summary>
        private PlayerAvatar lowTarget;
        private Vector3 lowPoint;
        private Vector3 noisePoint;
        /// <summary>
        /// World point the authored attack aims at. Update fixes it at the start of a strike and
        /// re-aims it during the early part of the strike.
        /// </summary>
        private Vector3 attackPoint;
        private int soulValue;
        private bool soulSpawned;
        private float navLogAt;
        private NativeRoaming roaming;
        /// <summary>
        /// Velocity, clearance and stair rise from the surface motor's last plan. They are kept
        /// only for the navigation log line and are zeroed at the start of every Navigate.
        /// </summary>
        private Vector3 motorVelocity;
        private float motorClearance;
        private float stairRise;
        private bool passiveHidden;
        private Vector3 shelterPoint;
        private PlayerAvatar encounterTarget;
        private EnemyAvoidance enemyAvoidance;
        private bool travelRequested;
        private bool confirmedStall;
        private bool cartAssistUsed;
        /// <summary>
        /// Last point projected onto the NavMesh. Route planning starts from it, and the agent is
        /// warped back to it after leaving the mesh.
        /// </summary>
        private Vector3 navAnchor;
        private bool hasNavAnchor;
        private bool onNavSurface;
        /// <summary>
        /// True while a planned backtrack to the NavMesh is being followed. BuildGroundRoute keeps
        /// that route unchanged until TrackGround finds the mesh again.
        /// </summary>
        private bool returningToNav;
        /// <summary>
        /// Stops off-mesh positions from being added to the ground trail while a backtrack is
        /// followed, so the trail being walked does not change under it.
        /// </summary>
        private bool freezeGroundTrail;
        /// <summary>
        /// Cached strike stance for pursuit and the keys that make it stale (pursuitTarget,
        /// pursuitId, pursuitVariant). It is replanned at most every 0.45 s unless a key changes.
        /// </summary>
        private Vector3 pursuitStance;
        private Vector3 pursuitTarget;
        private float pursuitPlanAt;
        private bool pursuitPlanned;
        private Vector3 soundDestination;
        private bool soundRouteKnown;
        private float soundScanYaw;
        /// <summary>
        /// Attacker reported by BeginIncomingHit. DamageReceived tries to recognise it only within
        /// 0.1 s of the report.
        /// </summary>
        private PlayerAvatar pendingAggressor;
        private float pendingUntil;
        /// <summary>
        /// For 0.35 s after real damage, FixedUpdate caps the body's upward speed at 1.2 m/s.
        /// </summary>
        private float damageBraceUntil;
        private float avoidTargetUntil;
        private DuckController duck;
        private ObstacleInteractor obstacles;
        /// <summary>
        /// Horizontal velocity that Navigate chose for this physics step. FixedUpdate feeds it to
        /// the surface motor and to obstacle pushing.
        /// </summary>
        private Vector3 movementIntent;
        /// <summary>
        /// True when routeCorners come from a floor bridge rather than the NavMesh. The path cursor
        /// then uses a slightly wider corner tolerance (0.24 instead of 0.22).
        /// </summary>
        private bool floorBridge;
        /// <summary>
        /// Target's last NavMesh position as the game stores it. It is a fallback pursuit
        /// destination and the entry point for cover inspection.
        /// </summary>
        private Vector3 lastTargetNav;
        private Vector3 coverApproachPoint;
        private Vector3 coverStrikePoint;
        private float coverPlanAt;
        private bool coverApproachKnown;
        /// <summary>
        /// True when the approach point is only an inspection entry and not a spot from which a
        /// kick can reach.
        /// </summary>
        private bool coverInspectionOnly;
        /// <summary>
        /// True once the current UnderAttack sequence has reported a result to the brain, so
        /// CoverResult is reported once per strike.
        /// </summary>
        private bool coverStrikeSettled;
        private bool leaving;
        private Vector3 leavePoint;
        /// <summary>
        /// Where the soul drops. It is taken 0.55 m above the body when death begins.
        /// </summary>
        private Vector3 deathPoint;
        private float nextViewReport;
        private int viewReportSequence;
        private bool gazeAnchored;
        private Quaternion gazeAnchorRotation;
        private PlayerAvatar nearbyObserver;
        /// <summary>
        /// For 3 s after NativeSpawn, the master skips the brain tick and all movement so the spawn
        /// pose settles.
        /// </summary>
        private float spawnPoseUntil;
        /// <summary>
        /// Last presence epoch applied from a snapshot. A new epoch teleports the body instead of
        /// smoothing toward it.
        /// </summary>
        private int receivedPresenceEpoch;
        private bool seeking;
        /// <summary>
        /// Deadline of the current search. Both the master and the snapshot keep it as absolute
        /// local time.
        /// </summary>
        private float searchUntil;
        private Vector3 seekPoint;
        /// <summary>
        /// Last brain capture. Posing, audio and melee read it on every client, and peers replace
        /// it from each snapshot.
        /// </summary>
        private BrainSnapshot snapshot = new();
        /// <summary>
        /// Time the target was last seen or touched. -100 makes every "seen within N seconds" test
        /// false.
        /// </summary>
        private float lastSeen = -100f;
        /// <summary>
        /// Time death began, or -1 while alive. Dying, TickDeath and FixedUpdate key off its sign.
        /// </summary>
        private float deathAt = -1f;
        private int targetId = -1;
        /// <summary>
        /// Sequence of the last cover hit received, with the victims already hit in that sequence.
        /// Together they make each victim take damage once per strike on every client.
        /// </summary>
        private int lastHitSequence = -1;
        private readonly HashSet<int> lowHitVictims = new();
        private readonly List<PlayerAvatar> visible = new();
        private readonly BodySteering steering = new();
        private readonly GazeSelector gazeSelector = new();
        private readonly SearchRoute searchRoute = new();
        private readonly List<GazeCandidate> gazeCandidates = new();
        private int gazeTargetId = -1;
        private int gazeProvokerId = -1;
        private int patrolPointId = -1;
        private readonly SoundMemory sounds = new();
        private readonly SurfaceMotor surfaceMotor = new();
        private readonly TargetKnowledge knowledge = new();
        /// <summary>
        /// Recognition progress from 0 to 1 for each player view ID. ObservePlayers raises it while
        /// the player is seen and lowers it otherwise.
        /// </summary>
        private readonly Dictionary<int, float> recognition = new();
        private float lastActualDamage = -100f;
        /// <summary>
        /// Player that Retreat set aside, and until when. Ordinary sight ignores that player unless
        /// pursuit is forced.
        /// </summary>
        private int avoidedTarget = -1;
        private readonly PathCursor pathCursor = new();
        private float coverLookAt = -1f;
        private int coverStrikeSequence = -1;
        /// <summary>
        /// Foot used for the cover kick. It is always stored as 0 or 1.
        /// </summary>
        private int coverKickSide = 1;
        /// <summary>
        /// Seconds of being stuck, counted only after more than 2 s without movement, that a native
        /// leave may use before it gives up.
        /// </summary>
        private float leaveBlocked = 5f;
        private readonly SharedGaze sharedGaze = new();
        /// <summary>
        /// Latest view report from each remote player's own client. It is keyed by view ID and
        /// trusted for 0.3 s after it arrives.
        /// </summary>
        private readonly Dictionary<int, OwnerView> ownerViews = new();
        /// <summary>
        /// Whether the body is in the level. While false, Update stops after the death check and
        /// FixedUpdate does nothing.
        /// </summary>
        private bool present = true;

        /// <summary>
        /// Awake calls this after melee is created, because the contact handler below subscribes to
        /// melee. Ambience first plays after a whole number of seconds from 90 to 159, since the
        /// int overload of Random.Range excludes its maximum.
        /// </summary>
        private void InitializeAudio()
        {
            audio = new MonsterAudio(PhysicsRoot);
            ambienceAt = Time.time + UnityEngine.Random.Range(90, 160);
            health.onHurt.AddListener(() =>
            {
                // Only the master picks hurt sounds, and at most one every 0.12 s, so several
                // damage events in one frame play once.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || Time.time < hurtSoundAt)
                    return;
                hurtSoundAt = Time.time + 0.12f;
                // Picks a hurt sound other than the last one. With lastHurt 2, Range(0,3) gives 0,
                // 1 or 2, and a 2 shifts up to 3, so the result is 0, 1 or 3. The first pick uses
                // Range(0,4) and can be any of 0 to 3.
                int next = UnityEngine.Random.Range(0, lastHurt < 0 ? 4 : 3);
                if (lastHurt >= 0 && next >= lastHurt)
                    next++;
                lastHurt = next;
                EmitSound((MonsterSound)lastHurt);
            });
            health.onDeathStart.AddListener(() => audio.Stop());
            // The master plays the impact itself. A peer whose local melee touched a victim asks
            // the master, which checks the request in ImpactRequestRPC before playing the sound.
            melee.Contact += victim =>
            {
                if (!victim)
                    return;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    ImpactSound(snapshot.Sequence);
                else
                    photonView.RPC(nameof(ImpactRequestRPC), RpcTarget.MasterClient, victim.photonView.ViewID, snapshot.Sequence);
            };
        }

        /// <summary>
        /// Master-only cue source. Its sounds reach clients through EmitSound, so every client
        /// hears the same roars, steps and voice lines.
        /// </summary>
        private void TickAudio()
        {
            if (snapshot.State == State.Dead)
            {
                audio.Stop();
                return;
            }
            if (snapshot.State == State.RoamBurst && snapshot.Sequence != lastRoarSequence)
            {
                lastRoarSequence = snapshot.Sequence;
                audioCues.DelayIdle(35f);
                EmitSound(MonsterSound.Roar);
            }
            // Steps only count in moving states, and in RoamBurst only after 0.55 s, and only when
            // a ray 0.5 m long cast down from 0.2 m above the root hits ground. A body in the air
            // makes no footsteps.
            bool grounded = (snapshot.State == State.Idle || snapshot.State == State.Stalk
                || snapshot.State == State.Chase || snapshot.State == State.Retreat
                || (snapshot.State == State.RoamBurst && displayPhase >= 0.55f))
                && WorldQueries.Raycast(PhysicsRoot.position + Vector3.up * 0.2f, Vector3.down, 0.5f, out _);
            var cue = audioCues.Tick(Time.deltaTime, visibleCount > 0,
                snapshot.State == State.Patrol, grounded, motion.GaitPhase,
                audio.VoiceBusy, motion.DistanceMoved);
            if (cue.Step)
                EmitSound(MonsterSound.Step);
            if (cue.Voice == VoiceCue.Detect)
                EmitSound(MonsterSound.Detect);
            else if (cue.Voice == VoiceCue.Lost)
                EmitSound(UnityEngine.Random.value < 0.5f ? MonsterSound.VoiceLost1 : MonsterSound.VoiceLost2);
            else if (cue.Voice == VoiceCue.Idle)
                EmitSound(MonsterSound.Idle);
        }

        /// <summary>
        /// Runs on every client and decides sounds that depend on the local player only. These play
        /// through audio.Play directly and never through the master's serial.
        /// </summary>
        private void TickLocalAudio()
        {
            if (snapshot.State == State.Dead)
            {
                audio.Stop();
                return;
            }
            audio.Pursuit = snapshot.State == State.Chase || snapshot.State == State.Attack
                || snapshot.State == State.UnderAttack || snapshot.State == State.RoamBurst;
            // Speed passed to breathing is horizontal metres per second. The divisor is kept at
            // 0.001 or more so a zero deltaTime cannot divide by zero.
            audio.Breathing(NativeBehaviour.Breathing(snapshot.State,
                motion.DistanceMoved / Mathf.Max(Time.deltaTime, 0.001f), present));
            // Trigger exactly when the transition starts and not a second time for
            // its completed Observe effect.
            bool appeared = snapshot.State == State.Observe && localPreviousState != State.Observe;
            localPreviousState = snapshot.State;
            PlayerAvatar player = PlayerAvatar.instance;
            if (!WorldQueries.Living(player) || !Plugin.ActiveLevel())
                return;
            Vector3 eye = WorldQueries.Eye(player);
            Vector3 toFlinch = motion.Map["head"].position - eye;
            float distance = toFlinch.magnitude;
            // Close means the head is less than 1.8 m from the local player's eye with a clear
            // line between them.
            bool closeInView = distance < 1.8f && WorldQueries.Clear(eye, motion.Map["head"].position);
            // Quiet movement means moving outside Observe while behind the player. A dot below
            // -0.2 between the player's forward and the direction to the head puts the monster in
            // the rear half, past a small margin.
            bool quietMovement = closeInView && motion.DistanceMoved > 0.001f && snapshot.State != State.Observe
                && Vector3.Dot(WorldQueries.Forward(player), toFlinch.normalized) < -0.2f;
            bool appearing = closeInView && appeared && !CoverReach.Hidden(player)
                && WorldQueries.WatchedFromFront(player, motion.Map["head"].position,
                    PhysicsRoot.position + Vector3.up * 1.2f, PhysicsRoot);
            if (surprise.Tick(Time.deltaTime, quietMovement, appearing))
                audio.Play((MonsterSound)UnityEngine.Random.Range(13, 18));
            if (Time.time >= ambienceAt)
            {
                // The next ambience check is rescheduled 160 to 279 s ahead whether or not this
                // one plays. It plays only when ambient sound is enabled, the player is more than
                // 8 m away and a 65% roll passes.
                ambienceAt = Time.time + UnityEngine.Random.Range(160, 280);
                if (Plugin.AmbientSound.Value && distance > 8f && UnityEngine.Random.value < 0.65f)
                    audio.Play(MonsterSound.Ambience);
            }
        }

        /// <summary>
        /// Master only. It plays at most one Hit for each brain sequence, whether the melee
        /// contact, a peer request or a cover kick triggers it.
        /// </summary>
        private void ImpactSound(int sequence)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || sequence == lastImpactSequence)
                return;
            lastImpactSequence = sequence;
            EmitSound(MonsterSound.Hit);
        }

        /// <summary>
        /// The master accepts a peer's impact request only if the sender owns the victim, the
        /// sequence is the current one, the brain is in Attack and the victim's aim point is within
        /// 3.5 m of the body. A stale or distant report plays nothing.
        /// </summary>
        [PunRPC]
        private void ImpactRequestRPC(int victim, int sequence, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.IsMultiplayer())
                return;
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(victim);
            if (!player || player.photonView.Owner != info.Sender || sequence != snapshot.Sequence
                || snapshot.State != State.Attack)
                return;
            if (Vector3.Distance(PlayerBody.Aim(player), PhysicsRoot.position) > 3.5f)
                return;
            ImpactSound(sequence);
        }

        /// <summary>
        /// The new serial is one above the larger of the local counter and the last accepted
        /// serial. A new master whose own counter is 3 but which last accepted 40 sends 41, so
        /// peers do not drop it as old.
        /// </summary>
        private void EmitSound(MonsterSound sound)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            audioSerial = Mathf.Max(audioSerial, lastAudioSerial) + 1;
            if (SemiFunc.IsMultiplayer())
                photonView.RPC(nameof(MonsterSoundRPC), RpcTarget.All, (int)sound, audioSerial);
            else
                MonsterSoundRPC((int)sound, audioSerial);
        }

        /// <summary>
        /// Accepts sounds only from the current master, only with a serial higher than any seen
        /// before, and only with an index from 0 to 10. A sound that arrives while Dead still uses
        /// up its serial.
        /// </summary>
        [PunRPC]
        private void MonsterSoundRPC(int sound, int serial, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && info.Sender != PhotonNetwork.MasterClient)
                return;
            if (serial <= lastAudioSerial || sound < 0 || sound > 10 || audio == null)
                return;
            lastAudioSerial = serial;
            if (snapshot.State != State.Dead)
                audio.Play((MonsterSound)sound);
        }

        /// <summary>
        /// True while InspectUnder is walking to a known approach point still more than 0.3 m away.
        /// Navigate lets InspectUnder move instead of holding position only in this case.
        /// </summary>
        private bool CoverSidestepping(Vector3 body) =>
            brain.State == State.InspectUnder && lowTarget && coverApproachKnown
            && Vector3.Distance(coverApproachPoint, body) > 0.3f;

        /// <summary>
        /// Works out four flags for the brain's Perception: cover search allowed, cover hunt, kick
        /// ready and standing on the approach point. It also keeps the approach point current.
        /// Replanning waits for coverPlanAt and happens only when no usable approach exists. It
        /// tries a kick approach first, then an inspection entry, then standing in place when
        /// within 2.25 m and less than 0.65 m in height of the cover.
        /// </summary>
        public (bool, bool, bool, bool) PlanCover(float now)
        {
            Vector3 bestFoot;
            // A kick is possible only when enraged and one of the feet can reach within 0.75 m of
            // the remembered cover point.
            bool kick = brain.Enraged && CoverReach.CanReach(PhysicsRoot, lowTarget, out bestFoot)
                && Vector3.Distance(bestFoot, lowPoint) <= 0.75f;
            bool searchCover = brain.Enraged && knowledge.CoverKnown(now) && WorldQueries.Living(lowTarget);
            bool hunting = knowledge.CoverKnown(now) && (brain.ForcedPursuit || brain.Capture().ChaseCommitted);
            bool approaching = brain.State == State.Chase || (brain.State == State.InspectUnder && !coverApproachKnown);
            if (searchCover && approaching && now >= coverPlanAt
                && (!coverApproachKnown || !CoverReach.ApproachUsable(PhysicsRoot.position, coverApproachPoint,
                    lowPoint, coverInspectionOnly)))
            {
                coverPlanAt = now + .7f;
                coverApproachKnown = false;
                if (CoverReach.TryApproach(PhysicsRoot.position, lowPoint, brain.Capture().CoverFailures,
                    out Vector3 approach))
                {
                    // An approach more than 0.35 m from the old one restarts the settle timer and
                    // forces a new route. A smaller shift keeps both.
                    if (Vector3.Distance(approach, coverApproachPoint) > .35f)
                    {
                        coverLookAt = -1;
                        pathAt = 0;
                    }
                    coverApproachPoint = approach;
                    coverApproachKnown = true;
                    coverInspectionOnly = false;
                }
                else if (CoverReach.TryInspectionEntry(PhysicsRoot.position, lowPoint,
                    lastTargetNav, out Vector3 entry))
                {
                    if (Vector3.Distance(entry, coverApproachPoint) > .35f)
                    {
                        coverLookAt = -1;
                        pathAt = 0;
                    }
                    coverApproachPoint = entry;
                    coverApproachKnown = true;
                    coverInspectionOnly = true;
                }
                else if (Vector3.Distance(PhysicsRoot.position, lowPoint) < 2.25f
                    && Mathf.Abs(PhysicsRoot.position.y - lowPoint.y) < .65f)
                {
                    coverApproachPoint = PhysicsRoot.position;
                    coverApproachKnown = true;
                    coverInspectionOnly = true;
                    coverLookAt = -1;
                }
            }
            // Without a cover search, kick readiness depends only on reach.
            bool lookReady = kick;
            bool lookSettled = false;
            if (searchCover && coverApproachKnown)
            {
                Vector3 remaining = PhysicsRoot.position - coverApproachPoint;
                // Settled means within 0.42 m vertically and 0.30 m horizontally of the approach
                // point. The kick needs 0.12 s of continuous settling: settled at 10.00 sets
                // coverLookAt to 10.00, the check fails at 10.10 and passes at 10.12.
                lookSettled = Mathf.Abs(remaining.y) <= .42f
                    && Vector3.ProjectOnPlane(remaining, Vector3.up).magnitude <= .30f;
                if (!lookSettled)
                    coverLookAt = -1;
                if (lookSettled && coverLookAt < 0)
                    coverLookAt = now;
                lookReady = kick && lookSettled && coverLookAt >= 0 && now - coverLookAt >= .12f;
            }
            // After at least one failed kick, 1.25 s into InspectUnder and while not sidestepping,
            // a new kick approach is tried from the current position. These tries happen at most
            // every 1.1 s.
            if (searchCover && !lookReady && brain.State == State.InspectUnder
                && brain.Capture().CoverFailures > 0 && brain.StateTime >= 1.25f
                && now >= coverPlanAt && !CoverSidestepping(PhysicsRoot.position))
            {
                coverPlanAt = now + 1.1f;
                if (CoverReach.TryApproach(PhysicsRoot.position, lowPoint,
                        brain.Capture().CoverFailures, PhysicsRoot.position,
                        out Vector3 recoveryApproach))
                {
                    coverApproachPoint = recoveryApproach;
                    coverApproachKnown = true;
                    coverInspectionOnly = false;
                    coverLookAt = -1;
                    pathAt = 0;
                    lookSettled = false;
                }
            }
            return (searchCover, hunting, lookReady, lookSettled);
        }

        /// <summary>
        /// Set only at the very end of Awake. If Awake returned early or threw, Start reports the
        /// spawn as ready and removes the enemy.
        /// </summary>
        public bool InitializationSucceeded { get; private set; }
        /// <summary>
        /// The EnemyRigidbody child moves physically. This transform follows it, so position
        /// queries use the body when it exists.
        /// </summary>
        public Transform PhysicsRoot => physical ? physical.transform : transform;
        public Transform ActorRoot => parent ? parent.transform : transform.parent;

        /// <summary>
        /// Instances under the plugin's cache return before the brain is created. Every per-frame
        /// method then returns at its brain == null check. The order is needed: motion must be
        /// initialised before gaze, cover, attack pose, melee and duck use it, and melee before
        /// InitializeAudio subscribes to it.
        /// </summary>
        public void Awake()
        {
            if (Plugin.Cache && transform.IsChildOf(Plugin.Cache.transform))
                return;

            parent = GetComponentInParent<EnemyParent>();
            motion = GetComponent<FlinchMotion>();
            motion.EnsureInitialized();
            brain = new FlinchBrain(Plugin.BrainSettings());
            enemy = GetComponent<Enemy>();
            health = GetComponent<EnemyHealth>();
            stun = GetComponent<EnemyStateStunned>();
            agent = GetComponent<NavMeshAgent>();
            physical = parent.GetComponentInChildren<EnemyRigidbody>(true);
            physicalBody = physical.GetComponent<Rigidbody>();
            grab = physical.GetComponent<PhysGrabObject>();
            gaze = new GazeDriver(motion, physical.transform);
            cover = new CoverReach(motion, physical.transform);
            attackPose = new AuthoredAttackPose(motion);
            melee = new NativeMelee(physical.transform, enemy);
            presentation = gameObject.AddComponent<LocalPresentation>();
            InitializeAudio();
            // polish is an instance field initializer, and those run before Awake, so it can be
            // subscribed here.
            health.onHurt.AddListener(polish.Hurt);
            roaming = new NativeRoaming(enemy);
            duck = new DuckController(physical.transform, motion);
            obstacles = new ObstacleInteractor(physical.transform);
            obstacles.Warning += WarnObstacle;
            // A reroute picks a new roaming goal and sets both timers to zero, so the next physics
            // step plans a fresh route.
            obstacles.Reroute += () => { roaming.ChangeRoute(); pathAt = patrolAt = 0; };
            DamageFlash flash = gameObject.AddComponent<DamageFlash>();
            flash.Initialize(motion.Visual, health);
            health.onDeathStart.AddListener(BeginDeath);
            // Impact damage tiers are 10, 30 and 60. Object hits hurt but do not stun.
            health.impactHurt = true;
            health.impactLightDamage = 10;
            health.impactMediumDamage = 30;
            health.impactHeavyDamage = 60;
            health.objectHurt = true;
            health.objectHurtStun = false;
            // An object hit counts as contact with the throwing player only within 0.1 s of real
            // health loss recorded by DamageReceived. A hit that took no health does not reveal
            // its source.
            health.onObjectHurt.AddListener(() =>
            {
                if (Time.time - lastActualDamage < .1f)
                    RememberContact(Fields.Get<PlayerAvatar>(health, "onObjectHurtPlayer"));
            });
            networkPosition = transform.position;
            networkRotation = transform.rotation;
            // Hidden until Start or the first ready snapshot shows it.
            motion.Visual.gameObject.SetActive(false);
            InitializationSucceeded = true;
            Live = this;
            Actors.Add(this);
        }

        /// <summary>
        /// Zero resistance while enraged, otherwise the configured calm value. Update repeats the
        /// same call every master frame.
        /// </summary>
        public void ApplyDamageResistance()
        {
            if (brain != null)
                health.OverrideDamageResistance(brain.Enraged ? 0f : Plugin.CalmResistance.Value, .25f);
        }

        /// <summary>
        /// Master-only reaction to real health loss. It is ignored after death has begun or once
        /// health is 0.
        /// </summary>
        public void DamageReceived()
        {
            if (brain == null || !SemiFunc.IsMasterClientOrSingleplayer() || deathAt >= 0f
                || Fields.Get<int>(health, "healthCurrent") <= 0)
                return;
            lastActualDamage = Time.time;
            // Starts the 0.35 s window in which FixedUpdate caps upward speed, so the hit does not
            // throw the body up.
            damageBraceUntil = Time.time + .35f;
            Plugin.Instance.CombatLog("FLINCH_AGGRESSION: actual health loss -> Damage");
            // The pending attacker is tried only inside its 0.1 s window. If that fails and no
            // target is known, a noise is heard 2 m back along the hurt direction with radius 6. A
            // horizontal hurt direction shorter than 0.1 m (square below 0.01) gives no noise.
            if ((Time.time >= pendingUntil || !RememberContact(pendingAggressor)) && knowledge.Id < 0)
            {
                Vector3 hit = Vector3.ProjectOnPlane(
                    Fields.Get<Vector3>(health, "hurtDirection"), Vector3.up);
                if (hit.sqrMagnitude > .01f)
                    Hear(PhysicsRoot.position - hit.normalized * 2f, 6f);
            }
            // The snapshot is captured at once so this frame's posing and audio already use the
            // state that damage caused.
            brain.ReceiveDamage();
            snapshot = brain.Capture();
            displayPhase = brain.StateTime;
        }

        /// <summary>
        /// Master-only reaction to a player grabbing the body. ContactRules decides from whether
        /// this player is among the grabbers.
        /// </summary>
        private void Provoke(PlayerAvatar player, bool physicalTouch = false)
        {
            if (brain == null || deathAt >= 0f || !SemiFunc.IsMasterClientOrSingleplayer() || !WorldQueries.Living(player)
                || !ContactRules.Provokes(grab.playerGrabbing.Any(g => g.playerAvatar == player)))
                return;
            if (!brain.ForcedPursuit)
                Plugin.Instance.CombatLog("FLINCH_AGGRESSION: explicit grab attempt -> Provocation");
            // Provocation reaches the brain through the provoked perception flag for 0.25 s, and
            // also right away through ReceiveProvocation.
            provokedUntil = Time.time + .25f;
            RememberContact(player, physicalTouch);
            brain.ReceiveProvocation();
            snapshot = brain.Capture();
            displayPhase = brain.StateTime;
        }

        /// <summary>
        /// Coroutine that waits for the level generator and enemy director. It then registers the
        /// enemy with the director, reports it to the generator and waits for generation to finish.
        /// After that the master places the body and puts it on the NavMesh, and only then sets
        /// ready.
        /// </summary>
        private IEnumerator Start()
        {
            while (!LevelGenerator.Instance || !EnemyDirector.instance)
                yield return null;
            if (!InitializationSucceeded)
            {
                ReportSpawnReady();
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    Remove();
                yield break;
            }

            // Registration goes in the director's spawned list once, and the parent is marked set
            // up and spawned, so native systems treat it like their own enemies.
            parent.transform.SetParent(LevelGenerator.Instance.EnemyParent.transform, true);
            List<EnemyParent> enemies = Fields.Get<List<EnemyParent>>(EnemyDirector.instance, "enemiesSpawned");
            if (!enemies.Contains(parent))
                enemies.Add(parent);
            registered = true;
            Fields.Set(parent, "Enemy", enemy);
            Fields.Set(parent, "SetupDone", true);
            Fields.Set(parent, "Spawned", true);
            // The generator's count is reported before waiting for generation, on both this path
            // and the failure path.
            ReportSpawnReady();
            while (!LevelGenerator.Instance.Generated)
                yield return null;

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // In multiplayer the first instantiation value is the debug flag. In singleplayer
                // TestSummon replaces it. A debug spawn stays where it was created.
                bool debug = photonView.InstantiationData is { Length: > 0 }
                    && (bool)photonView.InstantiationData[0];
                if (!SemiFunc.IsMultiplayer())
                    debug = TestSummon;
                if (!debug)
                {
                    EnemyDirector.instance.FirstSpawnPointAdd(parent);
                    LevelPoint point = Fields.Get<LevelPoint>(parent, "firstSpawnPoint");
                    if (!point)
                    {
                        Plugin.Notice("Для Нелюдима нет штатной точки появления");
                        Remove();
                        yield break;
                    }
                    transform.position = point.transform.position;
                }
                // A body that is neither on the NavMesh nor able to warp there is removed, because
                // navigation needs an anchor.
                agent.enabled = true;
                if (!agent.isOnNavMesh && !agent.Warp(transform.position))
                {
                    Plugin.Notice("Нелюдим не смог встать на навигацию уровня");
                    Remove();
                    yield break;
                }
                // The first NavMesh anchor and ground-trail point are the spawn position, so a
                // later backtrack has somewhere to return to.
                agent.nextPosition = transform.position;
                navAnchor = agent.nextPosition;
                hasNavAnchor = true;
                groundTrail.Record(ToKnowledgePoint(transform.position), true);
                ready = true;
                networkPosition = transform.position;
                networkRotation = transform.rotation;
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                physical.transform.SetPositionAndRotation(transform.position, transform.rotation);
                physical.gameObject.SetActive(true);
                physicalBody.isKinematic = false;
                grab.spawned = true;
                previousPhysicalPosition = physical.transform.position;
            }
            // On peers ready is still false here, so the model stays hidden until the first ready
            // snapshot.
            SetVisual(ready);
            parent.GetComponent<NativePresenceCycle>().Initialize();
            if (SemiFunc.IsMasterClientOrSingleplayer() && TestSummon)
                Plugin.Notice("Нелюдим призван");
        }

        /// <summary>
        /// Only counts while the level is still being generated. It raises the generator's
        /// spawned-enemy counter and invokes its private EnemySpawnReady through reflection.
        /// </summary>
        private static void ReportSpawnReady()
        {
            if (!LevelGenerator.Instance.Generated)
            {
                Fields.Set(LevelGenerator.Instance, "EnemiesSpawned", Fields.Get<int>(LevelGenerator.Instance, "EnemiesSpawned") + 1);
                AccessTools.Method(typeof(LevelGenerator), "EnemySpawnReady").Invoke(LevelGenerator.Instance, null);
            }
        }

        /// <summary>
        /// Shows or hides the model and every collider under the physical body, inactive ones
        /// included.
        /// </summary>
        private void SetVisual(bool show)
        {
            motion.Visual.gameObject.SetActive(show);
            foreach (Collider collider in physical.GetComponentsInChildren<Collider>(true))
                collider.enabled = show;
        }

        /// <summary>
        /// Order matters here. Observation is published before the death check, so peers keep
        /// reporting. A dying actor stops after TickDeath. An absent one stops before any posing.
        /// </summary>
        private void Update()
        {
            if (brain == null)
                return;
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            if (!ready)
                return;
            PublishObservation();
            if (TickDeath(master))
                return;
            if (!present)
                return;
            // The master takes a fresh gaze tally before the brain decides anything.
            if (master)
                RefreshObservation();

            Vector3 before = previousPhysicalPosition;
            if (master)
            {
                // Outside an active level, or during the spawn pose window, the master stops here,
                // before the brain tick and posing.
                if (!Plugin.ActiveLevel() || Time.time < spawnPoseUntil)
                    return;
                WorldHearing.PollSoloVoice();
                // Sight is checked every 0.08 s, not every frame.
                if (Time.time >= perceptionAt)
                {
                    perceptionAt = Time.time + .08f;
                    Perceive();
                }
                // Death is taken from deathAt or the native dead flag. When only the native flag
                // is set, deathAt is backdated by the time already spent in the current state.
                bool dead = deathAt >= 0 || Fields.Get<bool>(health, "dead");
                if (dead && deathAt < 0)
                    deathAt = Time.time - brain.StateTime;
                // The native Enemy fields are written each frame. The freeze and teleport timers
                // count down and stop at 0.
                Fields.Set(enemy, nameof(Enemy.Stunned),
                    stun.stunTimer > 0f || (dead && SemiFunc.IsMasterClientOrSingleplayer()));
                Fields.Set(enemy, nameof(Enemy.FreezeTimer),
                    Mathf.Max(0f, Fields.Get<float>(enemy, nameof(Enemy.FreezeTimer)) - Time.deltaTime));
                Fields.Set(enemy, nameof(Enemy.TeleportedTimer),
                    Mathf.Max(0f, Fields.Get<float>(enemy, nameof(Enemy.TeleportedTimer)) - Time.deltaTime));
                // Lifted counts only when a grabber is strong enough. ApplyLiftGate then holds
                // weaker grabbers back.
                bool lifted = Fields.Get<bool>(physical, nameof(EnemyRigidbody.grabbed)) && CanLiftNow();
                ApplyLiftGate();
                if (grab.playerGrabbing.Count > 0)
                    Provoke(grab.playerGrabbing[0].playerAvatar, true);
                UpdateTracking(Time.time);
                // Reach is tested with the attack variant whose lowest bit is flipped
                // (AttackVariant ^ 1). Pursuit and the snap check test the same variant.
                bool inReach = CanStartMovingStrike(visibleTarget, brain.AttackVariant ^ 1, out Vector3 moving);
                bool provoked = Time.time < provokedUntil;
                (bool searchCover, bool hunting, bool lookReady, bool lookSettled) = PlanCover(Time.time);
                // A running chase needs a speed fraction above 1, sight within the last 6 s and
                // more than 2 mm of horizontal movement since the last frame.
                bool runningChase = brain.State == State.Chase && brain.SpeedFraction > 1f
                    && Time.time - lastSeen < 6f
                    && Vector3.ProjectOnPlane(PhysicsRoot.position - before, Vector3.up).magnitude > .002f;
                bool patrolMotion = brain.State == State.Idle
                    && Vector3.ProjectOnPlane(PhysicsRoot.position - before, Vector3.up).magnitude > .001f;
                bool coverContact = PlayerBody.OpenLowTarget(visibleTarget);
                // The target counts as unreachable except while a strike can start, while a cover
                // look is ready, and for 1.1 s after real route progress toward the same target.
                bool unreachable = !inReach && !lookReady
                    && (progressTarget != knowledge.Id || Time.time >= progressUntil);
                brain.Tick(Time.deltaTime,
                    new Flinch.Core.Perception(visibleCount, watched,
                        inReach, provoked,
                        Time.time - lastSeen < 6f || searchCover,
                        stun.stunTimer > 0f || lifted, dead,
                        searchCover, lookReady, passiveHidden,
                        runningChase, patrolMotion, hunting, lookSettled,
                        coverContact, unreachable));
                snapshot = brain.Capture();
                displayPhase = brain.StateTime;
                // At the start of each UnderAttack sequence the kick is marked unresolved and the
                // strike point is taken from lowPoint. The foot is the preferred one, or if none
                // is preferred it alternates by failure count: 3 failures gives side 1. For the
                // first 0.14 s the strike point keeps following lowPoint, and after that it stays
                // fixed.
                if (snapshot.State == State.UnderAttack)
                {
                    if (coverStrikeSequence != snapshot.Sequence)
                    {
                        coverStrikeSequence = snapshot.Sequence;
                        coverStrikeSettled = false;
                        coverStrikePoint = lowPoint;
                        int bestFoot = CoverReach.PreferredFoot(PhysicsRoot, lowPoint, snapshot.CoverFailures);
                        coverKickSide = bestFoot >= 0
                            ? bestFoot : snapshot.CoverFailures % 2;
                    }
                    if (snapshot.StateTime < .14f)
                        coverStrikePoint = lowPoint;
                }
                enemy.CurrentState = dead
                    ? (EnemyState)11
                    : stun.stunTimer > 0f || lifted
                        ? (EnemyState)9
                        : brain.Enraged ? (EnemyState)4 : (EnemyState)2;
                // On the first frame of an Attack the strike point is the one the reach test
                // found. Until authored phase 0.32 it is re-aimed while a strike is still
                // possible, and after that it stays fixed.
                if (inReach && snapshot.State == State.Attack && snapshot.StateTime < Time.deltaTime)
                    attackPoint = moving;
                else if (snapshot.State == State.Attack && AuthoredPhase(State.Attack, snapshot.StateTime) < .32f
                    && CanStartMovingStrike(visibleTarget, snapshot.AttackVariant, out Vector3 current))
                    attackPoint = current;
                health.OverrideDamageResistance(brain.Enraged ? 0f : Plugin.CalmResistance.Value, .25f);
            }
            else
            {
                // Peers cover part of the remaining gap each frame at a rate of deltaTime × 18,
                // capped at 1: at 60 fps that is 0.3 of the gap. WallSafety limits the move, and
                // rotation changes only when the new pose is clear.
                displayPhase += Time.deltaTime;
                Vector3 offset = Vector3.Lerp(transform.position, networkPosition, Mathf.Min(1f, Time.deltaTime * 18f)) - transform.position;
                transform.position = WallSafety.Move(transform.position, transform.rotation, offset, duck.Weight);
                if (WallSafety.ClearPose(transform.position, networkRotation, duck.Weight))
                    transform.rotation = Quaternion.Slerp(transform.rotation, networkRotation, Mathf.Min(1f, Time.deltaTime * 18f));
            }

            // The authored clip phase is seconds in every state except Attack. There the time is
            // scaled by 1.1 / AttackSeconds, so with AttackSeconds 2.2 one real second gives phase
            // 0.5.
            float phase = AuthoredPhase(snapshot.State, displayPhase);
            motion.State = snapshot.State;
            motion.StateTime = phase;
            motion.Panic = snapshot.GroupAlarm;
            motion.AttackVariant = snapshot.AttackVariant;
            // DistanceMoved is horizontal only. Backwards changes only after more than 1 mm of
            // movement (square above 1e-6), so standing still keeps the last value.
            Vector3 delta = physical.transform.position - before;
            delta.y = 0f;
            motion.DistanceMoved = delta.magnitude;
            previousPhysicalPosition = physical.transform.position;
            if (delta.sqrMagnitude > .000001f)
                motion.Backwards = Vector3.Dot(PhysicsRoot.forward, delta) < 0f;

            // While observed, the pose freezes as it is. Sampling, polish, ducking, cover posing,
            // arm safety and foot planting are skipped. Attack pose, gaze and presentation still
            // run.
            bool standing = snapshot.State == State.Observe;
            if (!standing)
            {
                motion.Sample(Time.deltaTime);
                polish.Apply(motion, physical.transform, Time.deltaTime);
                if (snapshot.State != State.Dead && snapshot.State != State.Stunned)
                    duck.Pose(motion);
            }
            attackPose.Pose(snapshot.State, phase, attackPoint, snapshot.Sequence,
                snapshot.AttackVariant, Time.deltaTime);
            gaze.Update(Time.time < gazeUntil, gazePoint, Time.deltaTime,
                Mathf.Lerp(1f, .25f, duck.Weight));
            if (!standing)
            {
                cover.Pose(snapshot.State, phase, snapshot.State == State.UnderAttack ? coverStrikePoint : lowPoint,
                    Time.deltaTime, coverKickSide);
                WallSafety.Arms(motion);
                motion.PlantFeet();
            }
            presentation.Tick(motion.Map["head"], PhysicsRoot, grab, snapshot.State != State.Dead, Time.deltaTime);

            // Melee runs on every client. Its contacts go through the master check in
            // InitializeAudio.
            melee.Tick(snapshot.State, phase, snapshot.Sequence,
                snapshot.AttackVariant, motion, snapshot.AttackDamage);
            if (master)
                TickAudio();
            TickLocalAudio();
            // Each frame of UnderAttack the master tries a kick hit. The first hit reports success
            // once. With no hit by 0.72 s into the state it reports failure once and asks for a
            // new approach.
            if (master && brain.State == State.UnderAttack)
            {
                if (TryLowHit(snapshot.AttackDamage))
                {
                    if (!coverStrikeSettled)
                        brain.CoverResult(true);
                    coverStrikeSettled = true;
                }
                if (!coverStrikeSettled && brain.StateTime >= .72f)
                {
                    brain.CoverResult(false);
                    coverStrikeSettled = true;
                    RepositionCover();
                }
            }
        }

        /// <summary>
        /// The master's perception pass, called every 0.08 s from Update.
        /// </summary>
        private void Perceive()
        {
            ObservePlayers();
        }

        /// <summary>
        /// True if any living grabber has a strength upgrade that passes LiftGate against the
        /// configured minimum. The upgrade is read from the stats dictionary by Steam ID, and 0 is
        /// used when there is no stats manager, no ID or no entry.
        /// </summary>
        public bool CanLiftNow()
        {
            if (grab == null || grab.playerGrabbing.Count == 0)
                return false;
            Dictionary<string, int> strength = StatsManager.instance
                ? Fields.Get<Dictionary<string, int>>(StatsManager.instance, "playerUpgradeStrength")
                : null;
            foreach (PhysGrabber grabber in grab.playerGrabbing)
            {
                PlayerAvatar player = grabber.playerAvatar;
                if (!WorldQueries.Living(player))
                    continue;
                int value = 0;
                string steamId = Fields.Get<string>(player, nameof(PlayerAvatar.steamID));
                if (strength != null && !string.IsNullOrEmpty(steamId))
                    strength.TryGetValue(steamId, out value);
                if (LiftGate.Allows(value, Plugin.MinimumLiftStrength.Value))
                    return true;
            }
            return false;
        }

        private void ApplyLiftGate()
        {
            // Keep the native grabbed/stunned state truthful, yet big enough that a weak
            // player's force/pull-timer scripts cannot physically lift or move the body.
            bool denied = grab.playerGrabbing.Count > 0 && !CanLiftNow();
            // When lifting is allowed, or nobody grabs, the required force returns to 0.1.
            physical.grabForceNeeded.amount = denied ? float.MaxValue : .1f;
            if (denied)
            {
                Fields.Set(grab, nameof(PhysGrabObject.grabDisplacementCurrent), Vector3.zero);
                Fields.Set(physical, nameof(EnemyRigidbody.grabForceTimer), 0f);
                Fields.Set(physical, nameof(EnemyRigidbody.grabStrengthTimer), 0f);
            }
        }

        /// <summary>
        /// Master physics-step movement. Outputs are cleared first, so any early return leaves no
        /// motor velocity. The method then picks a destination in priority order, rebuilds the
        /// route when pathAt has passed, follows the route corners and filters the direction
        /// through avoidance, carts and ducking. It also sets travelRequested, which stall
        /// detection reads.
        /// </summary>
        private void Navigate()
        {
            movementIntent = Vector3.zero;
            motorVelocity = Vector3.zero;
            stairRise = motorClearance = 0f;
            surfaceMotor.Stop();
            if (!agent.enabled)
                return;

            travelRequested = !RecoveryPaused;
            Vector3 body = physicalBody.position;
            // The root follows the body. Warping to the anchor moves the root, so the root is put
            // back on the body afterwards.
            transform.position = body;
            if (!agent.isOnNavMesh && hasNavAnchor)
            {
                agent.Warp(navAnchor);
                transform.position = body;
            }
            if (!agent.isOnNavMesh)
                return;
            TrackGround(body);
            Flinch.Core.State state = brain.State;
            // State-entry actions run once per change. RoamBurst starts a new route. Retreat
            // forgets its target, sounds and recognition, and sets that player aside for 10 s.
            if (state != lastMoveState)
            {
                if (state == State.RoamBurst)
                {
                    roaming.ChangeRoute();
                    pathAt = 0;
                    routeCorners = Array.Empty<Vector3>();
                }
                if (state == State.Retreat)
                {
                    if (lowTarget)
                        remembered = lowPoint;
                    avoidedTarget = knowledge.Id;
                    avoidTargetUntil = Time.time + 10;
                    roaming.ChangeRoute();
                    knowledge.Forget();
                    leaving = seeking = false;
                    recognition.Clear();
                    patrolPointId = -1;
                    pathAt = patrolAt = 0;
                    routeCorners = Array.Empty<Vector3>();
                    lowTarget = null;
                    sounds.Clear();
                }
                lastMoveState = state;
            }
            bool observing = state == State.Observe;
            bool sidestepping = CoverSidestepping(body);
            // These states, the first 0.55 s of a RoamBurst and an InspectUnder that is not
            // sidestepping keep the body in place.
            bool holdingPosition = state == State.Exhausted || state == State.Stunned
                || state == State.Dead || state == State.LookUnder
                || state == State.UnderAttack || state == State.Attack
                || state == State.Startle
                || (state == State.InspectUnder && !sidestepping)
                || (state == State.RoamBurst && brain.StateTime < .55f);
            bool stopped = observing || holdingPosition || state == State.RageTransition;
            agent.isStopped = stopped;
            // While observed the native body does not turn on its own.
            physical.rotationSpeedIdle = observing ? 0 : 3;
            physical.rotationSpeedChase = observing ? 0 : 4;
            if (stopped)
            {
                if (state == State.Attack)
                {
                    // The strike turns toward its point only before phase 0.32. The attack step
                    // then plans a lunge velocity, which is capped near carts like any other
                    // movement.
                    float phase = AuthoredPhase(state, brain.StateTime);
                    if (phase < .32f)
                        FaceTarget(attackPoint, Time.fixedDeltaTime);
                    Vector3 contactVelocity = attackStep.Plan(body, physicalBody.rotation,
                        attackPoint, phase, snapshot.Sequence, Time.fixedDeltaTime,
                        physicalBody.linearVelocity);
                    movementIntent = obstacles.LimitCartApproach(contactVelocity,
                        Vector3.ProjectOnPlane(physicalBody.linearVelocity, Vector3.up).magnitude);
                    PlanGroundMotion(body, movementIntent);
                    physical.positionSpeedChase = physical.positionSpeedIdle = movementIntent.magnitude;
                    obstacles.Tick(movementIntent, Vector3.ProjectOnPlane(physicalBody.linearVelocity, Vector3.up).magnitude * Time.fixedDeltaTime, Time.fixedDeltaTime, true);
                }
                else
                {
                    if (state == State.LookUnder || state == State.InspectUnder)
                    {
                        FaceTarget(lowPoint, Time.fixedDeltaTime);
                    }
                    obstacles.Tick(Vector3.zero, 0f, Time.deltaTime, false);
                    roaming.Pause();
                    physical.positionSpeedChase = physical.positionSpeedIdle = 0f;
                    // While observed, horizontal velocity and yaw spin are cleared but falling and
                    // tilt are kept, and the root takes the body's rotation.
                    if (observing && !physicalBody.isKinematic)
                    {
                        Vector3 v = physicalBody.linearVelocity;
                        physicalBody.linearVelocity = new Vector3(0f, v.y, 0f);
                        Vector3 a = physicalBody.angularVelocity;
                        physicalBody.angularVelocity = new Vector3(a.x, 0f, a.z);
                        transform.rotation = physical.transform.rotation;
                    }
                }
            }
            else
            {
                // Destination priority: Retreat search, native leave, robe search, cover, visible
                // target, tracked target, sound, then roaming. Panic and the default use
                // remembered.
                Vector3 destination = remembered;
                bool tracking = TrackingActive;
                Vector3 soundDestination = default;
                // A noise is followed only when nothing better is known. While the sound memory is
                // in its scanning phase the body stands and sweeps instead of moving.
                bool soundPursuit = !leaving && !tracking
                    && state != State.Retreat && !visibleTarget && !lowTarget
                    && TrySoundInvestigation(body, out soundDestination);
                if (soundPursuit && ScanSoundSource(body))
                    return;
                // A robe search starts once the target has been out of sight for at least 1 s and
                // is still within the unreachable window.
                bool searching = !tracking && !visibleTarget && !soundPursuit && !lowTarget
                    && SearchKnown && Time.time - lastSeen >= 1 && state != State.Retreat;
                if (brain.Enraged)
                    leaving = false;
                if (state == State.Retreat)
                    destination = SearchDestination(body);
                else if (leaving)
                    destination = NativeLeaveDestination(body);
                else if (searching)
                    destination = RobeSearchDestination(body);
                else if (lowTarget)
                    destination = coverApproachKnown ? coverApproachPoint : lowPoint;
                else if (visibleTarget)
                    destination = VisiblePursuitDestination(body);
                else if (tracking)
                    destination = TrackingDestination(body);
                else if (soundPursuit)
                    destination = soundDestination;
                else if (state == State.Patrol || state == State.Retreat || state == State.RoamBurst
                    || (!visibleTarget && !SearchKnown))
                    destination = onNavSurface
                        ? roaming.Destination(body, Time.fixedDeltaTime, obstacles.Clearing)
                        : navAnchor;
                else if (state == State.Panic)
                {
                    // Panic steps 1.4 m straight away from the remembered point.
                    Vector3 away = transform.position - remembered;
                    away.y = 0f;
                    destination = transform.position + away.normalized * 1.4f;
                }
                // When idle roaming is waiting at its goal, the body requests no travel and drops
                // its route.
                if (!tracking && !leaving && !soundPursuit && !searching && !lowTarget && state == State.Idle
                    && roaming.Waiting && onNavSurface)
                {
                    travelRequested = false;
                    routeCorners = Array.Empty<Vector3>();
                    pathCursor.Reset();
                    obstacles.Tick(Vector3.zero, 0f, Time.fixedDeltaTime, false);
                }
                else
                {
                // Speed scales the player's own walk or sprint speed, 2 and 4 when there is no
                // controller. Calm at fraction 0.5 with walk 2 gives 1 m/s, and enraged at
                // fraction 1.2 with sprint 4 gives 4.8 m/s. Sidestepping is fixed at 1.05 m/s, and
                // live tracking never goes below sprint × SoloRageSpeed.
                float walk = PlayerController.instance ? PlayerController.instance.MoveSpeed : 2f;
                float run = PlayerController.instance ? PlayerController.instance.SprintSpeed : 4f;
                float fraction = Mathf.Abs(brain.SpeedFraction);
                float metersPerSecond = brain.Enraged ? run * fraction : walk * fraction;
                if (sidestepping)
                    metersPerSecond = 1.05f;
                bool liveTracking = tracking && LiveTrackingTarget(Time.time);
                if (liveTracking)
                    metersPerSecond = Mathf.Max(metersPerSecond, run * Plugin.SoloRageSpeed.Value);
                physical.positionSpeedChase = physical.positionSpeedIdle = metersPerSecond;
                agent.speed = metersPerSecond;
                agent.acceleration = brain.Enraged || tracking ? 10f : 4f;
                // Stopping distance is 0.07 m for cover, 0.12 m for a visible or tracked target,
                // 0.25 m for searching, sound, Panic, Idle and Retreat, and 1.12 m otherwise. It
                // is capped at 0.12 m when the goal is more than 0.25 m above or below.
                agent.stoppingDistance = lowTarget
                    ? .07f
                    : visibleTarget || tracking ? .12f
                    : searching || soundPursuit || state == State.Panic || state == State.Idle || state == State.Retreat ? .25f : 1.12f;
                if (Mathf.Abs(destination.y - body.y) > .25f)
                    agent.stoppingDistance = Mathf.Min(agent.stoppingDistance, .12f);
                // Travel counts as requested only above 0.1 m/s and beyond stopping distance plus
                // 0.2 m, so arriving is never seen as a stall.
                travelRequested = metersPerSecond > .1f
                    && Vector3.Distance(destination, body) > agent.stoppingDistance + .2f;
                // BuildGroundRoute pushes pathAt 0.35 s ahead, which limits replanning to that
                // rate unless another method sets pathAt to zero.
                if (Time.time >= pathAt)
                    BuildGroundRoute(body, destination);

                // Off-mesh links are not followed. The step stops and the agent drops its path.
                if (agent.isOnOffMeshLink)
                {
                    agent.isStopped = true;
                    agent.ResetPath();
                    return;
                }

                Vector3 direction = Vector3.zero;
                // Leg lengths run from the body to each later corner. Height only counts beyond
                // 0.32 m, so steps do not lengthen legs: a corner 1 m away and 0.5 m up gives √(1
                // + 0.18²) ≈ 1.016 m.
                float[] legLengths = new float[Mathf.Max(0, routeCorners.Length - 1)];
                for (int i = 0; i < legLengths.Length; i++)
                {
                    Vector3 leg = routeCorners[i + 1] - body;
                    float vertical = Mathf.Max(0f, Mathf.Abs(leg.y) - .32f);
                    legLengths[i] = Mathf.Sqrt(leg.x * leg.x + leg.z * leg.z + vertical * vertical);
                }
                // The cursor returns the last leg passed. Adding 1 gives the next corner, because
                // corner 0 is where the route started.
                int corner = pathCursor.Advance(legLengths,
                    Mathf.Max(.02f, agent.stoppingDistance), floorBridge ? .24f : .22f) + 1;
                RecordRouteProgress(body, destination, corner);
                if (corner < routeCorners.Length)
                {
                    Vector3 toward = Vector3.ProjectOnPlane(routeCorners[corner] - body, Vector3.up);
                    // The last corner uses stopping distance as its settle radius and earlier
                    // corners use 0.14 m. Speed is capped at distance / 0.18: 0.36 m out allows at
                    // most 2 m/s.
                    float settle = corner == routeCorners.Length - 1
                        ? agent.stoppingDistance : .14f;
                    if (toward.magnitude > settle)
                        direction = toward.normalized * Mathf.Min(metersPerSecond, toward.magnitude / .18f);
                }
                PlayerAvatar livePursuit = visibleTarget ? visibleTarget
                    : liveTracking ? LiveTrackingTarget(Time.time)
                    : null;
                // When a strike stance is already available toward a live Stalk or Chase target,
                // the body turns to the aim point and only creeps. Speed is the smaller of the
                // forward part of the route speed, 1.6 and (distance − 0.75) × 4: at 1.0 m that is
                // at most 1 m/s, and at 0.75 m or closer it is 0. travelRequested is cleared, so
                // stall detection ignores the creep.
                bool snapReady = livePursuit
                    && (state == State.Stalk || state == State.Chase)
                    && PlayerBody.TryFaceAttackFrom(body, physicalBody.rotation,
                        motion, livePursuit, brain.AttackVariant ^ 1,
                        out Vector3 facedStance);
                if (snapReady)
                {
                    Vector3 aimPoint = PlayerBody.Aim(livePursuit);
                    FaceTarget(aimPoint, Time.fixedDeltaTime);
                    Vector3 toward = Vector3.ProjectOnPlane(aimPoint - body, Vector3.up);
                    Vector3 forward = toward.normalized;
                    float v = Mathf.Min(
                        Mathf.Max(0f, Vector3.Dot(direction, forward)),
                        1.6f, Mathf.Max(0f, toward.magnitude - .75f) * 4f);
                    direction = forward * v;
                    travelRequested = false;
                }
                // The direction passes through corridor centering, enemy avoidance (created on
                // first use) and the cart bypass. If the bypass turns a non-zero direction into
                // nothing while active, the cart-clearing assist pushes instead, and the flag
                // keeps FixedUpdate from stopping that assist.
                direction = GroundSupport.CenterCorridor(body, direction);
                if (enemyAvoidance == null) enemyAvoidance = new EnemyAvoidance(PhysicsRoot);
                direction = enemyAvoidance.Resolve(direction, Time.fixedDeltaTime);
                Vector3 blocked = direction;
                direction = cartBypass.Resolve(body, destination, direction, Time.fixedDeltaTime);
                if (blocked.sqrMagnitude > .01f && direction.sqrMagnitude < .01f && cartBypass.Active)
                { cartAssistUsed = true; direction = obstacles.ClearCart(blocked, Time.fixedDeltaTime); }
                direction = obstacles.LimitCartApproach(direction,
                    Vector3.ProjectOnPlane(physicalBody.linearVelocity, Vector3.up).magnitude);
                duck.Plan(direction, Time.fixedDeltaTime);
                // The agent's height goes from 2.3 m standing down to 1.75 m fully ducked.
                agent.height = Mathf.Lerp(2.3f, 1.75f, duck.Weight);
                if (direction.sqrMagnitude > .001f)
                {
                    // Steering picks the facing and may bend the direction. It is skipped when the
                    // snap branch has already faced the target.
                    if (!snapReady)
                    {
                        steering.Plan(body, physicalBody.rotation, ref direction,
                            duck.Weight,
                            brain.Enraged || state == State.RoamBurst,
                            Time.fixedDeltaTime, out Quaternion facing);
                        transform.rotation = facing;
                    }
                    PlanGroundMotion(body, direction);
                }
                movementIntent = direction;
                obstacles.Tick(movementIntent, Vector3.ProjectOnPlane(physicalBody.linearVelocity, Vector3.up).magnitude * Time.fixedDeltaTime, Time.fixedDeltaTime, true);
                if (Time.time > navLogAt)
                {
                    navLogAt = Time.time + 3;
                    Plugin.Instance.CombatLog("FLINCH_NAV: state=" + state
                        + ", corners=" + routeCorners.Length
                        + ", desired=" + direction.magnitude.ToString("F2")
                        + ", clearance=" + motorClearance.ToString("F2")
                        + ", motor=" + motorVelocity.magnitude.ToString("F2")
                        + ", actual=" + physicalBody.linearVelocity.magnitude.ToString("F2")
                        + ", kinematic=" + physicalBody.isKinematic
                        + ", duck=" + duck.Weight.ToString("F2")
                        + ", step=" + stairRise.ToString("F2")
                        + ", bridge=" + floorBridge
                        + ", blocker=" + obstacles.Description);
                }
                }
            }
        }

        /// <summary>
        /// Master physics step. Native follow is turned off briefly each step so the custom motor
        /// owns the body. The spawn pose window and gaze stops come before navigation. A confirmed
        /// stall hands recovery to the presence cycle, and rotation is freed while dead, stunned or
        /// lifted.
        /// </summary>
        private void FixedUpdate()
        {
            if (!ready || !present || brain == null || !SemiFunc.IsMasterClientOrSingleplayer() || !Plugin.ActiveLevel()) return;
            physical.DisableFollowPosition(.15f, 10f);
            physical.DisableFollowRotation(.15f, 10f);
            if (Time.time < spawnPoseUntil)
            {
                surfaceMotor.Stop();
                travelWatch.Reset();
                return;
            }
            RefreshObservation();
            if (OrdinaryGazeStop)
            {
                StopForGaze();
                return;
            }
            gazeAnchored = false;
            travelRequested = false;
            cartAssistUsed = false;
            Navigate();
            if (!cartAssistUsed) obstacles.StopCartAssist(Time.fixedDeltaTime);
            bool lifted = Fields.Get<bool>(physical, nameof(EnemyRigidbody.grabbed)) && CanLiftNow();
            // Stall detection counts only steps where travel was requested and recovery is not
            // paused. When recovery succeeds, the stall, travel watch and cart bypass all reset.
            confirmedStall = travelWatch.Tick(ToKnowledgePoint(physicalBody.position),
                PhysicalTravelAttempt && !RecoveryPaused, Time.fixedDeltaTime);
            if (confirmedStall && parent.GetComponent<NativePresenceCycle>()?.TryStuckRecovery() == true)
            {
                confirmedStall = false;
                travelWatch.Reset();
                cartBypass.Reset();
                return;
            }
            physicalBody.constraints = (deathAt >= 0 || stun.stunTimer > 0f) || lifted ? RigidbodyConstraints.None
                : RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            if ((stun.stunTimer > 0f || lifted || deathAt >= 0) || enemy.FreezeTimer > 0f)
                return;
            physical.DisableFollowPosition(.1f, 10f);
            physical.DisableFollowRotation(.1f, 10f);
            if (physicalBody.isKinematic)
                return;
            // The body always stands upright with the root's yaw. A tilt of more than about 2.6°
            // (dot below 0.999) snaps straight to level, and a smaller one is corrected through
            // MoveRotation.
            Quaternion levelRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            if (Vector3.Dot(physicalBody.rotation * Vector3.up, Vector3.up) < .999f)
                physicalBody.rotation = levelRotation;
            else
                physicalBody.MoveRotation(levelRotation);
            physicalBody.angularVelocity = Vector3.zero;
            // Obstacles are pushed only when the intended speed is above 0.2 m/s (square above
            // 0.04).
            if (movementIntent.sqrMagnitude > .04f)
                obstacles.Push();
            // The motor works hardest in Attack (32), then enraged (20), then calm (10).
            surfaceMotor.Apply(physicalBody, movementIntent,
                brain.State == State.Attack ? 32 : brain.Enraged ? 20 : 10, duck.Weight, Time.fixedDeltaTime);
            if (Time.time < damageBraceUntil && physicalBody.linearVelocity.y > 1.2f)
            {
                Vector3 velocity = physicalBody.linearVelocity;
                physicalBody.linearVelocity = new Vector3(velocity.x, 1.2f, velocity.z);
            }
        }

        /// <summary>
        /// Retreat destination chosen from level points. A point is kept until patrolAt passes,
        /// arrival within 0.85 m or being stuck. Candidates are non-truck points more than 0.7 m
        /// away, and in Retreat only points at least 2 m farther from the remembered threat than
        /// the body is. They are ranked by distance plus a recency penalty, and the nearest 24 are
        /// checked for complete NavMesh paths.
        /// </summary>
        private Vector3 SearchDestination(Vector3 body)
        {
            bool arrived = SearchRoute.IsSelected(patrolPointId)
                && Vector3.Distance(body, patrolPoint) < .85f;
            if (arrived)
            {
                searchRoute.Visit(patrolPointId, Time.time);
                patrolAt = 0;
            }
            // Once a second the body checks whether it moved 0.15 m. The fourth check in a row
            // without that movement gives up the point and marks it visited.
            if (Time.time > lastStuckCheck + 1f)
            {
                if (Vector3.Distance(body, searchLastPosition) < .15f && !arrived)
                    searchStuckChecks++;
                else
                    searchStuckChecks = 0;
                lastStuckCheck = Time.time;
                searchLastPosition = body;
                if (searchStuckChecks > 3f)
                {
                    if (SearchRoute.IsSelected(patrolPointId))
                        searchRoute.Visit(patrolPointId, Time.time);
                    patrolAt = 0;
                    searchStuckChecks = 0;
                }
            }
            if (Time.time < patrolAt && SearchRoute.IsSelected(patrolPointId))
                return patrolPoint;
            List<LevelPoint> points = LevelGenerator.Instance ? SemiFunc.LevelPointsGetAll() : null;
            LevelPoint[] candidates = points?.Where(p => p && !p.Truck && Vector3.Distance(p.transform.position, body) > .7f)
                .Where(p => brain.State != State.Retreat || Vector3.Distance(p.transform.position, remembered) > Vector3.Distance(body, remembered) + 2f)
                .OrderBy(p => Vector3.Distance(body, p.transform.position)
                    + searchRoute.RecentPenalty(p.GetInstanceID(), Time.time))
                .Take(24).ToArray()
                ?? Array.Empty<LevelPoint>();
            List<SearchPoint> routes = new();
            Dictionary<int, Vector3> destinations = new();
            foreach (LevelPoint point in candidates)
            {
                int id = point.GetInstanceID();
                NavMeshPath path = new();
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas)
                    || !NavMesh.CalculatePath(agent.nextPosition, hit.position, NavMesh.AllAreas, path)
                    || path.status != NavMeshPathStatus.PathComplete)
                {
                    // Points with no complete path are marked visited, so the recency penalty
                    // pushes them down in later rankings.
                    searchRoute.Visit(id, Time.time);
                    continue;
                }
                float length = 0;
                for (int i = 1; i < path.corners.Length; i++)
                    length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                routes.Add(new SearchPoint(id, length, Vector3.Distance(hit.position, remembered), true));
                destinations[id] = hit.position;
            }
            int chosen = searchRoute.Choose(routes, Time.time,
                snapshot.Encountered && Time.time - lastSeen < 30);
            patrolPointId = chosen;
            patrolPoint = SearchRoute.IsSelected(chosen)
                ? destinations[chosen] : body;
            // When no level point fits in Retreat, the body probes 4 m away from the threat at 0°,
            // ±45° and ±90°. It takes the first probe that is at least 0.8 m farther from the
            // threat and has a complete path, and marks it with int.MinValue as an id that did not
            // come from the level list.
            if (!SearchRoute.IsSelected(chosen) && brain.State == State.Retreat)
            {
                Vector3 away = Vector3.ProjectOnPlane(body - remembered, Vector3.up).normalized;
                if (away.sqrMagnitude < .01f)
                    away = -PhysicsRoot.forward;
                foreach (float angle in new[] { 0f, 45f, -45f, 90f, -90f })
                {
                    Vector3 candidate = body + Quaternion.AngleAxis(angle, Vector3.up) * away * 4f;
                    if (!NavMesh.SamplePosition(candidate, out NavMeshHit nav, 1.5f, NavMesh.AllAreas)
                        || Vector3.Distance(nav.position, remembered) < Vector3.Distance(body, remembered) + .8f)
                        continue;
                    NavMeshPath path = new();
                    if (!NavMesh.CalculatePath(agent.nextPosition, nav.position, NavMesh.AllAreas, path)
                        || path.status != NavMeshPathStatus.PathComplete)
                        continue;
                    patrolPoint = nav.position;
                    patrolPointId = int.MinValue;
                    break;
                }
            }
            // A chosen point is kept for 14 s, and with no selection it tries again after 1 s.
            patrolAt = Time.time + (SearchRoute.IsSelected(patrolPointId) ? 14 : 1);
            return patrolPoint;
        }

        /// <summary>
        /// Checks every living player against the kick's hit test for this sequence and sends each
        /// hit to all clients. One impact sound plays for the whole kick, however many players it
        /// hits.
        /// </summary>
        private bool TryLowHit(int damage)
        {
            bool hit = false;
            foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
            {
                if (!WorldQueries.Living(candidate) || !cover.TryKickHit(PlayerBody.Collider(candidate),
                    brain.StateTime, snapshot.Sequence))
                    continue;
                int victim = candidate.photonView.ViewID;
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC(nameof(FlinchHitRPC), RpcTarget.All,
                        victim, damage, snapshot.Sequence);
                else
                    FlinchHitRPC(victim, damage, snapshot.Sequence);
                hit = true;
            }
            if (hit)
                ImpactSound(snapshot.Sequence);
            return hit;
        }

        /// <summary>
        /// Accepts hits only from the master. A lower sequence is stale, a higher one starts a new
        /// victim set, and a victim already in the set is ignored. Damage and tumble are applied
        /// only by the client that owns the victim, or locally in singleplayer.
        /// </summary>
        [PunRPC]
        private void FlinchHitRPC(int victim, int damage, int sequence,
            PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && info.Sender != PhotonNetwork.MasterClient)
                return;
            if (sequence < lastHitSequence)
                return;
            if (sequence > lastHitSequence)
            {
                lastHitSequence = sequence;
                lowHitVictims.Clear();
            }
            if (!lowHitVictims.Add(victim))
                return;
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(victim);
            if (!WorldQueries.Living(player) || !player.playerHealth)
                return;
            if (!SemiFunc.IsMultiplayer() || player.photonView.IsMine)
            {
                player.playerHealth.Hurt(damage, false, SemiFunc.EnemyGetIndex(enemy));
                PlayerTumble tumble = Fields.Get<PlayerTumble>(player, nameof(PlayerAvatar.tumble));
                // A victim still alive after the damage tumbles for 0.9 s. The push is 12
                // horizontally away from the body plus 1.2 up.
                if (tumble && Fields.Get<int>(player.playerHealth, nameof(PlayerHealth.health)) > 0)
                {
                    tumble.TumbleRequest(true, false);
                    tumble.TumbleOverrideTime(.9f);
                    Vector3 shove = Vector3.ProjectOnPlane(
                        player.transform.position - PhysicsRoot.position, Vector3.up).normalized;
                    tumble.TumbleForce(shove * 12f + Vector3.up * 1.2f);
                }
            }
        }

        /// <summary>
        /// Master writes, peers read, and both sides must keep exactly the same order and count.
        /// Times are sent as ages or remaining durations and rebuilt against the receiver's own
        /// clock. The sound memory must capture five floats and roaming three, matching the reads
        /// below.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                BrainSnapshot state = brain.Capture();
                stream.SendNext(ready);
                stream.SendNext(transform.position);
                stream.SendNext(transform.rotation);
                stream.SendNext(nearbyObserver != null);
                stream.SendNext((int)state.State);
                stream.SendNext((int)state.Cause);
                stream.SendNext(state.StateTime);
                stream.SendNext(state.GroupAlarm);
                stream.SendNext(state.SoloAlarm);
                stream.SendNext(state.RageTime);
                stream.SendNext(state.GroupLostTime);
                stream.SendNext(state.RearmRemaining);
                stream.SendNext(state.AttackRemaining);
                stream.SendNext(state.Sequence);
                stream.SendNext(state.AttackDamage);
                stream.SendNext(state.HitSent);
                stream.SendNext(state.Encountered);
                stream.SendNext(Fields.Get<int>(health, nameof(EnemyHealth.healthCurrent)));
                stream.SendNext(targetId);
                stream.SendNext(gazeTargetId);
                stream.SendNext(gazePoint);
                stream.SendNext(Mathf.Max(0f, gazeUntil - Time.time));
                stream.SendNext(lowPoint);
                stream.SendNext(attackPoint);
                stream.SendNext(soulValue);
                stream.SendNext(soulSpawned);
                stream.SendNext(state.AttackVariant);
                stream.SendNext(state.CoverFailures);
                stream.SendNext(state.LostSight);
                stream.SendNext(state.RetreatRemaining);
                stream.SendNext(state.ChaseCommitted);
                stream.SendNext(state.WanderClock);
                stream.SendNext(duck.Weight);
                stream.SendNext(knowledge.Id);
                stream.SendNext(ToVector3(knowledge.LastSeen));
                stream.SendNext(Mathf.Max(0, Time.time - knowledge.SeenAt));
                stream.SendNext(ToVector3(knowledge.CoverPoint));
                stream.SendNext(Mathf.Max(0, knowledge.CoverUntil - Time.time));
                stream.SendNext(remembered);
                stream.SendNext(Mathf.Max(0, Time.time - lastSeen));
                stream.SendNext(avoidedTarget);
                stream.SendNext(Mathf.Max(0, avoidTargetUntil - Time.time));
                stream.SendNext(deathAt >= 0 ? Time.time - deathAt : -1f);
                stream.SendNext(Mathf.Max(0, Time.time - knowledge.AnchorAt));
                stream.SendNext(hasNavAnchor);
                stream.SendNext(navAnchor);
                // The whole ground trail is sent with a count first. The reader keeps at most 64
                // points but still reads them all.
                KnowledgePoint[] groundPoints = groundTrail.Capture();
                stream.SendNext(groundPoints.Length);
                foreach (KnowledgePoint point in groundPoints)
                    stream.SendNext(ToVector3(point));
                stream.SendNext(returningToNav);
                // While returning to the NavMesh, only corners after the cursor are sent. The
                // reader puts the body's position in front of them.
                Vector3[] returnRoute = returningToNav
                    ? routeCorners.Skip(pathCursor.Next + 1).ToArray() : Array.Empty<Vector3>();
                stream.SendNext(returnRoute.Length);
                foreach (Vector3 point in returnRoute)
                    stream.SendNext(point);
                stream.SendNext(present);
                stream.SendNext(parent.GetComponent<NativePresenceCycle>().Epoch);
                stream.SendNext(seeking);
                stream.SendNext(seekPoint);
                stream.SendNext(Mathf.Max(0, searchUntil - Time.time));
                stream.SendNext(lastTargetNav);
                stream.SendNext(coverApproachKnown);
                stream.SendNext(coverApproachPoint);
                stream.SendNext(coverLookAt >= 0 ? Time.time - coverLookAt : -1f);
                float[] sound = sounds.Capture(Time.time);
                stream.SendNext(noisePoint);
                foreach (float value in sound) stream.SendNext(value);
                stream.SendNext(soundScanYaw);
                stream.SendNext(leaving);
                stream.SendNext(leavePoint);
                stream.SendNext(leaveBlocked);
                stream.SendNext(roaming.Goal);
                foreach (float value in roaming.Capture())
                    stream.SendNext(value);
                stream.SendNext(coverStrikeSequence);
                stream.SendNext(coverStrikeSettled);
                stream.SendNext(coverStrikePoint);
                stream.SendNext(coverKickSide);
                stream.SendNext(coverInspectionOnly);
                stream.SendNext(parent.GetComponent<NativePresenceCycle>().RecoverySerial);
                stream.SendNext(state.UnreachableTime);
            }
            else
            {
                bool remoteReady = (bool)stream.ReceiveNext();
                Vector3 position = (Vector3)stream.ReceiveNext();
                Quaternion rotation = (Quaternion)stream.ReceiveNext();
                bool nearby = (bool)stream.ReceiveNext();
                // Object initializer members are evaluated in the order written, which matches the
                // write order of these thirteen values.
                var snap = new BrainSnapshot
                {
                    State = (Flinch.Core.State)(int)stream.ReceiveNext(),
                    Cause = (RageCause)(int)stream.ReceiveNext(),
                    StateTime = (float)stream.ReceiveNext(),
                    GroupAlarm = (float)stream.ReceiveNext(),
                    SoloAlarm = (float)stream.ReceiveNext(),
                    RageTime = (float)stream.ReceiveNext(),
                    GroupLostTime = (float)stream.ReceiveNext(),
                    RearmRemaining = (float)stream.ReceiveNext(),
                    AttackRemaining = (float)stream.ReceiveNext(),
                    Sequence = (int)stream.ReceiveNext(),
                    AttackDamage = (int)stream.ReceiveNext(),
                    HitSent = (bool)stream.ReceiveNext(),
                    Encountered = (bool)stream.ReceiveNext(),
                };
                int health = (int)stream.ReceiveNext();
                int target = (int)stream.ReceiveNext();
                int remoteGazeTarget = (int)stream.ReceiveNext();
                Vector3 remoteGazePoint = (Vector3)stream.ReceiveNext();
                float gazeRemaining = (float)stream.ReceiveNext();
                Vector3 low = (Vector3)stream.ReceiveNext();
                Vector3 attack = (Vector3)stream.ReceiveNext();
                int soul = (int)stream.ReceiveNext();
                bool remoteSoulSpawned = (bool)stream.ReceiveNext();
                snap.AttackVariant = (int)stream.ReceiveNext();
                snap.CoverFailures = (int)stream.ReceiveNext();
                snap.LostSight = (float)stream.ReceiveNext();
                snap.RetreatRemaining = (float)stream.ReceiveNext();
                snap.ChaseCommitted = (bool)stream.ReceiveNext();
                snap.WanderClock = (float)stream.ReceiveNext();
                float remoteDuck = (float)stream.ReceiveNext();
                int knownTarget = (int)stream.ReceiveNext();
                Vector3 known = (Vector3)stream.ReceiveNext();
                float seenAge = (float)stream.ReceiveNext();
                Vector3 coverPoint = (Vector3)stream.ReceiveNext();
                float coverRemaining = (float)stream.ReceiveNext();
                Vector3 stale = (Vector3)stream.ReceiveNext();
                float staleAge = (float)stream.ReceiveNext();
                int avoided = (int)stream.ReceiveNext();
                float avoidRemaining = (float)stream.ReceiveNext();
                float death = (float)stream.ReceiveNext();
                float anchorAge = (float)stream.ReceiveNext();
                bool remoteAnchor = (bool)stream.ReceiveNext();
                Vector3 remoteAnchorValue = (Vector3)stream.ReceiveNext();
                int groundCount = (int)stream.ReceiveNext();
                List<KnowledgePoint> received = new();
                for (int i = 0; i < groundCount; i++)
                {
                    Vector3 item = (Vector3)stream.ReceiveNext();
                    if (i < 64) received.Add(ToKnowledgePoint(item));
                }
                bool remoteReturning = (bool)stream.ReceiveNext();
                int remoteReturnCount = (int)stream.ReceiveNext();
                List<Vector3> remoteReturn = new() { position };
                for (int i = 0; i < remoteReturnCount; i++)
                {
                    Vector3 item = (Vector3)stream.ReceiveNext();
                    if (i < 256) remoteReturn.Add(item);
                }
                bool remotePresent = (bool)stream.ReceiveNext();
                int epoch = (int)stream.ReceiveNext();
                bool remoteSeeking = (bool)stream.ReceiveNext();
                Vector3 remoteSeek = (Vector3)stream.ReceiveNext();
                float seekRemaining = (float)stream.ReceiveNext();
                Vector3 remoteTargetNav = (Vector3)stream.ReceiveNext();
                bool remoteApproachKnown = (bool)stream.ReceiveNext();
                Vector3 remoteApproach = (Vector3)stream.ReceiveNext();
                float remoteLook = (float)stream.ReceiveNext();
                Vector3 noise = (Vector3)stream.ReceiveNext();
                float remainingInvestigation = (float)stream.ReceiveNext();
                float soundAge = (float)stream.ReceiveNext();
                float soundVolume = (float)stream.ReceiveNext();
                float nonAudioTime = (float)stream.ReceiveNext();
                float scanRemaining = (float)stream.ReceiveNext();
                float scanYaw = (float)stream.ReceiveNext();
                bool remoteLeaving = (bool)stream.ReceiveNext();
                Vector3 nativeLeave = (Vector3)stream.ReceiveNext();
                float blocked = (float)stream.ReceiveNext();
                Vector3 durableGoal = (Vector3)stream.ReceiveNext();
                float lingerRemaining = (float)stream.ReceiveNext();
                float settleRemaining = (float)stream.ReceiveNext();
                float roamSpeed = (float)stream.ReceiveNext();
                int remoteStrikeSequence = (int)stream.ReceiveNext();
                bool remoteStrikeSettled = (bool)stream.ReceiveNext();
                Vector3 remoteStrikePoint = (Vector3)stream.ReceiveNext();
                int remoteKickSide = (int)stream.ReceiveNext();
                bool remoteInspection = (bool)stream.ReceiveNext();
                int recoverySerial = (int)stream.ReceiveNext();
                snap.UnreachableTime = (float)stream.ReceiveNext();
                // Every value is read before the sender check, so a rejected packet still leaves
                // the stream aligned.
                if (info.Sender != PhotonNetwork.MasterClient)
                    return;
                NativePresenceCycle cycle = parent.GetComponent<NativePresenceCycle>();
                // Snapshots from an older presence epoch or an older stuck-recovery count are
                // dropped, so the state from before a respawn or recovery cannot return.
                if (epoch < cycle.Epoch || recoverySerial < cycle.RecoverySerial)
                    return;
                // One-way latency from server time, never below 0. It is added to the ages of seen
                // targets, anchors and sounds.
                float latency = (float)System.Math.Max(0, PhotonNetwork.Time - info.SentServerTime);
                duck.Weight = Mathf.Clamp01(remoteDuck);
                duck.ApplyColliders();
                knowledge.Id = knownTarget;
                knowledge.LastSeen = ToKnowledgePoint(known);
                knowledge.SeenAt = TargetKnowledge.ObservationTime(Time.time, seenAge, latency);
                knowledge.CoverPoint = ToKnowledgePoint(coverPoint);
                knowledge.CoverUntil = Time.time + coverRemaining;
                remembered = stale;
                lastSeen = TargetKnowledge.ObservationTime(Time.time, staleAge, latency);
                avoidedTarget = avoided;
                avoidTargetUntil = Time.time + avoidRemaining;
                deathAt = death >= 0 ? Time.time - death : -1f;
                knowledge.AnchorAt = TargetKnowledge.ObservationTime(Time.time, anchorAge, latency);
                hasNavAnchor = remoteAnchor;
                navAnchor = remoteAnchorValue;
                groundTrail.Restore(received);
                // A received return route is followed as a floor bridge and keeps the ground trail
                // frozen, as it does on the master.
                returningToNav = freezeGroundTrail = remoteReturning;
                routeCorners = remoteReturning ? remoteReturn.ToArray() : Array.Empty<Vector3>();
                pathCursor.Reset();
                floorBridge = remoteReturning;
                snapshot = snap;
                brain.Restore(snap);
                displayPhase = snap.StateTime;
                networkPosition = position;
                networkRotation = rotation;
                peerProximityTurn = nearby;
                targetId = target;
                Fields.Set(this.health, nameof(EnemyHealth.healthCurrent), health);
                gazeTargetId = remoteGazeTarget;
                gazePoint = remoteGazePoint;
                gazeUntil = Time.time + gazeRemaining;
                lowPoint = low;
                attackPoint = attack;
                soulValue = soul;
                soulSpawned = remoteSoulSpawned;
                seeking = remoteSeeking;
                seekPoint = remoteSeek;
                searchUntil = Time.time + seekRemaining;
                SetPresence(remotePresent);
                lastTargetNav = remoteTargetNav;
                coverApproachKnown = remoteApproachKnown;
                coverApproachPoint = remoteApproach;
                coverLookAt = remoteLook >= 0 ? Time.time - remoteLook : -1f;
                noisePoint = noise;
                sounds.Restore(Time.time, remainingInvestigation, soundAge + latency,
                    soundVolume, nonAudioTime, scanRemaining);
                soundScanYaw = scanYaw;
                soundRouteKnown = false;
                leaving = remoteLeaving;
                leavePoint = nativeLeave;
                leaveBlocked = blocked;
                roaming.Restore(durableGoal, lingerRemaining, settleRemaining, roamSpeed);
                coverStrikeSequence = remoteStrikeSequence;
                coverStrikeSettled = remoteStrikeSettled;
                coverStrikePoint = remoteStrikePoint;
                // Any non-zero side becomes 1.
                coverKickSide = remoteKickSide == 0 ? 0 : 1;
                coverInspectionOnly = remoteInspection;
                // A new presence epoch means a respawn or recovery, so both bodies are placed
                // directly at the received pose and not smoothed toward it.
                if (receivedPresenceEpoch != epoch)
                {
                    receivedPresenceEpoch = epoch;
                    physical.transform.SetPositionAndRotation(position, rotation);
                    previousPhysicalPosition = position;
                    transform.SetPositionAndRotation(position, rotation);
                }
                // Peers never run the Start placement. The first ready snapshot activates the
                // physical body here, unless the master has it despawned. A monster that is already
                // dead on join stays hidden.
                if (!ready && remoteReady)
                {
                    transform.SetPositionAndRotation(position, rotation);
                    physical.transform.SetPositionAndRotation(position, rotation);
                    physical.gameObject.SetActive(present);
                    grab.spawned = true;
                    ready = true;
                    previousPhysicalPosition = position;
                    SetVisual(present && snapshot.State != State.Dead);
                    if (snapshot.State == State.Dead)
                        HideDeadBody();
                }
            }
        }

        public override void OnMasterClientSwitched(Player player)
        {
            // The brain and the native ownership flags come back on only when this client becomes
            // master and is already placed. The body is physical and the agent active only while
            // present, and the agent warps to the anchor when one exists.
            base.OnMasterClientSwitched(player);
            // The new master rebuilds its brain from the last received snapshot, releases the model
            // it pinned as a peer and takes native ownership flags. Its visible target is dropped
            // so perception picks one again.
            if (player == PhotonNetwork.LocalPlayer && ready)
            {
                brain.Restore(snapshot);
                ResetPeerVisual();
                lastMoveState = snapshot.State;
                soundRouteKnown = false;
                Fields.Set(grab, nameof(PhysGrabObject.isMaster), true);
                Fields.Set(enemy, nameof(Enemy.MasterClient), true);
                physicalBody.isKinematic = !present;
                agent.enabled = present;
                if (present) agent.Warp(hasNavAnchor ? navAnchor : physical.transform.position);
                transform.position = physical.transform.position;
                visibleTarget = null;
            }
        }

        /// <summary>
        /// Networked enemies are destroyed through Photon so every client drops them. In
        /// singleplayer the parent is destroyed directly.
        /// </summary>
        private void Remove()
        {
            if (SemiFunc.IsMultiplayer())
                PhotonNetwork.Destroy(parent.gameObject);
            else
                Destroy(parent.gameObject);
        }

        /// <summary>
        /// Removes the static references and, if Start registered it, the director's spawned-list
        /// entry.
        /// </summary>
        private void OnDestroy()
        {
            Actors.Remove(this);
            if (Live == this)
                Live = null;
            if (registered && EnemyDirector.instance)
                Fields.Get<List<EnemyParent>>(EnemyDirector.instance, "enemiesSpawned").Remove(parent);
        }

        /// <summary>
        /// Debug overlay, shown only after the actor is ready.
        /// </summary>
        private void OnGUI()
        {
            if (!Plugin.DebugOverlay.Value || !ready) return;
            GUI.Box(new Rect(16f, 120f, 350f, 100f),
                $"FLINCH 0.1.21 — {snapshot.State}\nHP {Fields.Get<int>(health, nameof(EnemyHealth.healthCurrent))} | visible {visibleCount}\nGroup {snapshot.GroupAlarm:F1}s | solo {snapshot.SoloAlarm:F1}s\nU: test spawn | lift: Strength {Plugin.MinimumLiftStrength.Value}");
        }

        public bool ConfirmedStall => confirmedStall;
        /// <summary>
        /// A travel attempt is a request with real intent above 0.2 m/s, or one blocked by a cart
        /// within 1.1 m. Stall watching counts only these.
        /// </summary>
        public bool PhysicalTravelAttempt => travelRequested
            && (movementIntent.sqrMagnitude > .04f
                || cartBypass.BlockedNear(physicalBody.position, 1.1f));
        /// <summary>
        /// Records real progress along the route to a known enraged target, which clears the
        /// unreachable flag for 1.1 s. A new target, or a goal that moved more than 1 m, resets the
        /// baseline without counting as progress. With a baseline of 8.0 m remaining, a route of
        /// 7.5 m after moving the body 0.4 m counts and becomes the new baseline. A route of 7.7 m
        /// does not count.
        /// </summary>
        private void RecordRouteProgress(Vector3 body, Vector3 destination, int corner)
        {
            if (!brain.Enraged || knowledge.Id < 0 || (!visibleTarget && !lowTarget && !TrackingActive)
                || corner >= routeCorners.Length
                || Vector3.Distance(routeCorners[^1], destination) > .65f)
                return;
            float distance = Vector3.Distance(body, routeCorners[corner]);
            for (int i = corner + 1; i < routeCorners.Length; i++)
                distance += Vector3.Distance(routeCorners[i - 1], routeCorners[i]);
            if (progressTarget != knowledge.Id || Vector3.Distance(destination, progressGoal) > 1f)
            {
                progressTarget = knowledge.Id;
                progressGoal = destination;
                progressBody = body;
                bestRouteDistance = distance;
            }
            else if (distance <= bestRouteDistance - .45f
                && Vector3.Distance(body, progressBody) >= .35f)
            {
                bestRouteDistance = distance;
                progressBody = body;
                progressUntil = Time.time + 1.1f;
            }
        }

        /// <summary>
        /// A target within 0.1 m horizontally needs no turn. Otherwise the facing must leave a
        /// clear step pose.
        /// </summary>
        private bool CanFaceTarget(Vector3 body, Vector3 target)
        {
            Vector3 flatten = Vector3.ProjectOnPlane(target - body, Vector3.up);
            return flatten.sqrMagnitude < .01f
                || WallSafety.ClearStepPose(body, Quaternion.LookRotation(flatten));
        }

        /// <summary>
        /// Turns through the steering limits toward a point. Only the root's rotation is set, and
        /// FixedUpdate levels the body to the root's yaw.
        /// </summary>
        public void FaceTarget(Vector3 target, float dt)
        {
            Vector3 flatten = Vector3.ProjectOnPlane(target - physicalBody.position, Vector3.up);
            if (flatten.sqrMagnitude < .01f || dt <= 0f) return;
            Vector3 direction = flatten.normalized;
            steering.Plan(physicalBody.position, physicalBody.rotation, ref direction,
                duck.Weight, brain.Enraged, dt, out Quaternion facing);
            transform.rotation = facing;
        }

        private Vector3[] routeCorners = Array.Empty<Vector3>();
        private Flinch.Core.State lastMoveState = State.Dead;
        private readonly AttackStep attackStep = new();
        private readonly CartBypass cartBypass = new();
        private readonly TravelWatch travelWatch = new();
        private readonly ReturnTrail groundTrail = new();
        private int pursuitId = -1, pursuitVariant = -1;
        private float bestRouteDistance = float.PositiveInfinity;
        private int progressTarget = -1;
        private Vector3 progressGoal, progressBody;
        private float progressUntil;

        private Vector3 VisiblePursuitDestination(Vector3 body) => PursuitDestination(body, visibleTarget);

        /// <summary>
        /// A strike can start from the current pose. Failing that, it can start if the target's aim
        /// point is within about 51° of forward (dot above 0.63) and a stance adjusted by facing
        /// reaches.
        /// </summary>
        private bool CanStartMovingStrike(PlayerAvatar player, int variant, out Vector3 point)
        {
            Vector3 currentBody = PhysicsRoot.position;
            Quaternion currentRotation = PhysicsRoot.rotation;
            if (PlayerBody.TryAttackFrom(currentBody, currentRotation, motion, player, variant,
                out point))
                return true;
            if (!WorldQueries.Living(player))
                return false;
            Vector3 aim = Vector3.ProjectOnPlane(PlayerBody.Aim(player) - currentBody, Vector3.up);
            return aim.sqrMagnitude > .01f && Vector3.Dot(currentRotation * Vector3.forward,
                    aim.normalized) > .63f
                && PlayerBody.TryFaceAttackFrom(currentBody, currentRotation, motion,
                    player, variant, out point);
        }

        private Vector3 TrackingDestination(Vector3 body)
        {
            PlayerAvatar current = LiveTrackingTarget(Time.time);
            return current ? PursuitDestination(body, current) : remembered;
        }

        /// <summary>
        /// Where to walk to strike a player. If a strike stance is already possible from here, the
        /// body stays. A player more than 0.6 m below is reached through the floor under them when
        /// a complete path from the anchor leads there. Otherwise the cached stance is used, then
        /// the player's NavMesh projection (if more than 0.25 m away), then their last NavMesh
        /// position (if more than 0.4 m away).
        /// </summary>
        private Vector3 PursuitDestination(Vector3 body, PlayerAvatar player)
        {
            int variant = brain.AttackVariant ^ 1;
            if (PlayerBody.TryFaceAttackFrom(body, physicalBody.rotation, motion, player,
                variant, out Vector3 current))
                return body;
            Vector3 playerPosition = player.transform.position;
            if (playerPosition.y < body.y - .6f && hasNavAnchor
                && GroundSupport.Floor(playerPosition, .12f, 4f, out GroundPoint below)
                && GroundSupport.NavProjection(below.Position, out Vector3 destinationNav))
            {
                NavMeshPath verticalPath = new();
                if (NavMesh.CalculatePath(navAnchor, destinationNav, NavMesh.AllAreas, verticalPath)
                    && verticalPath.status == NavMeshPathStatus.PathComplete)
                    return below.Position;
            }
            Vector3 aim = PlayerBody.Aim(player);
            int playerId = player.GetInstanceID();
            // The stance is replanned when the target or variant changes or the aim point moves
            // more than 0.55 m. It is also replanned once 0.45 s have passed if the last plan
            // failed or the cached stance no longer gives a strike. Each replan also forces a new
            // route.
            if ((playerId != pursuitId || pursuitVariant != variant
                    || Vector3.Distance(aim, pursuitTarget) > .55f)
                || (Time.time >= pursuitPlanAt && (!pursuitPlanned
                    || !PlayerBody.TryFaceAttackFrom(pursuitStance, physicalBody.rotation,
                        motion, player, variant, out current))))
            {
                pursuitId = playerId;
                pursuitVariant = variant;
                pursuitTarget = aim;
                pursuitPlanAt = Time.time + .45f;
                pursuitPlanned = PursuitApproach.TryFindForVariant(
                    body, physicalBody.rotation, motion, player, variant, out pursuitStance);
                pathAt = 0f;
            }
            if (pursuitPlanned) return pursuitStance;
            if (GroundSupport.NavProjection(player.transform.position, out Vector3 projected)
                && Vector3.Distance(projected, body) > .25f)
                return projected;
            if (GroundSupport.NavProjection(lastTargetNav, out Vector3 lastProjected)
                && Vector3.Distance(lastProjected, body) > .4f)
                return lastProjected;
            return body;
        }

        /// <summary>
        /// On the NavMesh the anchor and agent follow the body and trail points are recorded as
        /// on-nav. Reaching the mesh ends a backtrack and forces a new route. Off the mesh, points
        /// are recorded as off-nav unless a backtrack has frozen the trail.
        /// </summary>
        private void TrackGround(Vector3 body)
        {
            onNavSurface = GroundSupport.NavProjection(body, out Vector3 projected);
            if (onNavSurface)
            {
                navAnchor = projected;
                hasNavAnchor = true;
                agent.nextPosition = projected;
                groundTrail.Record(ToKnowledgePoint(body), true);
                if (returningToNav)
                    pathAt = 0;
                returningToNav = freezeGroundTrail = false;
            }
            else if (!freezeGroundTrail)
                groundTrail.Record(ToKnowledgePoint(body), false);
        }

        /// <summary>
        /// Tries in order: a full NavMesh path, widened for the body; a direct floor bridge ending
        /// within 0.45 m of the goal's height; a backtrack along the ground trail built from
        /// floor-bridge segments, with any NavMesh path appended; a partial NavMesh path. If none
        /// works the route is cleared and patrol is made to pick again.
        /// </summary>
        private bool BuildGroundRoute(Vector3 body, Vector3 destination)
        {
            if (returningToNav && !onNavSurface && routeCorners.Length > 1)
                return true;
            pathAt = Time.time + .35f;
            floorBridge = false;
            bool destinationOnMesh = GroundSupport.NavProjection(destination, out Vector3 destinationNav);
            NavMeshPath path = new();
            bool solved = hasNavAnchor && NavMesh.CalculatePath(navAnchor,
                destinationOnMesh ? destinationNav : destination, NavMesh.AllAreas, path);
            if (onNavSurface && destinationOnMesh && solved && path.status == NavMeshPathStatus.PathComplete)
            {
                routeCorners = PhysicalPath.Widen(path.corners);
                pathCursor.Reset();
                return true;
            }
            if (FloorBridge.Route(body, destination, PhysicsRoot.rotation,
                    out Vector3[] direct, out bool bridgeDuck)
                && Mathf.Abs(direct[^1].y - destination.y) < .45f)
            {
                routeCorners = direct;
                floorBridge = true;
                pathCursor.Reset();
                if (bridgeDuck) duck.Request();
                return true;
            }
            if (!onNavSurface)
            {
                List<Vector3> recovery = new() { body };
                Vector3 previous = body;
                bool feasible = true;
                foreach (KnowledgePoint point in groundTrail.Backtrack(ToKnowledgePoint(body)))
                {
                    Vector3 next = ToVector3(point);
                    // Trail points closer than 0.16 m to the previous one are skipped. A single
                    // segment with no bridge route makes the whole backtrack fail.
                    if (Vector3.Distance(previous, next) < .16f) continue;
                    if (!FloorBridge.Route(previous, next, PhysicsRoot.rotation,
                            out Vector3[] segment, out bool segmentDuck))
                    { feasible = false; break; }
                    recovery.AddRange(segment.Skip(1));
                    previous = next;
                    if (segmentDuck) duck.Request();
                }
                if (feasible && recovery.Count > 1)
                {
                    if (solved) recovery.AddRange(path.corners.Skip(1));
                    routeCorners = recovery.ToArray();
                    pathCursor.Reset();
                    floorBridge = true;
                    returningToNav = freezeGroundTrail = true;
                    return true;
                }
            }
            if (onNavSurface && solved && path.corners.Length > 1)
            {
                routeCorners = path.corners;
                pathCursor.Reset();
                return true;
            }
            routeCorners = Array.Empty<Vector3>();
            patrolAt = 0;
            return false;
        }

        private void PlanGroundMotion(Vector3 body, Vector3 velocity)
        {
            surfaceMotor.Plan(body, physicalBody.rotation, velocity,
                duck.Weight, Time.fixedDeltaTime);
            motorVelocity = surfaceMotor.motorVelocity;
            motorClearance = surfaceMotor.motorClearance;
            stairRise = surfaceMotor.stairRise;
        }

        /// <summary>
        /// Master-only hearing, ignored while the monster is dying, absent, already has a target,
        /// or during the window in which obstacles it moves make noise. A noise counts as the same
        /// event when it is within 0.55 m vertically and 0.75 m horizontally of the last one
        /// (0.5625 is 0.75²). The sound memory weighs distance, radius and any wall between the
        /// head and a point 8 cm short of the noise.
        /// </summary>
        public void Hear(Vector3 point, float radius)
        {
            if (!ready || !present || Dying || brain == null || brain.State == State.Dead || visibleTarget || lowTarget
                || !SemiFunc.IsMasterClientOrSingleplayer() || Time.time < obstacles.OwnNoiseUntil)
                return;
            Vector3 ear = PhysicsRoot.position;
            float distance = Vector3.Distance(ear, point);
            if (float.IsNaN(distance) || distance >= radius)
                return;
            Vector3 head = ear + Vector3.up * .9f;
            bool barrier = !WorldQueries.Clear(head, Vector3.MoveTowards(point, head, .08f));
            Vector3 move = point - noisePoint;
            bool sameEvent = Mathf.Abs(move.y) < .55f
                && Vector3.ProjectOnPlane(move, Vector3.up).sqrMagnitude < .5625f;
            if (!sounds.Hear(distance, radius, barrier, Time.time, sameEvent)) return;
            noisePoint = point;
            soundRouteKnown = false;
            pathAt = patrolAt = 0f;
            // The walk to the noise starts now, so time stood still before it counts as no stall.
            Fields.Set(physical, nameof(EnemyRigidbody.notMovingTimer), 0f);
        }

        /// <summary>
        /// Three rings of eight probes, 45° apart, that TryFindSoundDestination searches around a
        /// noise.
        /// </summary>
        private static readonly float[] SoundProbeRadii = { .65f, 1.15f, 1.65f };
        /// <summary>
        /// Finds a standing spot once per noise event and follows it. An arrival with no clear line
        /// to the spot at 0.25 m height counts as not arrived. Being stuck for more than 2 s
        /// outside recovery and cart clearing counts as blocked. When the memory starts scanning,
        /// the current yaw is kept as the centre of the sweep.
        /// </summary>
        private bool TrySoundInvestigation(Vector3 body, out Vector3 destination)
        {
            destination = body;
            if (!sounds.Active(Time.time)) return false;
            bool scanning = sounds.Searching;
            if (!scanning && !soundRouteKnown)
            {
                if (!TryFindSoundDestination(body, navAnchor, hasNavAnchor,
                        PhysicsRoot.rotation, noisePoint, out soundDestination))
                {
                    EndSoundInvestigation();
                    return false;
                }
                soundRouteKnown = true;
                pathAt = 0;
            }
            Vector3 offset = soundDestination - body;
            float flatDistance = Vector3.ProjectOnPlane(offset, Vector3.up).magnitude;
            if (!scanning && Flinch.Core.SoundMemory.WithinArrival(flatDistance, offset.y)
                && !WorldQueries.Clear(body + Vector3.up * .25f,
                    soundDestination + Vector3.up * .25f)) flatDistance = float.PositiveInfinity;
            bool blocked = !RecoveryPaused && !obstacles.Clearing
                && Fields.Get<float>(physical, nameof(EnemyRigidbody.notMovingTimer)) > 2;
            sounds.Tick(Time.fixedDeltaTime, flatDistance, offset.y, blocked);
            if (!sounds.Active(Time.time))
            {
                EndSoundInvestigation();
                return false;
            }
            if (!scanning && sounds.Searching)
                soundScanYaw = physicalBody.rotation.eulerAngles.y;
            destination = soundDestination;
            return true;
        }

        /// <summary>
        /// Ending an investigation clears the noise, forces replanning and starts a new roaming
        /// route.
        /// </summary>
        private void EndSoundInvestigation()
        {
            sounds.Clear();
            soundRouteKnown = false;
            pathAt = patrolAt = 0f;
            roaming.ChangeRoute();
        }

        private bool ScanSoundSource(Vector3 body)
        {
            if (!sounds.Searching) return false;
            travelRequested = false;
            agent.isStopped = true;
            physical.positionSpeedIdle = physical.positionSpeedChase = 0f;
            obstacles.Tick(Vector3.zero, 0f, Time.fixedDeltaTime, false);
            // During the scan the body stands and sweeps ±58° around the stored yaw in one sine
            // period over 2.5 s. With 1.875 s left, phase is 0.25 and the angle is +58°.
            float phase = 1f - sounds.SearchRemaining / 2.5f;
            float angle = soundScanYaw + Mathf.Sin(phase * Mathf.PI * 2f) * 58f;
            FaceTarget(body + Quaternion.Euler(0f, angle, 0f) * Vector3.forward,
                Time.fixedDeltaTime);
            return true;
        }

        /// <summary>
        /// Static search for a spot near a noise. It finds the floor under the source, or the
        /// nearest floor among the 24 probes. It then tries a stance at the source itself, then the
        /// nearest probe stance, then a lower floor 0.4 to 1.35 m below the source edge. The start
        /// point is the body's NavMesh projection, or the anchor when the body is off the mesh.
        /// </summary>
        internal static bool TryFindSoundDestination(Vector3 body, Vector3 anchor,
            bool hasAnchor, Quaternion rotation, Vector3 source, out Vector3 destination)
        {
            destination = default;
            if (!GroundSupport.Floor(source, .16f, 3.5f, out GroundPoint sourceFloor))
            {
                float bestSource = float.PositiveInfinity;
                foreach (float distance in SoundProbeRadii)
                    for (int direction = 0; direction < 8; direction++)
                    {
                        if (!GroundSupport.Floor(SoundProbe(source, distance, direction),
                                .16f, 3.5f, out GroundPoint probe)) continue;
                        float separation = (probe.Position - source).sqrMagnitude;
                        if (separation >= bestSource) continue;
                        bestSource = separation;
                        sourceFloor = probe;
                    }
                if (float.IsPositiveInfinity(bestSource)) return false;
            }
            bool bodyOnMesh = GroundSupport.NavProjection(body, out Vector3 start);
            if (!bodyOnMesh && hasAnchor) { start = anchor; bodyOnMesh = true; }
            NavMeshPath path = new();
            if (SoundStance(sourceFloor.Position, sourceFloor, body, rotation,
                    start, bodyOnMesh, path, out destination)) return true;
            float bestDistance = float.PositiveInfinity;
            foreach (float distance in SoundProbeRadii)
                for (int direction = 0; direction < 8; direction++)
                {
                    if (!SoundStance(SoundProbe(sourceFloor.Position, distance, direction),
                            sourceFloor, body, rotation, start, bodyOnMesh, path,
                            out Vector3 alternative)) continue;
                    float separation = (alternative - sourceFloor.Position).sqrMagnitude;
                    if (separation >= bestDistance) continue;
                    bestDistance = separation;
                    destination = alternative;
                }
            if (!float.IsPositiveInfinity(bestDistance)) return true;
            foreach (float distance in SoundProbeRadii)
                for (int direction = 0; direction < 8; direction++)
                {
                    if (!GroundSupport.Floor(SoundProbe(sourceFloor.Position, distance, direction),
                            .12f, 1.35f, out GroundPoint probe)) continue;
                    float drop = sourceFloor.Position.y - probe.Position.y;
                    if (drop <= .4f || drop > 1.35f) continue;
                    Vector3 lowerPosition = sourceFloor.Position;
                    lowerPosition.y = probe.Position.y;
                    GroundPoint lowerSource = new(lowerPosition, probe.Normal);
                    if (!SoundStance(probe.Position, lowerSource, body, rotation, start,
                            bodyOnMesh, path, out Vector3 alternative)) continue;
                    float separation = (alternative - sourceFloor.Position).sqrMagnitude;
                    if (separation >= bestDistance) continue;
                    bestDistance = separation;
                    destination = alternative;
                }
            return !float.IsPositiveInfinity(bestDistance);
        }

        /// <summary>
        /// Direction 0 to 7 times 45° around the vertical axis, at the given distance from the
        /// point.
        /// </summary>
        private static Vector3 SoundProbe(Vector3 point, float distance, int direction) =>
            point + Quaternion.Euler(0f, direction * 45f, 0f) * Vector3.forward * distance;

        /// <summary>
        /// A stance needs floor within a narrow vertical window and within 0.4 m of the source
        /// floor's height. It also needs a clear line at 0.25 m height to within 0.35 m of the
        /// source. It must have either a complete NavMesh path from start or a floor-bridge route
        /// that ends within 0.25 m of the stance's height.
        /// </summary>
        private static bool SoundStance(Vector3 probe, GroundPoint sourceFloor, Vector3 body,
            Quaternion rotation, Vector3 start, bool hasStart, NavMeshPath path,
            out Vector3 stance)
        {
            stance = default;
            if (!GroundSupport.Floor(probe, .3f, .38f, out GroundPoint floor)
                || Mathf.Abs(floor.Position.y - sourceFloor.Position.y) > .4f) return false;
            Vector3 destinationHead = floor.Position + Vector3.up * .25f;
            Vector3 sourceHead = sourceFloor.Position + Vector3.up * .25f;
            Vector3 sightDirection = sourceHead - destinationHead;
            if (sightDirection.magnitude > .35f
                && WorldQueries.Raycast(destinationHead, sightDirection.normalized,
                    sightDirection.magnitude - .35f, out _))
                return false;
            if (hasStart && GroundSupport.NavProjection(floor.Position, out Vector3 destinationNav)
                && GroundSupport.Floor(destinationNav, .34f, .4f, out GroundPoint navFloor)
                && Mathf.Abs(navFloor.Position.y - sourceFloor.Position.y) <= .4f
                && NavMesh.CalculatePath(start, destinationNav, NavMesh.AllAreas, path)
                && path.status == NavMeshPathStatus.PathComplete)
            {
                stance = navFloor.Position;
                return true;
            }
            if (!FloorBridge.Route(body, floor.Position, rotation, out Vector3[] route,
                    out _) || Mathf.Abs(route[^1].y - floor.Position.y) > .25f) return false;
            stance = floor.Position;
            return true;
        }

        private static KnowledgePoint ToKnowledgePoint(Vector3 p) => new(p.x, p.y, p.z);
        private static Vector3 ToVector3(KnowledgePoint p) => new(p.X, p.Y, p.Z);

        private bool TrackingActive => TrackingActiveAt(Time.time);

        /// <summary>
        /// Tracking is only used while no target is visible and the remembered player is alive.
        /// </summary>
        private bool TrackingActiveAt(float now) =>
            !visibleTarget && knowledge.TrackingActive(now)
            && WorldQueries.Living(SemiFunc.PlayerAvatarGetFromPhotonID(knowledge.Id));

        /// <summary>
        /// A tracked player in cover is not chased as a live target.
        /// </summary>
        private PlayerAvatar LiveTrackingTarget(float now)
        {
            if (!TrackingActiveAt(now)) return null;
            PlayerAvatar target = SemiFunc.PlayerAvatarGetFromPhotonID(knowledge.Id);
            return CoverReach.Hidden(target) ? null : target;
        }

        /// <summary>
        /// Updates the remembered position of the tracked target. A move of more than 0.18 m
        /// vertically, or more than 0.35 m in 3D, forces a new route. Any active tracking cancels a
        /// search or native leave.
        /// </summary>
        private bool UpdateTracking(float now)
        {
            if (!TrackingActiveAt(now)) return false;
            PlayerAvatar target = LiveTrackingTarget(now);
            if (target && knowledge.UpdateTracking(knowledge.Id, ToKnowledgePoint(CoverReach.Point(target)), now))
            {
                Vector3 delta = target.transform.position - remembered;
                if (Mathf.Abs(delta.y) > .18f || delta.sqrMagnitude > .35f * .35f) pathAt = 0f;
                remembered = target.transform.position;
                lastTargetNav = Fields.Get<Vector3>(target, nameof(PlayerAvatar.LastNavmeshPosition));
                encounterTarget = target;
            }
            seeking = leaving = false;
            return true;
        }

        /// <summary>
        /// Stuns from damage are suppressed during a reported incoming hit or while a player too
        /// weak to lift it is grabbing.
        /// </summary>
        public bool SuppressDamageStun => incomingHitDepth > 0
            || (grab && grab.playerGrabbing.Count > 0 && !CanLiftNow());

        /// <summary>
        /// Nesting depth of incoming hits. Each BeginIncomingHit must be paired with
        /// EndIncomingHit, and the depth never goes below 0.
        /// </summary>
        private int incomingHitDepth;
        public void BeginIncomingHit(PlayerAvatar source)
        {
            incomingHitDepth++;
            pendingAggressor = source;
            pendingUntil = Time.time + .1f;
        }

        public void EndIncomingHit() => incomingHitDepth = Mathf.Max(0, incomingHitDepth - 1);

        /// <summary>
        /// Turns a contact into target knowledge when the player is within detect range with a
        /// clear line to the head, or is physically grabbing it. A new player, a newly hidden
        /// player or a move of more than 0.35 m clears the cover approach and forces replanning. A
        /// hidden player who grabs becomes the cover target. Any success cancels searching, leaving
        /// and the Retreat avoidance.
        /// </summary>
        private bool RememberContact(PlayerAvatar player, bool physicalTouch = false)
        {
            if (!WorldQueries.Living(player))
                return false;
            Vector3 player3d = CoverReach.Point(player), head = motion.Map["head"].position;
            bool solidContact = physicalTouch && grab
                && grab.playerGrabbing.Any(g => g && g.playerAvatar == player);
            bool recognized = Vector3.Distance(head, WorldQueries.Eye(player)) <= Plugin.DetectRange.Value
                && WorldQueries.Clear(head, WorldQueries.Eye(player));
            if (!recognized && !solidContact) return false;

            int id = player.photonView.ViewID;
            bool samePlayer = knowledge.Id == id;
            bool exactCoverChanged = !samePlayer
                || (CoverReach.Hidden(player) && !knowledge.CoverKnown(Time.time))
                || Vector3.Distance(CoverReach.Hidden(player) ? ToVector3(knowledge.CoverPoint) : remembered,
                    player3d) > .35f;
            if (solidContact) knowledge.RecordGrab(id, ToKnowledgePoint(player3d), Time.time, true, CoverReach.Hidden(player));
            else knowledge.See(id, ToKnowledgePoint(player3d), Time.time, true);
            remembered = player.transform.position;
            lastSeen = Time.time;
            encounterTarget = player;
            if (exactCoverChanged)
            {
                lastTargetNav = Fields.Get<Vector3>(player, nameof(PlayerAvatar.LastNavmeshPosition));
                coverApproachKnown = false; coverLookAt = -1;
                coverPlanAt = pathAt = 0;
            }
            if (CoverReach.Hidden(player) && solidContact)
            {
                lowTarget = player;
                lowPoint = player3d;
                passiveHidden = true;
                shelterPoint = player3d;
            }
            visibleTarget = CoverReach.Hidden(player) ? null : player;
            targetId = id;
            gazeProvokerId = targetId;
            gazeProvokerUntil = Time.time + 3f;
            seeking = false;
            leaving = false;
            avoidedTarget = -1;
            avoidTargetUntil = 0;
            return true;
        }

        /// <summary>
        /// Sight pass. Range shrinks to 0.55 when crawling and 0.75 when crouching. Vision covers a
        /// 60° half-angle in front (dot above 0.5) or behind the body when a rear sense was recent.
        /// A player close to the core is recognised at once. Others need four ticks in a row at
        /// +0.267 each (0.27, 0.53, 0.80, then 1.0), about 0.32 s. Each tick without recognition
        /// takes away 0.16.
        /// </summary>
        private void ObservePlayers()
        {
            visible.Clear();
            gazeCandidates.Clear();
            passiveHidden = false;
            RefreshObservation();
            Vector3 head = motion.Map["head"].position;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!WorldQueries.Living(player)) continue;
                int id = player.photonView.ViewID;
                Vector3 p = WorldQueries.Eye(player);
                Vector3 delta = p - head;
                float distance = delta.magnitude;
                bool hidden = CoverReach.Hidden(player);
                float range = Plugin.DetectRange.Value * (Fields.Get<bool>(player, nameof(PlayerAvatar.isCrawling)) ? .55f
                    : Fields.Get<bool>(player, nameof(PlayerAvatar.isCrouching)) ? .75f : 1f);
                bool sensedRear = knowledge.RecentRear(id, Time.time, distance);
                bool front = Vector3.Dot(PhysicsRoot.forward, Vector3.ProjectOnPlane(delta, Vector3.up).normalized) > .5f || sensedRear;
                bool eyeClear = distance < range && front && WorldQueries.Clear(head, p);
                bool focusedVision = distance < Plugin.DetectRange.Value && front
                    && (eyeClear || WorldQueries.Clear(
                        PhysicsRoot.TransformPoint(new Vector3(0, .45f, .15f)),
                        CoverReach.Point(player)));
                // A hidden player seen entering cover leaves a shelter point, and inspection
                // starts from their last NavMesh position.
                if (hidden && knowledge.Hide(id, ToKnowledgePoint(CoverReach.Point(player)), Time.time, focusedVision))
                {
                    passiveHidden = true;
                    shelterPoint = ToVector3(knowledge.CoverPoint);
                    coverApproachPoint = lastTargetNav;
                    coverApproachKnown = true;
                    coverInspectionOnly = true;
                    coverLookAt = -1;
                }
                bool avoidingAttacker = id == avoidedTarget && Time.time < avoidTargetUntil
                    && !brain.ForcedPursuit;
                bool standingCoreNearby = !hidden && SensesNearby(player);
                bool recognized = (eyeClear || standingCoreNearby) && !hidden && !avoidingAttacker;
                recognition.TryGetValue(id, out float progress);
                progress = Mathf.Clamp01(progress + (recognized ? .26666665f : -.16f));
                recognition[id] = progress;
                if (!recognized || (!standingCoreNearby && progress < 1f)) continue;
                visible.Add(player);
                gazeCandidates.Add(new GazeCandidate(id, distance, true, true));
            }
            // The provoker is preferred as the gaze target for 3 s after contact.
            gazeTargetId = gazeSelector.Select(gazeCandidates, Time.time,
                Time.time < gazeProvokerUntil ? gazeProvokerId : -1);
            if (gazeTargetId >= 0)
            {
                PlayerAvatar gazed = SemiFunc.PlayerAvatarGetFromPhotonID(
                    gazeTargetId);
                if (WorldQueries.Living(gazed))
                {
                    gazePoint = WorldQueries.Eye(gazed);
                    gazeUntil = Time.time + .7f;
                }
            }
            visibleCount = visible.Count;
            if (visibleCount > 0)
            {
                // The current target is kept while still visible. Otherwise the nearest visible
                // player takes its place.
                if (visibleTarget == null || !visible.Contains(visibleTarget))
                    visibleTarget = visible.OrderBy(p =>
                        (p.transform.position - PhysicsRoot.position).sqrMagnitude).First();
                targetId = visibleTarget.photonView.ViewID;
                bool front = Vector3.Dot(PhysicsRoot.forward, (WorldQueries.Eye(visibleTarget) - head).normalized) > .5f;
                knowledge.See(targetId, ToKnowledgePoint(CoverReach.Point(visibleTarget)), Time.time, front);
                remembered = visibleTarget.transform.position;
                lastSeen = Time.time;
                encounterTarget = visibleTarget;
                seeking = leaving = false;
                lastTargetNav = Fields.Get<Vector3>(visibleTarget, nameof(PlayerAvatar.LastNavmeshPosition));
                coverApproachKnown = false;
                coverLookAt = -1;
            }
            else
            {
                visibleTarget = null;
                targetId = -1;
            }

            bool hasCoverMemory = knowledge.CoverKnown(Time.time);
            // Knowledge of a player who is no longer alive is forgotten at once.
            if (knowledge.Id >= 0 && !WorldQueries.Living(SemiFunc.PlayerAvatarGetFromPhotonID(
                knowledge.Id)))
            { knowledge.Forget(); hasCoverMemory = false; }
            passiveHidden = hasCoverMemory;
            shelterPoint = hasCoverMemory ? ToVector3(knowledge.CoverPoint) : shelterPoint;
            bool chasingCover = brain.ForcedPursuit || brain.Capture().ChaseCommitted;
            // A cover target exists only with cover memory and a forced or committed chase. Seeing
            // the cover move by more than 0.25 m forces a new plan, and during Chase it also drops
            // the approach point.
            lowTarget = hasCoverMemory && chasingCover
                ? SemiFunc.PlayerAvatarGetFromPhotonID(knowledge.Id) : null;
            if (lowTarget && CoverReach.Detect(PhysicsRoot, lowTarget, out Vector3 liveCover))
            {
                Vector3 previousCover = ToVector3(knowledge.CoverPoint);
                if (knowledge.ObserveCover(knowledge.Id, ToKnowledgePoint(liveCover), Time.time, true)
                    && Vector3.Distance(previousCover, liveCover) > .25f)
                {
                    coverPlanAt = 0;
                    if (brain.State == State.Chase)
                    {
                        coverApproachKnown = false;
                        coverLookAt = -1;
                    }
                }
            }
            if (hasCoverMemory) lowPoint = ToVector3(knowledge.CoverPoint);
        }

        private float AuthoredPhase(State state, float time) =>
            time * (state == State.Attack ? 1.1f / brain.Config.AttackSeconds : 1f);

        /// <summary>
        /// Only an enraged monster replans its cover approach after a missed kick.
        /// </summary>
        private void RepositionCover()
        {
            if (!brain.Enraged)
                return;
            coverPlanAt = 0;
        }

        /// <summary>
        /// The presence cycle may send the monster away only when it is calm, unwatched, not
        /// following a noise and idle or retreating.
        /// </summary>
        public bool CanNativeLeave => ready && present && !Dying && !brain.Enraged
            && !watched && !sounds.Active(Time.time)
            && (brain.State == State.Idle || brain.State == State.Retreat);

        /// <summary>
        /// Starts a native leave with a 5 s budget for being blocked. The native leave point comes
        /// from the game, and no leave starts without one.
        /// </summary>
        public void BeginNativeLeave()
        {
            if (!SemiFunc.EnemyLeavePoint(enemy, out Vector3 point)) return;
            leaving = true; leavePoint = point; leaveBlocked = 5f; pathAt = 0f;
            SemiFunc.EnemyLeaveStart(enemy);
        }

        private Vector3 NativeLeaveDestination(Vector3 body)
        {
            // The budget drains only while the body has not moved for more than 2 s. The leave
            // ends within 1 m of the point or when the budget runs out.
            if (Fields.Get<float>(physical, nameof(EnemyRigidbody.notMovingTimer)) > 2f)
                leaveBlocked -= Time.fixedDeltaTime;
            if (Vector3.Distance(body, leavePoint) < 1f || leaveBlocked <= 0f)
            {
                leaving = false;
                roaming.ChangeRoute();
                return body;
            }
            return leavePoint;
        }

        private readonly SoulReward reward = new();
        private readonly MotionPolish polish = new();

        /// <summary>
        /// Runs once, from the health death event. The brain gets a single 1 ms tick in which only
        /// the dead flag is set, which forces it into Dead. Movement stops, the body is hidden and
        /// the master drops the soul.
        /// </summary>
        private void BeginDeath()
        {
            if (brain == null || deathAt >= 0) return;
            deathAt = Time.time;
            deathPoint = PhysicsRoot.position + Vector3.up * .55f;
            brain.Tick(.001f, new Flinch.Core.Perception(0, false,
                false, false, false, false, true, false, false, false, false, false, false, false, false, false));
            snapshot = brain.Capture();
            motorVelocity = movementIntent = Vector3.zero;
            HideDeadBody();
            if (Live == this) Live = null;
            if (SemiFunc.IsMasterClientOrSingleplayer())
                CreateSoul();
        }

        /// <summary>
        /// DeathRules decides whether a dead body is hidden. Hiding stops melee, the model and
        /// every collider, and makes the body kinematic.
        /// </summary>
        private void HideDeadBody()
        {
            if (!DeathRules.HideBody(deathAt >= 0 || snapshot.State == State.Dead)) return;
            melee.Stop();
            motion.Visual.gameObject.SetActive(false);
            foreach (Collider collider in physical.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            physicalBody.isKinematic = true;
        }

        /// <summary>
        /// The soul's value is claimed once and kept in soulValue. soulSpawned comes from the spawn
        /// result, so TickDeath keeps retrying every frame until the spawn succeeds.
        /// </summary>
        private void CreateSoul()
        {
            if (soulSpawned) return;
            if (deathPoint == Vector3.zero)
                deathPoint = PhysicsRoot.position + Vector3.up * .55f;
            if (soulValue == 0)
                soulValue = reward.Claim(UnityEngine.Random.value);
            soulSpawned = SoulDrop.Spawn(deathPoint, soulValue, parent.photonView.ViewID);
        }

        /// <summary>
        /// Handles a death seen by either path: the local event, or a Dead state from a snapshot.
        /// The master removes the enemy when DeathRules allows cleanup for the time since death and
        /// the soul state.
        /// </summary>
        private bool TickDeath(bool master)
        {
            if (deathAt < 0 && snapshot.State != State.Dead) return false;
            if (deathAt < 0)
            {
                deathAt = Time.time;
                deathPoint = PhysicsRoot.position + Vector3.up * .55f;
            }
            HideDeadBody();
            if (master)
            {
                CreateSoul();
                if (DeathRules.Cleanup(Time.time - deathAt, soulSpawned)) Remove();
            }
            return true;
        }

        public bool ForcedPursuit => brain != null && brain.ForcedPursuit;

        /// <summary>
        /// Only players who are not crouching, crawling or tumbling, as StandingGaze decides, can
        /// hold the monster still by looking at it.
        /// </summary>
        private static bool Standing(PlayerAvatar p)
        {
            PlayerTumble tumble = Fields.Get<PlayerTumble>(p, nameof(PlayerAvatar.tumble));
            return StandingGaze.Eligible(Fields.Get<bool>(p, nameof(PlayerAvatar.isCrouching)),
                Fields.Get<bool>(p, nameof(PlayerAvatar.isCrawling)),
                tumble && Fields.Get<bool>(tumble, nameof(PlayerTumble.isTumbling)));
        }

        /// <summary>
        /// The player must be in front of the body and have a clear line to either the head or a
        /// point 1.2 m above the root.
        /// </summary>
        private bool FrontAndClear(PlayerAvatar p)
        {
            Vector3 delta = WorldQueries.Eye(p) - PhysicsRoot.position, forward = PhysicsRoot.forward;
            return FrontGaze.FacesViewer(forward.x, forward.z, delta.x, delta.z)
                && (WorldQueries.Clear(WorldQueries.Eye(p), motion.Map["head"].position)
                    || WorldQueries.Clear(WorldQueries.Eye(p), PhysicsRoot.position + Vector3.up * 1.2f));
        }

        private bool LocalWatching(PlayerAvatar p) => WorldQueries.Living(p) && Standing(p)
            && WorldQueries.WatchedFromFront(p, motion.Map["head"].position,
                PhysicsRoot.position + Vector3.up * 1.2f, PhysicsRoot);

        /// <summary>
        /// The sense point is 0.85 m up and 0.18 m behind the root. A player's core within 0.9 m of
        /// it, with a clear line to 2.5 cm short, counts as sensed.
        /// </summary>
        private bool SensesNearby(PlayerAvatar player)
        {
            Collider core = PlayerBody.Collider(player);
            Vector3 sense = PhysicsRoot.TransformPoint(new Vector3(0, .85f, -.18f));
            Vector3 core3d = core ? core.ClosestPoint(sense) : CoverReach.Point(player);
            float limit = .9f;
            return (core3d - sense).sqrMagnitude <= limit * limit
                && WorldQueries.Clear(sense, Vector3.MoveTowards(core3d, sense, .025f));
        }

        /// <summary>
        /// Counts who is watching. A remote player's own report is used for 0.3 s and is then
        /// checked against FrontAndClear. The local player, and any player who never reported, is
        /// checked locally. A remote player whose report is older is not counted as watching. The
        /// nearest player who is sensed but not watching becomes the one a gaze stop turns toward.
        /// </summary>
        private void RefreshObservation()
        {
            nearbyObserver = null;
            float bestDistance = float.PositiveInfinity;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!player) continue;
                int viewId = player.photonView.ViewID;
                bool hasView = ownerViews.TryGetValue(viewId, out OwnerView owner);
                bool remoteFresh = SemiFunc.IsMultiplayer() && player != PlayerAvatar.instance
                    && hasView && Time.time - owner.At < .3f;
                bool standing = WorldQueries.Living(player) && Standing(player) && (!remoteFresh || owner.Standing);
                bool nearby = false;
                if (standing)
                {
                    bool watch = remoteFresh ? owner.Watching && FrontAndClear(player)
                        : !hasView && LocalWatching(player);
                    bool sensed = SensesNearby(player);
                    nearby = sensed || watch;
                    if (sensed && !watch)
                    {
                        float distance = (player.transform.position - PhysicsRoot.position).sqrMagnitude;
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            nearbyObserver = player;
                        }
                    }
                }
                sharedGaze.Report(viewId, nearby, standing, Time.time);
            }
            watched = sharedGaze.Watched(Time.time);
        }

        /// <summary>
        /// Non-master clients report their local player's stance and view to the master at most
        /// every 0.08 s of unscaled time. The sequence numbers let the master drop reports that
        /// arrive out of order.
        /// </summary>
        private void PublishObservation()
        {
            if (!SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClientOrSingleplayer() || Time.unscaledTime < nextViewReport) return;
            PlayerAvatar local = PlayerAvatar.instance;
            if (!local || !local.photonView.IsMine) return;
            nextViewReport = Time.unscaledTime + .08f;
            bool seen = WorldQueries.Living(local) && WorldQueries.Watched(local, motion.Map["head"].position,
                PhysicsRoot.position + Vector3.up * 1.2f);
            photonView.RPC(nameof(ObserverViewRPC), RpcTarget.MasterClient,
                local.photonView.ViewID, Standing(local), LocalWatching(local), seen,
                ++viewReportSequence);
        }

        /// <summary>
        /// Rejects reports older than 0.65 s or more than 0.25 s in the future, reports from anyone
        /// but the avatar's owner, and any sequence not newer than the stored one.
        /// </summary>
        [PunRPC]
        private void ObserverViewRPC(int id, bool standing, bool watching, bool seen,
            int sequence, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.IsMultiplayer()) return;
            double age = PhotonNetwork.Time - info.SentServerTime;
            if (age > .65 || age < -.25) return;
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (!player || player.photonView.Owner != info.Sender) return;
            if (ownerViews.TryGetValue(id, out OwnerView existing)
                && sequence <= existing.Sequence)
                return;
            ownerViews[id] = new OwnerView
            {
                Standing = standing, Watching = watching, Seen = seen,
                At = Time.time, Sequence = sequence
            };
        }

        private struct OwnerView
        {
            public bool Standing, Watching, Seen;
            public float At;
            public int Sequence;
        }

        /// <summary>
        /// Being watched stops ordinary movement except during forced pursuit, a stun or while
        /// grabbed.
        /// </summary>
        private bool OrdinaryGazeStop => ready && present && !Dying && !ForcedPursuit && watched
            && stun.stunTimer <= 0f
            && (!grab || grab.playerGrabbing.Count == 0);

        /// <summary>
        /// Holds the body in place while watched. Rotation is taken once at the start of each stop.
        /// Horizontal position and rotation are frozen with falling kept, and the body may turn
        /// toward a nearby observer at 85°/s while the stepped pose stays clear.
        /// </summary>
        private void StopForGaze()
        {
            obstacles.StopCartAssist(Time.fixedDeltaTime);
            if (!gazeAnchored)
            {
                gazeAnchored = true;
                gazeAnchorRotation = physicalBody.rotation;
                steering.Reset();
            }
            motorVelocity = movementIntent = Vector3.zero;
            surfaceMotor.Stop();
            travelWatch.Reset();
            if (!physicalBody.isKinematic)
            {
                Vector3 fallVelocity = physicalBody.linearVelocity;
                physicalBody.linearVelocity = new Vector3(0f, fallVelocity.y, 0f);
                physicalBody.angularVelocity = Vector3.zero;
                physicalBody.constraints = RigidbodyConstraints.FreezeRotation
                    | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
                if (nearbyObserver)
                {
                    Vector3 toward = Vector3.ProjectOnPlane(
                        nearbyObserver.transform.position - physicalBody.position, Vector3.up);
                    if (toward.sqrMagnitude > .04f)
                    {
                        Quaternion target = Quaternion.LookRotation(toward);
                        Quaternion forward = Quaternion.RotateTowards(
                            gazeAnchorRotation, target, 85f * Time.fixedDeltaTime);
                        if (WallSafety.ClearStepPose(physicalBody.position,
                            forward, duck.Weight))
                            physicalBody.rotation = gazeAnchorRotation = forward;
                    }
                }
            }
            transform.SetPositionAndRotation(physicalBody.position, gazeAnchorRotation);
            physical.positionSpeedIdle = physical.positionSpeedChase = 0f;
        }

        /// <summary>
        /// Peers only. The pose is held while the snapshot says Observe and pursuit is not forced.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready || !present || !physicalBody || Dying) return;
            if (SemiFunc.IsMasterClientOrSingleplayer()) return;
            ApplyPeerVisual(snapshot.State == State.Observe && !ForcedPursuit,
                Time.deltaTime);
        }

        private bool peerProximityTurn, peerVisualReady, peerVisualHeld;
        private Vector3 peerVisualBase, peerVisualAnchor, peerVisualVelocity;
        private Quaternion peerVisualBaseRotation, peerVisualAnchorRotation;

        /// <summary>
        /// Degrees per second a held peer model turns toward the master's rotation while a player
        /// is near.
        /// </summary>
        private const float WatchTurnRate = 95f;

        /// <summary>
        /// Puts the model back at the local pose recorded when ApplyPeerVisual first ran, and
        /// releases any hold.
        /// </summary>
        private void ResetPeerVisual()
        {
            if (peerVisualReady && motion && motion.Visual)
                motion.Visual.SetLocalPositionAndRotation(peerVisualBase, peerVisualBaseRotation);
            peerVisualHeld = false;
            peerVisualVelocity = Vector3.zero;
        }

        /// <summary>
        /// When first observed, the model's world pose is captured and held so smoothing does not
        /// move it while watched. With a nearby player it turns toward the master's rotation at
        /// 95°/s. After release it returns to its base pose with a 0.12 s time constant: at 60 fps
        /// each frame closes 1 − e^(−0.139) ≈ 13% of the rotation gap.
        /// </summary>
        public void ApplyPeerVisual(bool observed, float dt)
        {
            Transform visual = motion.Visual;
            if (!peerVisualReady)
            {
                peerVisualReady = true;
                peerVisualBase = visual.localPosition;
                peerVisualBaseRotation = visual.localRotation;
            }
            if (observed)
            {
                if (!peerVisualHeld)
                {
                    peerVisualHeld = true;
                    peerVisualAnchor = visual.position;
                    peerVisualAnchorRotation = visual.rotation;
                }
                if (peerProximityTurn && dt > 0)
                    peerVisualAnchorRotation = Quaternion.RotateTowards(
                        peerVisualAnchorRotation, networkRotation * peerVisualBaseRotation,
                        WatchTurnRate * dt);
                visual.SetPositionAndRotation(peerVisualAnchor, peerVisualAnchorRotation);
                return;
            }
            // An invalid or zero frame time leaves the model as it is.
            if (dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt)) return;
            peerVisualHeld = false;
            visual.localPosition = Vector3.SmoothDamp(
                visual.localPosition, peerVisualBase,
                ref peerVisualVelocity, .12f, 100f, dt);
            visual.localRotation = Quaternion.Slerp(visual.localRotation,
                peerVisualBaseRotation, 1f - Mathf.Exp(-dt / .12f));
        }

        public bool Ready => ready;
        public bool Dying => deathAt >= 0 || snapshot.State == State.Dead;
        public bool ObservedOrHeld => watched || (grab && grab.playerGrabbing.Count > 0);
        public int CurrentHealth => health ? Fields.Get<int>(health, nameof(EnemyHealth.healthCurrent)) : 0;
        /// <summary>
        /// Places both bodies directly at a native placement and makes the monster present again,
        /// so peers do not smooth from the old spot.
        /// </summary>
        public void SyncNativePlacement(Vector3 position)
        {
            gazeAnchored = false;
            ResetPeerVisual();
            networkPosition = previousPhysicalPosition = position;
            physical.transform.position = position;
            transform.position = position;
            SetPresence(true);
        }

        /// <summary>
        /// Stuck recovery does not count time while the monster is absent, dying, grabbed by
        /// someone strong, watched without forced pursuit, in the spawn pose, stunned, frozen,
        /// kinematic, or in a state that holds position.
        /// </summary>
        public bool RecoveryPaused
        {
            get
            {
                if (!ready || !present || brain == null || Dying || CurrentHealth <= 0
                    || (grab && grab.playerGrabbing.Count > 0 && CanLiftNow())
                    || (watched && !ForcedPursuit)
                    || Time.time < spawnPoseUntil
                    || stun.stunTimer > 0f || enemy.FreezeTimer > 0f
                    || physicalBody.isKinematic)
                    return true;
                return brain.State == State.Observe || brain.State == State.Startle
                    || brain.State == State.RageTransition || brain.State == State.Attack
                    || brain.State == State.Exhausted || brain.State == State.Stunned
                    || brain.State == State.Dead || brain.State == State.LookUnder
                    || brain.State == State.UnderAttack || brain.State == State.InspectUnder
                    || (brain.State == State.RoamBurst && brain.StateTime < .55f);
            }
        }

        /// <summary>
        /// A player counts as seeing the monster through the local watch test, or through a report
        /// under 0.3 s old that they saw it, when a line from their eye to the head or to a point 1
        /// m above the root is also clear.
        /// </summary>
        public bool SeenByAnyPlayer()
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!WorldQueries.Living(player)) continue;
                bool ownerSaysSeen = ownerViews.TryGetValue(player.photonView.ViewID, out OwnerView owner)
                    && Time.time - owner.At < .3f && owner.Seen;
                bool sharedClear = WorldQueries.Clear(WorldQueries.Eye(player),
                    motion.Map["head"].position)
                    || WorldQueries.Clear(WorldQueries.Eye(player), PhysicsRoot.position + Vector3.up);
                if (WorldQueries.Watched(player, motion.Map["head"].position,
                    PhysicsRoot.position + Vector3.up) || (ownerSaysSeen && sharedClear))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Can only lower health. With 80 of 100 left, a value of 120 clamps to 100 and health
        /// stays 80, while 50 sets it to 50. A value of 0 or less, or a dying monster, changes
        /// nothing.
        /// </summary>
        public void RestoreRecoveryHealth(int remaining)
        {
            if (remaining > 0 && CurrentHealth > 0 && !Dying)
                Fields.Set(health, nameof(EnemyHealth.healthCurrent),
                    Mathf.Min(CurrentHealth,
                        Mathf.Clamp(remaining, 1, health.health)));
        }

        /// <summary>
        /// Marks a monster that was never placed as ready but absent, so it can later take part in
        /// presence cycling.
        /// </summary>
        public void RestoreDormantReadiness()
        {
            if (ready) return;
            ready = true;
            SetPresence(false);
        }

        /// <summary>
        /// No change happens while dying or when the state already matches. Going absent stops
        /// melee, audio, motion and stall tracking before the body and model are hidden.
        /// </summary>
        public void SetPresence(bool active)
        {
            if (Dying || present == active) return;
            present = active;
            if (!active)
            {
                melee.Stop();
                audio.Stop();
                motorVelocity = movementIntent = Vector3.zero;
                surfaceMotor.Stop();
                confirmedStall = false;
                travelWatch.Reset();
                cartBypass.Reset();
            }
            physical.gameObject.SetActive(active);
            SetVisual(active);
        }

        /// <summary>
        /// Brings the monster back for a presence cycle. Gaze, peer visuals, observation reports,
        /// avoidance and arm-avoidance state are reset on every client. The master then places the
        /// body natively or through recovery, builds a new brain and clears all target, sound and
        /// route memory.
        /// </summary>
        public void NativeSpawn(bool recovering = false)
        {
            if (Dying) return;
            gazeAnchored = false;
            ResetPeerVisual();
            confirmedStall = false;
            pursuitPlanned = false;
            pursuitId = -1;
            sharedGaze.Clear();
            ownerViews.Clear();
            enemyAvoidance?.Reset();
            travelWatch.Reset();
            cartBypass.Reset();
            ready = true;
            present = true;
            physical.gameObject.SetActive(true);
            SetVisual(true);
            melee.Stop();
            lastHitSequence = lastImpactSequence = -1;
            roaming = new NativeRoaming(enemy);
            motion.Backwards = false;
            foreach (ArmAvoidance avoidance in motion.Avoidance)
            {
                avoidance.Initialized = false;
                avoidance.WeightVelocity = avoidance.Weight = 0;
                avoidance.Velocity = Vector3.zero;
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                agent.enabled = true;
                if (recovering)
                {
                    // A recovery with no valid point despawns the parent for 2 s and stays absent
                    // instead of moving.
                    if (!SpawnPlacement.Recovery(physical.transform.position,
                            physical.transform.rotation, out Vector3 recoveryPoint))
                    {
                        parent.Despawn();
                        parent.DespawnedTimer = 2f;
                        SetPresence(false);
                        return;
                    }
                    enemy.EnemyTeleported(recoveryPoint);
                }
                else if (!SemiFunc.EnemySpawn(enemy))
                {
                    SetPresence(false);
                    return;
                }
                physicalBody.isKinematic = false;
                // The new brain carries the state sequence on, so the strike latches keyed by it
                // never take a new attack for one of the last life.
                int sequence = brain.Sequence + 1;
                brain = new FlinchBrain(Plugin.BrainSettings());
                brain.Restore(new BrainSnapshot { Sequence = sequence });
                snapshot = brain.Capture();
                knowledge.Forget();
                sounds.Clear();
                recognition.Clear();
                leaving = seeking = false;
                returningToNav = freezeGroundTrail = false;
                routeCorners = Array.Empty<Vector3>();
                lastSeen = -100;
                coverApproachKnown = false;
                coverLookAt = -1;
                visibleTarget = lowTarget = null;
                targetId = -1;
                lastMoveState = State.Dead;
                patrolAt = pathAt = 0;
                gazeUntil = 0;
                gazeTargetId = -1;
                // The agent is warped to the NavMesh only when a point lies within 1 m. The new
                // anchor and trail start there.
                if (NavMesh.SamplePosition(transform.position, out NavMeshHit recoveredNav,
                    1f, NavMesh.AllAreas))
                {
                    agent.enabled = true;
                    agent.Warp(recoveredNav.position);
                    navAnchor = recoveredNav.position;
                    hasNavAnchor = true;
                }
                groundTrail.Record(ToKnowledgePoint(physical.transform.position), true);
            }
            present = true;
            SetVisual(true);
            // Movement and the brain tick wait 3 s while the spawn pose settles.
            spawnPoseUntil = Time.time + 3f;
            networkPosition = previousPhysicalPosition = physical.transform.position;
            networkRotation = physical.transform.rotation;
            Plugin.Instance?.CombatLog("FLINCH_PRESENCE: native Robe spawn cycle");
        }

        private bool SearchKnown => SearchKnownAt(Time.time);
        /// <summary>
        /// A target stays searchable until searchUntil while seeking, and otherwise for
        /// UnreachableSeconds after it was last seen.
        /// </summary>
        private bool SearchKnownAt(float now) => knowledge.Id >= 0
            && (seeking ? now < searchUntil
                : now - lastSeen < brain.Config.UnreachableSeconds);

        private void StartRobeSearch(Vector3 origin)
        {
            seeking = true;
            // The search ends at lastSeen + UnreachableSeconds, the same moment the non-seeking
            // window in SearchKnownAt would have closed.
            searchUntil = lastSeen + brain.Config.UnreachableSeconds;
            seekPoint = origin;
            LevelPoint current = enemy.GetLevelPointAhead(seekPoint);
            if (current) seekPoint = current.transform.position;
            Fields.Set(physical, nameof(EnemyRigidbody.notMovingTimer), 0f);
            pathAt = 0f;
        }

        /// <summary>
        /// Walks from level point to level point ahead of where the target was last seen. It moves
        /// to the next point on coming within 2 m or after 3 s stuck while not clearing an
        /// obstacle. When the deadline passes it forgets the target, tells the brain the search is
        /// over and starts a new roaming route.
        /// </summary>
        private Vector3 RobeSearchDestination(Vector3 body)
        {
            if (!seeking)
            {
                StartRobeSearch(remembered);
            }
            if (Time.time >= searchUntil)
            {
                seeking = false;
                knowledge.Forget();
                lastSeen = -100;
                brain.FinishSearch();
                roaming.ChangeRoute();
                return body;
            }
            if (Vector3.Distance(body, seekPoint) < 2f
                || (Fields.Get<float>(physical, nameof(EnemyRigidbody.notMovingTimer)) >= 3f
                    && !obstacles.Clearing))
            {
                LevelPoint point = enemy.GetLevelPointAhead(seekPoint);
                if (point && Vector3.Distance(point.transform.position, seekPoint) > .1f)
                {
                    seekPoint = point.transform.position;
                    pathAt = 0f;
                }
            }
            return seekPoint;
        }
    }
}
