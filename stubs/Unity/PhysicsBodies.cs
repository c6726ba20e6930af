// Stand-in for Unity's colliders and rigidbodies (UnityEngine: Collider, BoxCollider, CapsuleCollider,
// PhysicsMaterial, Rigidbody and their enums): a plain replacement so the plugin runs here. A collider is
// its world-space axis-aligned box; a rigidbody moves by its velocity each fixed step and rests on the
// highest collider top under it, with no other collision response.
using System.Linq;

namespace UnityEngine;

public enum PhysicsMaterialCombine
{
    Average,
    Minimum,
    Multiply,
    Maximum
}

public class PhysicsMaterial : Object
{
    public float dynamicFriction { get; set; } = 0.6f;
    public float staticFriction { get; set; } = 0.6f;
    public float bounciness { get; set; }
    public PhysicsMaterialCombine frictionCombine { get; set; }

    public PhysicsMaterial(string name)
    {
        this.name = name;
    }
}

public abstract class Collider : Component
{
    protected Collider()
    {
        Physics.colliders.Add(this);
    }

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicsMaterial sharedMaterial { get; set; }

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

    // The shape's own box in the local space of its transform.
    internal abstract void LocalBox(out Vector3 center, out Vector3 extents);

    // The world box around the local box's corners, through every parent's position, rotation and scale.
    public Bounds bounds
    {
        get
        {
            LocalBox(out var center, out var e);
            var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return box;
        }
    }

    /// <summary>
    /// The point is found on the world axis-aligned box, so for a rotated box or a capsule it can
    /// differ from Unity, which uses the collider's actual shape.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        // The hit is found on the world axis-aligned box, not on the real shape as in Unity, so
        // rotated boxes and capsule ends are hit where Unity would miss them.
        if (!enabled || !gameObject.activeInHierarchy
            || !Physics.Enter(bounds, ray.origin, ray.direction, out float t, out var normal) || t > maxDistance)
            return false;
        hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, normal = normal, distance = t,
            collider = this };
        return true;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override void LocalBox(out Vector3 center, out Vector3 extents)
    {
        center = this.center;
        extents = size * 0.5f;
    }
}

// Upright along the local y axis (Unity's default direction).
public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;

    /// <summary>
    /// The capsule has no direction setting here; Unity's CapsuleCollider can also lie along the x
    /// or z axis.
    /// </summary>
    internal override void LocalBox(out Vector3 center, out Vector3 extents)
    {
        center = this.center;
        extents = new Vector3(radius, Mathf.Max(radius, height * 0.5f), radius);
    }
}

public enum ForceMode
{
    Force = 0,
    Impulse = 1,
    VelocityChange = 2,
    Acceleration = 5
}

[System.Flags]
public enum RigidbodyConstraints
{
    None = 0,
    FreezePositionX = 2,
    FreezePositionY = 4,
    FreezePositionZ = 8,
    FreezeRotationX = 16,
    FreezeRotationY = 32,
    FreezeRotationZ = 64,
    FreezePosition = 14,
    FreezeRotation = 112,
    FreezeAll = 126
}

public enum RigidbodyInterpolation
{
    None,
    Interpolate,
    Extrapolate
}

public enum CollisionDetectionMode
{
    Discrete,
    Continuous,
    ContinuousDynamic,
    ContinuousSpeculative
}

public class Rigidbody : Component
{
    // Velocity changes waiting for the next step: accelerations (per second) and instant changes.
    Vector3 acceleration, velocityChange;

    public Rigidbody()
    {
        Physics.bodies.Add(this);
    }

    public float mass { get; set; } = 1f;
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public float linearDamping { get; set; }
    public float angularDamping { get; set; } = 0.05f;
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public RigidbodyConstraints constraints { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }

    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        switch (mode)
        {
            case ForceMode.Force: acceleration += force / mass; break;
            case ForceMode.Acceleration: acceleration += force; break;
            case ForceMode.Impulse: velocityChange += force / mass; break;
            case ForceMode.VelocityChange: velocityChange += force; break;
        }
    }

    public void MoveRotation(Quaternion rot) => transform.rotation = rot;

    internal void Step(float dt)
    {
        var change = acceleration * dt + velocityChange;
        acceleration = velocityChange = Vector3.zero;
        if (isKinematic) return;

        var v = linearVelocity + change;
        if (useGravity) v += Physics.gravity * dt;
        v *= 1f / (1f + linearDamping * dt);
        v = Freeze(v, RigidbodyConstraints.FreezePositionX, RigidbodyConstraints.FreezePositionY,
            RigidbodyConstraints.FreezePositionZ);
        var w = angularVelocity * (1f / (1f + angularDamping * dt));
        w = Freeze(w, RigidbodyConstraints.FreezeRotationX, RigidbodyConstraints.FreezeRotationY,
            RigidbodyConstraints.FreezeRotationZ);
        if (w.sqrMagnitude > 0f)
            transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized)
                * transform.rotation;

        // The body's own solid colliders give its footprint and bottom; without any, its position does.
        var own = Physics.Live().Where(c => !c.isTrigger && c.attachedRigidbody == this).ToArray();
        var footprint = new Bounds(transform.position, Vector3.zero);
        if (own.Length > 0)
        {
            footprint = own[0].bounds;
            foreach (var c in own) footprint.Encapsulate(c.bounds);
        }
        float bottom = footprint.min.y;
        footprint.center += v * dt;

        // The highest top, at or below the bottom, of another solid collider under the moved footprint.
        float ground = float.NegativeInfinity;
        foreach (var c in Physics.Live())
        {
            if (c.isTrigger || c.transform.IsChildOf(transform)) continue;
            var box = c.bounds;
            if (box.max.y > bottom + 0.01f || box.max.y <= ground) continue;
            if (box.min.x <= footprint.max.x && box.max.x >= footprint.min.x
                && box.min.z <= footprint.max.z && box.max.z >= footprint.min.z)
                ground = box.max.y;
        }

        var next = transform.position + v * dt;
        float sunk = ground - (bottom + v.y * dt);
        if (sunk > 0f)
        {
            next.y += sunk;
            if (v.y < 0f) v.y = 0f;
        }
        transform.position = next;
        linearVelocity = v;
        angularVelocity = w;
    }

    Vector3 Freeze(Vector3 v, RigidbodyConstraints x, RigidbodyConstraints y, RigidbodyConstraints z)
        => new Vector3((constraints & x) != 0 ? 0f : v.x, (constraints & y) != 0 ? 0f : v.y,
            (constraints & z) != 0 ? 0f : v.z);
}
