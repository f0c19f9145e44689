using System;

namespace EternalMeteor.Logic;

/// <summary>The strange set's two defensive additions, the arithmetic behind them kept apart from the game.</summary>
public static class StrangeSetMath
{
    /// <summary>
    /// The factor to apply to frost damage taken with the set, so that it ends at <c>1 - reduction</c> of what
    /// would have been taken without it.
    /// </summary>
    public static float FrostScale(float multiplierWithoutSet, float multiplierWithSet, float reduction)
    {
        // Dividing by the set's own multiplier cancels it; a non-positive multiplier would divide
        // by zero, so the factor is left at one.
        return multiplierWithSet <= 0f ? 1f
            : Math.Max(0f, 1f - reduction) * Math.Max(0f, multiplierWithoutSet) / multiplierWithSet;
    }

    /// <summary>The damage reflected back: the share of what would have been taken and no more.</summary>
    public static float Reflected(float incomingDamage, float fraction)
    {
        // Negative damage and fractions outside 0..1 are clamped, so reflection never exceeds what
        // came in.
        return Math.Max(0f, incomingDamage) * Math.Max(0f, Math.Min(1f, fraction));
    }
}
