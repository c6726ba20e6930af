namespace Flinch.Core;

public enum State
{
    Patrol, Scan, Lookout, Observe, Stalk, Idle, Startle, Panic, RageTransition, Chase,
    Attack, LookUnder, InspectUnder, UnderAttack, Exhausted, CalmDown, Stunned, Dead, Retreat, RoamBurst
}

public enum RageCause { None, Group, Neglect, Provocation, Damage }

public enum VoiceCue { None, Detect, Lost, Idle }
