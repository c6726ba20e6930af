namespace Flinch.Core;

public static class DeathRules
{
    /// <summary>
    /// A dead body is hidden at once.
    /// </summary>
    public static bool HideBody(bool dead) => dead;

    /// <summary>
    /// The enemy is removed 2 s after death once its soul is out, giving peers time to see both.
    /// If the soul never spawns it is removed after 10 s anyway.
    /// </summary>
    public static bool Cleanup(float sinceDeath, bool soulSpawned) => sinceDeath >= (soulSpawned ? 2f : 10f);
}
