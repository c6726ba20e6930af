namespace Flinch.Core;

// Footsteps are loud and carry 18 m in pursuit; otherwise they are soft and die out within 6 m.
public static class StealthAudio
{
    public static float StepRange(bool pursuit) => pursuit ? 18f : 6f;

    public static float StepGain(bool pursuit) => pursuit ? 1f : 0.4f;
}
