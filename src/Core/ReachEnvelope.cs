namespace Flinch.Core;

public static class ReachEnvelope
{
    /// <summary>
    /// What the arm reaches from the shoulder: within 1.95 m, no more than 1.3 m below it (lower
    /// targets are for the cover kick) and no more than 1.2 m above it.
    /// </summary>
    public static bool Allows(float horizontal, float vertical)
        => vertical >= -1.3f && vertical <= 1.2f && horizontal * horizontal + vertical * vertical <= 1.95f * 1.95f;
}
