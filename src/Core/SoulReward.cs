using System;

namespace Flinch.Core;

// Prices the soul dropped on death, from 5,000 to 10,000 in steps of 100. Claimed once per death:
// later claims give the same price.
public sealed class SoulReward
{
    private int claimed;

    public int Claim(float random01)
    {
        if (claimed > 0) { return claimed; }
        float share = Math.Min(1f, Math.Max(0f, random01));
        claimed = 5000 + (int)Math.Round(share * 50) * 100;
        return claimed;
    }
}
