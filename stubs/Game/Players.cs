// Stand-in for the host game's own assembly (global namespace): PlayerAvatar and its camera,
// PlayerHealth, PlayerTumble, PlayerController, PlayerVoiceChat and PlayerDeathSpot.
// A plain replacement, not the game's code, so the plugin runs here.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerLocalCamera localCamera;
    public string steamID;
    public bool isCrouching;
    public bool isCrawling;
    public Vector3 LastNavmeshPosition;

    internal bool isDisabled;
    internal bool deadSet;
    // Camera state synced from a remote owner; a local avatar never receives one.
    private bool clientCameraStateValid;
    private Vector3 clientCameraPosition;
    private Quaternion clientCameraRotation = Quaternion.identity;
    private PlayerVoiceChat voiceChat;

    internal bool Alive => gameObject.activeInHierarchy && !isDisabled && !deadSet;

    private void Awake()
    {
        // The first avatar is the local one.
        if (!instance) instance = this;
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        tumble = GetComponentInChildren<PlayerTumble>(true);
        localCamera = GetComponentInChildren<PlayerLocalCamera>(true);
        voiceChat = GetComponent<PlayerVoiceChat>();
        LastNavmeshPosition = transform.position;
    }

    private void Update()
    {
        // Crouching and crawling lower the body and the eye.
        float height = isCrawling ? .6f : isCrouching ? 1.1f : 1.8f;
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        if (body)
        {
            body.height = height;
            body.center = Vector3.up * (height * .5f);
        }
        if (localCamera) localCamera.transform.localPosition = Vector3.up * (height - .2f);
        if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, .5f, NavMesh.AllAreas))
            LastNavmeshPosition = hit.position;
    }

    // Health reached zero: the avatar is dead and leaves a death spot behind.
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        PhysGrabber grabber = GetComponent<PhysGrabber>();
        if (grabber) grabber.Release();
        GameObject spot = new GameObject("Player Death Spot");
        spot.transform.position = transform.position;
        if (GameDirector.instance) GameDirector.instance.PlayerDeathSpots.Add(spot.AddComponent<PlayerDeathSpot>());
    }
}

// The local player's view; the override transform is the camera's own.
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    private PlayerAvatar playerAvatar;

    private void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
    }

    // Lowers health; zero is death. With savingGrace a blow leaves at least 1 health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || health <= 0) return;
        health = Mathf.Max(savingGrace ? 1 : 0, health - damage);
        if (health <= 0 && playerAvatar) playerAvatar.PlayerDeath(enemyIndex);
    }
}

// The tumbling body: while tumbling its collider is the player's body and a shove slides the
// player over the floor until the tumble time runs out.
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    private PlayerAvatar playerAvatar;
    private PhysGrabObject physGrabObject;
    private Collider body;
    private float tumbleTimer;
    private Vector3 velocity;

    private void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        physGrabObject = GetComponent<PhysGrabObject>();
        body = GetComponent<Collider>();
        if (body) body.enabled = isTumbling;
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
        if (isTumbling && tumbleTimer <= 0f) tumbleTimer = 1f;
        if (!isTumbling)
        {
            tumbleTimer = 0f;
            velocity = Vector3.zero;
        }
        if (body) body.enabled = isTumbling;
    }

    public void TumbleOverrideTime(float _time) => tumbleTimer = _time;

    public void TumbleForce(Vector3 _force)
    {
        if (isTumbling) velocity += _force;
    }

    private void Update()
    {
        if (!isTumbling) return;
        Transform player = playerAvatar ? playerAvatar.transform : transform;
        Vector3 step = new Vector3(velocity.x, 0f, velocity.z) * Time.deltaTime;
        // The slide stops at walls.
        if (step.sqrMagnitude > 0f && !Physics.Raycast(player.position + Vector3.up * .3f, step.normalized,
                step.magnitude + .3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            player.position += step;
        velocity = Vector3.MoveTowards(velocity, Vector3.zero, 20f * Time.deltaTime);
        tumbleTimer -= Time.deltaTime;
        if (tumbleTimer <= 0f) TumbleRequest(false, false);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public CapsuleCollider col;
    public float MoveSpeed = 2f;
    public float SprintSpeed = 4f;

    private void Awake()
    {
        instance = this;
        if (!col) col = GetComponent<CapsuleCollider>();
    }
}

// The player's voice. Nothing records a microphone here: the loudness fields hold what a test
// sets; the crawl counter counts the frames of loud speech while crawling.
public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    private float clipLoudnessNoTTS;
    private int clipLoudnessCrawlingCounter;
    private PlayerAvatar playerAvatar;

    private void Awake()
    {
        if (!instance) instance = this;
        playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    private void Update()
    {
        clipLoudnessCrawlingCounter = playerAvatar && playerAvatar.isCrawling && clipLoudnessNoTTS > .05f
            ? clipLoudnessCrawlingCounter + 1 : 0;
    }
}

public class PlayerDeathSpot : MonoBehaviour
{
}
