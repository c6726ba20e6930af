// Stand-in for the host game's own assembly (global namespace): PhysGrabObject, PhysGrabber,
// PhysGrabObjectCollider, PhysGrabObjectImpactDetector, PhysGrabCart, PhysGrabHinge,
// NotValuableObject, PhysAttribute and GrabForce. A plain replacement, not the game's code, so the
// plugin runs here.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class GrabForce : ScriptableObject
{
    public float amount = 1f;
}

public class PhysAttribute : ScriptableObject
{
    public float mass = 1f;
}

// An object players can grab: while grabbed, each fixed step pulls it toward the grabbers' hold
// point.
public class PhysGrabObject : MonoBehaviour
{
    public bool overrideTagsAndLayers = true;
    public bool ignoreGrabPointCentering;
    public bool isMaster;
    public bool spawned;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint;
    public Vector3 grabDisplacementCurrent;

    internal bool grabbedLocal;
    private Rigidbody body;
    // When an enemy last pushed or rolled it.
    internal float enemyInteractTime = float.NegativeInfinity;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        isMaster = SemiFunc.IsMasterClientOrSingleplayer();
        centerPoint = Center();
    }

    private void Update()
    {
        centerPoint = Center();
    }

    public void EnemyInteractTimeSet() => enemyInteractTime = Time.time;

    private void FixedUpdate()
    {
        playerGrabbing.RemoveAll(grabber => !grabber);
        centerPoint = Center();
        if (playerGrabbing.Count > 0) PhysicsGrabbingManipulation();
    }

    // The middle of its solid colliders, else its position.
    private Vector3 Center()
    {
        Collider[] solid = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
        if (solid.Length == 0) return transform.position;
        Bounds bounds = solid[0].bounds;
        foreach (Collider c in solid) bounds.Encapsulate(c.bounds);
        return bounds.center;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PhysicsGrabbingManipulation()
    {
        Vector3 target = Vector3.zero;
        foreach (PhysGrabber grabber in playerGrabbing) target += grabber.HoldPoint();
        target /= playerGrabbing.Count;
        grabDisplacementCurrent = target - centerPoint;
        if (isMaster && body && !body.isKinematic) body.linearVelocity = grabDisplacementCurrent * 10f;
    }
}

// A player's grab beam: holds one object at the distance it was grabbed from, in front of the
// player's eye.
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabDistance = 1.5f;

    private void Awake()
    {
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    public void Grab(PhysGrabObject target)
    {
        Release();
        if (!target) return;
        grabbedPhysGrabObject = target;
        grabDistance = Vector3.Distance(Eye().position, target.centerPoint);
        target.playerGrabbing.Add(this);
        if (playerAvatar && playerAvatar == PlayerAvatar.instance) target.grabbedLocal = true;
    }

    public void Release()
    {
        if (grabbedPhysGrabObject)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            grabbedPhysGrabObject.grabbedLocal = grabbedPhysGrabObject.playerGrabbing.Any(grabber =>
                grabber && grabber.playerAvatar && grabber.playerAvatar == PlayerAvatar.instance);
        }
        grabbedPhysGrabObject = null;
    }

    internal Vector3 HoldPoint()
    {
        Transform eye = Eye();
        return eye.position + eye.forward * grabDistance;
    }

    private Transform Eye() => playerAvatar && playerAvatar.localCamera ? playerAvatar.localCamera.GetOverrideTransform() : transform;
}

public class PhysGrabObjectCollider : MonoBehaviour
{
}

// Impacts and breaks of a physics object. The stand-in physics has no collision response, so
// impacts arrive only through the break calls.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool particleDisable;
    public bool slidingDisable;
    public bool destroyDisable;
    public bool playerHurtDisable;
    public UnityEvent onAllImpacts = new UnityEvent();
    public UnityEvent onImpactLight = new UnityEvent();
    public UnityEvent onImpactMedium = new UnityEvent();
    public UnityEvent onImpactHeavy = new UnityEvent();
    public UnityEvent onAllBreaks = new UnityEvent();
    public UnityEvent onBreakLight = new UnityEvent();
    public UnityEvent onBreakMedium = new UnityEvent();
    public UnityEvent onBreakHeavy = new UnityEvent();
    public UnityEvent onDestroy = new UnityEvent();
    public UnityEvent onHurtColliderHit = new UnityEvent();
    [SerializeField] private bool isIndestructible;

    public void BreakHeavy(Vector3 _contactPoint, bool _forceBreak = false, float _minimumValue = 0f)
    {
        if (isIndestructible && !_forceBreak) return;
        onBreakHeavy?.Invoke();
        onAllBreaks?.Invoke();
    }

    public void DestroyObject(bool _effects = true, bool _network = true)
    {
        if (isIndestructible) return;
        onDestroy?.Invoke();
        Destroy(gameObject);
    }
}

// A cart: pulled while a player grabs it, carrying the grabbable objects inside its bounds.
public class PhysGrabCart : MonoBehaviour
{
    private bool cartBeingPulled;
    private List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();

    private void FixedUpdate()
    {
        PhysGrabObject own = GetComponent<PhysGrabObject>();
        cartBeingPulled = own && own.playerGrabbing.Count > 0;
        Collider[] parts = GetComponentsInChildren<Collider>().Where(c => c.enabled).ToArray();
        if (parts.Length == 0)
        {
            itemsInCart.Clear();
            return;
        }
        Bounds bounds = parts[0].bounds;
        foreach (Collider c in parts) bounds.Encapsulate(c.bounds);
        itemsInCart = FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
            .Where(item => item != own && bounds.ClosestPoint(item.centerPoint) == item.centerPoint).ToList();
    }
}

// A hinged door or lid; once the hinge is destroyed the part hangs free.
public class PhysGrabHinge : MonoBehaviour
{
    public void DestroyHinge()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) body.isKinematic = false;
        Destroy(this);
    }
}

public class NotValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public bool hasHealth = true;
    public bool healthDestroy = true;
    public Gradient particleColors;

    private void Start()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body && physAttributePreset) body.mass = physAttributePreset.mass;
    }
}
