// Stand-in for the host game's own assembly (global namespace): EnemyParent, Enemy and its states,
// EnemyHealth, EnemyNavMeshAgent and EnemyRigidbody. A plain replacement, not the game's code, so
// the plugin runs here.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public enum EnemyType
{
    Tier1,
    Tier2,
    Tier3,
}

public enum EnemyState
{
    None,
    Spawn,
    Roaming,
    ChaseBegin,
    Chase,
    ChaseSlow,
    LookUnder,
    Sneak,
    Investigate,
    Stunned,
    Leave,
    Despawn,
}

// The enemy's root: spawn and despawn with their timers, and the object they switch on and off. Like the
// enemy itself it is networked, so it brings its PhotonView along.
[RequireComponent(typeof(Photon.Pun.PhotonView))]
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty
    {
        Difficulty1,
        Difficulty2,
        Difficulty3,
    }

    public string enemyName;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 120f;
    public float SpawnedTimeMax = 300f;
    public float DespawnedTimeMin = 60f;
    public float DespawnedTimeMax = 180f;
    public float SpawnedTimer;
    public float DespawnedTimer;
    public GameObject EnableObject;
    // Set when the game tells this enemy to leave; cleared when the leave starts.
    public bool forceLeave;

    internal Enemy Enemy;
    internal bool SetupDone;
    internal bool Spawned;
    internal LevelPoint firstSpawnPoint;
    internal bool firstSpawnPointUsed;
    internal bool playerClose;

    public PhotonView photonView => GetComponent<PhotonView>();

    // Setup as the level spawns it: joins the level's enemies, starts spawned and reports ready to
    // the generator.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        SetupDone = true;
        if (LevelGenerator.Instance) transform.SetParent(LevelGenerator.Instance.EnemyParent.transform, true);
        if (EnemyDirector.instance && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
        Spawned = true;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (LevelGenerator.Instance && !LevelGenerator.Instance.Generated)
        {
            LevelGenerator.Instance.EnemiesSpawned++;
            LevelGenerator.Instance.EnemySpawnReady();
        }
    }

    // The master counts the spawned time down while no player is within 20 m, and the
    // despawned time always; at zero the enemy despawns or spawns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!SetupDone || !SemiFunc.IsMasterClientOrSingleplayer() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
            return;
        if (Spawned)
        {
            Vector3 position = Enemy ? Enemy.transform.position : transform.position;
            playerClose = SemiFunc.PlayerGetList().Any(player => player.Alive &&
                Vector3.ProjectOnPlane(player.transform.position - position, Vector3.up).magnitude <= 20f);
            if (!playerClose) SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f) Despawn();
        }
        else
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        Spawned = true;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (EnableObject) EnableObject.SetActive(true);
        if (!Enemy) return;
        Enemy.CurrentState = EnemyState.Spawn;
        EnemyStateSpawn state = Enemy.GetComponent<EnemyStateSpawn>();
        if (state && state.OnSpawn != null) state.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        if (Enemy)
        {
            Enemy.CurrentState = EnemyState.Despawn;
            EnemyStateDespawn state = Enemy.GetComponent<EnemyStateDespawn>();
            if (state && state.OnDespawn != null) state.OnDespawn.Invoke();
        }
        if (EnableObject) EnableObject.SetActive(false);
    }

    // Refreshes the rooms the enemy's room checks stand in.
    public void GetRoomVolume()
    {
        foreach (RoomVolumeCheck check in GetComponentsInChildren<RoomVolumeCheck>(true)) check.CheckSet();
    }
}

[RequireComponent(typeof(Photon.Pun.PhotonView))]
public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public Transform CenterTransform;
    public Transform KillLookAtTransform;
    public EnemyState CurrentState;
    public bool Stunned;
    public bool MasterClient;
    public float FreezeTimer;
    public float TeleportedTimer;

    internal EnemyRigidbody Rigidbody;
    internal EnemyParent EnemyParent;
    internal EnemyStateStunned StateStunned;

    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        Rigidbody = EnemyParent ? EnemyParent.GetComponentInChildren<EnemyRigidbody>(true) : GetComponentInChildren<EnemyRigidbody>(true);
        StateStunned = GetComponent<EnemyStateStunned>();
        MasterClient = SemiFunc.IsMasterClientOrSingleplayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Stunned = StateStunned && StateStunned.stunTimer > 0f;
        FreezeTimer = Mathf.Max(0f, FreezeTimer - Time.deltaTime);
        TeleportedTimer = Mathf.Max(0f, TeleportedTimer - Time.deltaTime);
    }

    // Moves the enemy and its physical body to the position.
    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        if (Rigidbody)
        {
            Rigidbody.transform.position = position;
            UnityEngine.Rigidbody body = Rigidbody.GetComponent<UnityEngine.Rigidbody>();
            if (body) body.linearVelocity = Vector3.zero;
        }
        TeleportedTimer = 1f;
    }

    // The next level point on the way toward the position: among the points more than 2 m away
    // and ahead (toward the position, or forward once there), the one nearest the position.
    public LevelPoint GetLevelPointAhead(Vector3 position)
    {
        Vector3 here = transform.position;
        Vector3 ahead = Vector3.ProjectOnPlane(position - here, Vector3.up);
        if (ahead.magnitude < .5f) ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        ahead.Normalize();
        return SemiFunc.LevelPointsGetAll()
            .Where(point => Vector3.Distance(point.transform.position, here) > 2f &&
                Vector3.Dot(Vector3.ProjectOnPlane(point.transform.position - here, Vector3.up).normalized, ahead) > .3f)
            .OrderBy(point => Vector3.Distance(point.transform.position, position))
            .FirstOrDefault();
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateDespawn : MonoBehaviour
{
    public UnityEvent OnDespawn = new UnityEvent();
    public bool ChaseDespawn = true;
    public bool StuckDespawn = true;
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public UnityEvent onStunnedStart = new UnityEvent();
    public UnityEvent onStunnedEnd = new UnityEvent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float time)
    {
        if (stunTimer <= 0f) onStunnedStart?.Invoke();
        stunTimer = Mathf.Max(stunTimer, time);
    }

    private void Update()
    {
        if (stunTimer <= 0f) return;
        stunTimer -= Time.deltaTime;
        if (stunTimer > 0f) return;
        stunTimer = 0f;
        onStunnedEnd?.Invoke();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool spawnValuable = true;
    public Transform meshParent;
    public bool impactHurt;
    public int impactLightDamage;
    public int impactMediumDamage;
    public int impactHeavyDamage;
    public bool objectHurt;
    public bool objectHurtStun = true;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeathStart = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    public UnityEvent onObjectHurt = new UnityEvent();

    internal bool dead;
    [SerializeField] private AnimationCurve hurtCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
    private PlayerAvatar onObjectHurtPlayer;
    private Vector3 hurtDirection;
    private float damageResistance;
    private float damageResistanceTimer;

    private void Awake()
    {
        healthCurrent = health;
    }

    private void Update()
    {
        damageResistanceTimer = Mathf.Max(0f, damageResistanceTimer - Time.deltaTime);
    }

    // For the given time, hits lose this share of their damage.
    public void OverrideDamageResistance(float _resistance, float _time)
    {
        damageResistance = _resistance;
        damageResistanceTimer = _time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        float resistance = damageResistanceTimer > 0f ? damageResistance : 0f;
        healthCurrent = Mathf.Max(0, healthCurrent - Mathf.RoundToInt(_damage * (1f - resistance)));
        hurtDirection = _hurtDirection;
        onHurt?.Invoke();
        if (healthCurrent <= 0) Death();
    }

    private void Death()
    {
        dead = true;
        onDeathStart?.Invoke();
        // The native reward: a big enemy valuable where the enemy fell.
        if (spawnValuable && SemiFunc.IsMasterClientOrSingleplayer() && AssetManager.instance && AssetManager.instance.enemyValuableBig)
            Instantiate(AssetManager.instance.enemyValuableBig, transform.position + Vector3.up * .5f, Quaternion.identity);
        onDeath?.Invoke();
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public bool updateRotation = true;
}

// The enemy's physical body: follows its enemy's transform unless follow is disabled, counts the
// time it has not moved and the time it has been grabbed.
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Transform followTarget;
    public bool gravity = true;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 1f;
    public bool grabStun;
    public bool grabOverride;
    public float grabPositionStrength;
    public float grabRotationStrength;
    public float grabTimeMax;
    public float positionSpeedIdle = 1f;
    public float positionSpeedChase = 2f;
    public float positionSpeedLerpIdle;
    public float positionSpeedLerpChase;
    public float rotationSpeedIdle = 1f;
    public float rotationSpeedChase = 2f;
    public float rotationSpeedDamping;
    public AnimationCurve speedResetCurve;
    public float distanceWarpIdle = 10f;
    public float distanceWarpChase = 10f;
    public float notMovingDistance = .01f;
    public UnityEvent onImpactLight = new UnityEvent();
    public UnityEvent onImpactMedium = new UnityEvent();
    public UnityEvent onImpactHeavy = new UnityEvent();
    public UnityEvent onTouchPlayer = new UnityEvent();
    public UnityEvent onTouchPlayerGrabbedObject = new UnityEvent();
    public UnityEvent onTouchPhysObject = new UnityEvent();
    public UnityEvent onGrabbed = new UnityEvent();
    public PhysicsMaterial ColliderMaterialDefault;
    public PhysicsMaterial ColliderMaterialDisabled;
    public PhysicsMaterial ColliderMaterialStunned;
    public PhysicsMaterial ColliderMaterialGrabbed;
    public PhysicsMaterial ColliderMaterialJumping;

    public bool grabbed;
    public float notMovingTimer;
    public float grabForceTimer;
    public float grabStrengthTimer;

    [SerializeField] private float disableFollowPositionResetSpeed = 1f;
    [SerializeField] private float disableFollowRotationResetSpeed = 1f;
    private float disableFollowPositionTimer;
    private float disableFollowRotationTimer;
    private float followPositionBlend = 1f;
    private float followRotationBlend = 1f;
    private Vector3 lastPosition;
    private Rigidbody body;
    private PhysGrabObject grab;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        grab = GetComponent<PhysGrabObject>();
        lastPosition = transform.position;
    }

    public void LightImpact() => onImpactLight?.Invoke();
    public void MediumImpact() => onImpactMedium?.Invoke();
    public void HeavyImpact() => onImpactHeavy?.Invoke();

    // Follow stops for the time and then returns at the reset speed (blend per second).
    public void DisableFollowPosition(float time, float resetSpeed)
    {
        disableFollowPositionTimer = Mathf.Max(disableFollowPositionTimer, time);
        disableFollowPositionResetSpeed = resetSpeed;
        followPositionBlend = 0f;
    }

    public void DisableFollowRotation(float time, float resetSpeed)
    {
        disableFollowRotationTimer = Mathf.Max(disableFollowRotationTimer, time);
        disableFollowRotationResetSpeed = resetSpeed;
        followRotationBlend = 0f;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        bool held = grab && grab.playerGrabbing.Count > 0;
        if (held && !grabbed) onGrabbed?.Invoke();
        grabbed = held;
        if (grabbed)
        {
            grabStrengthTimer += dt;
            grabForceTimer = grabForceNeeded && grab.playerGrabbing.Count >= grabForceNeeded.amount ? grabForceTimer + dt : 0f;
            // A grab that has held long enough takes the body over from the follow.
            if (grabOverride && grabForceTimer >= grabTimeNeeded) DisableFollowPosition(.1f, disableFollowPositionResetSpeed);
        }
        else grabForceTimer = grabStrengthTimer = 0f;

        notMovingTimer = (transform.position - lastPosition).magnitude < notMovingDistance ? notMovingTimer + dt : 0f;
        lastPosition = transform.position;

        if (!body || body.isKinematic || !followTarget) return;
        bool chase = enemy && enemy.CurrentState == EnemyState.Chase;
        if (disableFollowPositionTimer > 0f) disableFollowPositionTimer -= dt;
        else
        {
            followPositionBlend = Mathf.MoveTowards(followPositionBlend, 1f, disableFollowPositionResetSpeed * dt);
            Vector3 toTarget = followTarget.position - body.position;
            if (toTarget.magnitude > (chase ? distanceWarpChase : distanceWarpIdle)) body.position = followTarget.position;
            else
            {
                float curve = speedResetCurve != null ? speedResetCurve.Evaluate(followPositionBlend) : followPositionBlend;
                body.linearVelocity = Vector3.ClampMagnitude(toTarget / dt, (chase ? positionSpeedChase : positionSpeedIdle) * curve);
            }
        }
        if (disableFollowRotationTimer > 0f) disableFollowRotationTimer -= dt;
        else
        {
            followRotationBlend = Mathf.MoveTowards(followRotationBlend, 1f, disableFollowRotationResetSpeed * dt);
            float degrees = (chase ? rotationSpeedChase : rotationSpeedIdle) * followRotationBlend * 90f * dt;
            body.MoveRotation(Quaternion.RotateTowards(body.rotation, followTarget.rotation, degrees));
        }
    }
}
