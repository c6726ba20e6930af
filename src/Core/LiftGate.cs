namespace Flinch.Core;

public static class LiftGate
{
    /// <summary>
    /// A grabber lifts the body with at least the minimum number of real Strength upgrades.
    /// </summary>
    public static bool Allows(int strengthUpgrades, int minimum) => strengthUpgrades >= minimum;
}
