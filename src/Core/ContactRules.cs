namespace Flinch.Core;

public static class ContactRules
{
    /// <summary>
    /// Only a player who is grabbing the body provokes it; merely touching it does not.
    /// </summary>
    public static bool Provokes(bool grabbingThisPlayer) => grabbingThisPlayer;
}
