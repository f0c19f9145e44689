using System;

namespace EternalMeteor.Logic;

/// <summary>Where the next meteorite falls and when.</summary>
public static class Targeting
{
    /// <summary>
    /// A point on the flat ring between the two distances, so a strike is never on the player, spread
    /// evenly over the ring's area: the radius is sqrt(minDistance squared + u * (maxDistance squared -
    /// minDistance squared)) for a uniform u. The height is kept.
    /// </summary>
    public static Vec3 PointAround(Random rng, Vec3 centre, float minDistance, float maxDistance)
    {
        // Swapped or negative distances are tolerated: the inner radius is the smaller, never
        // below zero.
        float inner = Math.Max(0f, Math.Min(minDistance, maxDistance));
        float outer = Math.Max(minDistance, maxDistance);
        double azimuth = rng.NextDouble() * 2 * Math.PI;
        // Taking the square root of a uniform area share avoids crowding points near the inner
        // edge; with 10 and 20, u = 0.5 gives about 15.8.
        double distance = Math.Sqrt(inner * inner + rng.NextDouble() * (outer * outer - inner * inner));
        return new Vec3(centre.X + (float)(Math.Sin(azimuth) * distance), centre.Y,
            centre.Z + (float)(Math.Cos(azimuth) * distance));
    }

    /// <summary>The wait before the next fall; the floor of one second keeps a zero or negative draw from firing every tick.</summary>
    public static double NextDelay(Random rng, double minSeconds, double maxSeconds)
    {
        // With minimum 0 and maximum 30 the wait lies between 1 and 30 seconds.
        double floor = Math.Max(1, Math.Min(minSeconds, maxSeconds));
        double ceiling = Math.Max(floor, Math.Max(minSeconds, maxSeconds));
        return floor + rng.NextDouble() * (ceiling - floor);
    }
}
