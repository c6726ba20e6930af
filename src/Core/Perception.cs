/*
 * Bundles everything the brain perceives in one tick into an immutable value, which
 * FlinchBrain.Tick and TickStatue read and cannot change.
 */
namespace Flinch.Core;

public readonly struct Perception
{
    /// <summary>
    /// Tick clamps a negative count to zero, while TickStatue compares the raw value with zero.
    /// </summary>
    public readonly int VisiblePlayers;
    public readonly bool Watched;
    public readonly bool InReach;
    public readonly bool Provoked;
    public readonly bool HasMemory;
    public readonly bool Stunned;
    public readonly bool Dead;
    public readonly bool LowTarget;
    public readonly bool LowReach;
    /// <summary>
    /// Under statue rules, a hidden target with no KnownCover and no visible player can make the
    /// body give up at once.
    /// </summary>
    public readonly bool Hidden;
    public readonly bool RunningChase;
    public readonly bool Roaming;
    public readonly bool KnownCover;
    public readonly bool CoverEntry;
    public readonly bool Vulnerable;
    public readonly bool Unreachable;

    /// <summary>
    /// Every parameter defaults to false or zero, so a caller names only the signals present in
    /// that tick.
    /// </summary>
    public Perception(int visible = 0, bool watched = false, bool reach = false, bool provoked = false,
        bool memory = false, bool stunned = false, bool dead = false, bool low = false, bool lowReach = false,
        bool hidden = false, bool runningChase = false, bool roaming = false, bool knownCover = false,
        bool coverEntry = false, bool vulnerable = false, bool unreachable = false)
    {
        VisiblePlayers = visible;
        Watched = watched;
        InReach = reach;
        Provoked = provoked;
        HasMemory = memory;
        Stunned = stunned;
        Dead = dead;
        LowTarget = low;
        LowReach = lowReach;
        Hidden = hidden;
        RunningChase = runningChase;
        Roaming = roaming;
        KnownCover = knownCover;
        // a target within low reach can always be entered
        CoverEntry = coverEntry | lowReach;
        Vulnerable = vulnerable;
        Unreachable = unreachable;
    }
}
