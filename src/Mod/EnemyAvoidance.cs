using UnityEngine;
namespace Flinch.Mod;
public sealed class EnemyAvoidance
{
    readonly Transform body;
    readonly CartBypass bypass;
    Vector3 goal;
    public EnemyAvoidance(Transform body) { this.body = body; bypass = new(body, enemies: true); }
    public void Reset() => bypass.Reset();
    public Vector3 Resolve(Vector3 velocity, float dt)
    {
        // The goal stays fixed during a bypass, so the detour does not chase the turning velocity.
        // A velocity that turns away from the goal heads somewhere else and drops the bypass.
        if (bypass.Active && Vector3.Dot(velocity, goal - body.position) < 0) bypass.Reset();
        if (!bypass.Active) goal = body.position + velocity.normalized * 8;
        return bypass.Resolve(body.position, goal, velocity, dt);
    }
}
