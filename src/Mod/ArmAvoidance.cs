using UnityEngine;

namespace Flinch.Mod;

/// <summary>
/// One arm's wall-avoidance state, kept across frames by WallSafety.Arms. Weight blends the
/// correction in and out; Offset is the smoothed correction itself, moved with Velocity.
/// </summary>
public sealed class ArmAvoidance
{
    /// <summary>False until Arms has seeded Offset; clearing it restarts from no correction.</summary>
    public bool Initialized;
    public float Weight, WeightVelocity;
    public Vector3 Velocity;
    public Vector3 Offset;
}
