namespace Flinch.Mod;

/// <summary>
/// A monster sound, numbered by its clip's place in SoundBank's names: hurt1..hurt4 are 0..3, and
/// Support is the first of the five scare clips (13..17).
/// </summary>
public enum MonsterSound
{
    Hurt = 3,
    Idle = 4,
    Detect = 5,
    VoiceLost1 = 6,
    VoiceLost2 = 7,
    Step = 8,
    Hit = 9,
    Roar = 10,
    Ambience = 11,
    Breath = 12,
    Support = 13
}
