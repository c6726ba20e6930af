// Stand-in for the host game's own assembly (global namespace): LevelPoint, RoomVolume,
// RoomVolumeCheck, BreakableFloor, TruckDoor and HurtCollider. A plain replacement, not the game's
// code, so the plugin runs here.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;
}

// A room: the space inside its collider's bounds.
public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public Vector3 CheckPosition;
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    public void CheckSet()
    {
        Vector3 point = transform.TransformPoint(CheckPosition);
        CurrentRooms = FindObjectsByType<RoomVolume>(FindObjectsSortMode.None).Where(room =>
        {
            Collider volume = room.GetComponent<Collider>();
            if (!volume) return false;
            Bounds bounds = volume.bounds;
            return bounds.ClosestPoint(point) == point;
        }).ToList();
    }
}

// A floor that gives way when a living player stands on it: its collider goes and the break
// happens once, on the impulse of the break state.
public class BreakableFloor : MonoBehaviour
{
    public GameObject breakParticlesParent;
    private bool broken;
    private bool stateImpulse;

    private void Update()
    {
        if (!broken)
        {
            Collider floor = GetComponent<Collider>();
            if (!floor || !floor.enabled) return;
            Bounds bounds = floor.bounds;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                Vector3 feet = player.transform.position;
                if (player.Alive && feet.x >= bounds.min.x && feet.x <= bounds.max.x && feet.z >= bounds.min.z &&
                    feet.z <= bounds.max.z && Mathf.Abs(feet.y - bounds.max.y) < .3f)
                {
                    broken = true;
                    stateImpulse = true;
                    break;
                }
            }
        }
        if (broken) StateBreak();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateBreak()
    {
        if (!stateImpulse) return;
        stateImpulse = false;
        foreach (Collider part in GetComponentsInChildren<Collider>()) part.enabled = false;
        if (breakParticlesParent) breakParticlesParent.SetActive(true);
    }
}

public class TruckDoor : MonoBehaviour
{
}

// A hurting volume: each frame it hurts the enemies and players overlapping its collider (as its
// logic switches allow), each at most once per cooldown.
public class HurtCollider : MonoBehaviour
{
    public class Hit
    {
        public GameObject hitObject;
        public float cooldown;
    }

    public Enemy enemyHost;
    public bool playerLogic = true;
    public bool playerKill = true;
    public int playerDamage = 10;
    public float playerDamageCooldown = .25f;
    public float playerHitForce;
    public float playerTumbleTime;
    public float playerTumbleForce;
    public bool playerRayCast;
    public bool physLogic = true;
    public bool enemyLogic = true;
    public int enemyDamage;
    public float enemyDamageCooldown = .25f;
    public bool enemyStun;
    public float enemyStunTime = 1f;
    public bool deathPit;
    public bool hasTimer;
    public float timer = .2f;
    public UnityEvent onImpactAny = new UnityEvent();
    public UnityEvent onImpactPlayer = new UnityEvent();
    public UnityEvent onImpactPhysObject = new UnityEvent();
    public UnityEvent onImpactEnemy = new UnityEvent();

    internal PlayerAvatar playerCausingHurt;
    [SerializeField] private bool keepHitCooldownsOnDisable;
    private PlayerAvatar onImpactPlayerAvatar;
    private List<Hit> hits = new List<Hit>();

    private void OnDisable()
    {
        if (!keepHitCooldownsOnDisable) hits.Clear();
    }

    private void Update()
    {
        foreach (Hit hit in hits) hit.cooldown -= Time.deltaTime;
        hits.RemoveAll(hit => hit.cooldown <= 0f);
        Collider volume = GetComponent<Collider>();
        if (volume && volume.enabled)
        {
            Bounds bounds = volume.bounds;
            foreach (Collider other in Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Collide))
            {
                if (other == volume) continue;
                if (enemyLogic)
                {
                    EnemyRigidbody body = other.GetComponentInParent<EnemyRigidbody>();
                    Enemy enemy = body && body.enemy ? body.enemy : other.GetComponentInParent<Enemy>();
                    if (enemy && enemy != enemyHost && !Cooling(enemy.gameObject))
                    {
                        hits.Add(new Hit { hitObject = enemy.gameObject, cooldown = enemyDamageCooldown });
                        EnemyHurt(enemy);
                    }
                }
                if (playerLogic)
                {
                    PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>();
                    if (player && player.Alive) PlayerHurt(player);
                }
            }
        }
        if (hasTimer)
        {
            timer -= Time.deltaTime;
            if (timer <= 0f) gameObject.SetActive(false);
        }
    }

    private bool Cooling(GameObject target) => hits.Any(hit => hit.hitObject == target);

    // Hurts the enemy with enemyDamage from this collider's side, and stuns it when enemyStun is on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool EnemyHurt(Enemy _enemy)
    {
        if (!_enemy || _enemy == enemyHost) return false;
        Vector3 direction = (_enemy.transform.position - transform.position).normalized;
        EnemyHealth health = _enemy.GetComponent<EnemyHealth>();
        if (enemyDamage > 0 && health) health.Hurt(enemyDamage, direction);
        EnemyStateStunned stunned = _enemy.GetComponent<EnemyStateStunned>();
        if (enemyStun && stunned) stunned.Set(enemyStunTime);
        onImpactEnemy?.Invoke();
        onImpactAny?.Invoke();
        return true;
    }

    // The player path: damage, a tumble shove away from the collider, and the impact events; once
    // per player within the cooldown.
    private void PlayerHurt(PlayerAvatar _player)
    {
        if (!_player || Cooling(_player.gameObject)) return;
        hits.Add(new Hit { hitObject = _player.gameObject, cooldown = playerDamageCooldown });
        onImpactPlayerAvatar = _player;
        if (playerDamage > 0 && _player.playerHealth)
            _player.playerHealth.Hurt(playerDamage, false, enemyHost ? SemiFunc.EnemyGetIndex(enemyHost) : -1);
        if (playerTumbleTime > 0f && _player.tumble && _player.Alive)
        {
            Vector3 away = Vector3.ProjectOnPlane(_player.transform.position - transform.position, Vector3.up).normalized;
            _player.tumble.TumbleRequest(true, false);
            _player.tumble.TumbleOverrideTime(playerTumbleTime);
            _player.tumble.TumbleForce(away * playerTumbleForce);
        }
        onImpactPlayer?.Invoke();
        onImpactAny?.Invoke();
    }
}
