namespace Flinch.Core;

/// <summary>
/// The brain sets Patrol and Scan; the body reads the same states as Idle (roaming at rest pace)
/// and Stalk (creeping closer), so those two names share their values.
/// </summary>
public enum State
{
    Patrol, Scan, Lookout, Observe, Startle, Panic, RageTransition, Chase,
    Attack, LookUnder, InspectUnder, UnderAttack, Exhausted, CalmDown, Stunned, Dead, Retreat, RoamBurst,
    Idle = Patrol, Stalk = Scan
}

public enum RageCause { None, Group, Neglect, Provocation, Damage }

public enum VoiceCue { None, Detect, Lost, Idle }
