using System;
using System.Collections.Generic;

namespace EternalMeteor.Logic;

/// <summary>
/// The path an announced meteor follows from its start to where it lands, computed before the
/// crash so any player can be shown it.
/// </summary>
public sealed class Trajectory
{
    /// <summary>
    /// The exponent of the dive's easing: slow at first, then faster.
    /// </summary>
    public const float EasePower = 1.7f;

    /// <summary>Where the meteor starts.</summary>
    public Vec3 Start { get; private set; }

    /// <summary>The aim point it will strike, with its height.</summary>
    public Vec3 Target { get; private set; }

    /// <summary>
    /// Where a dome met it, equal to the target when nothing did.
    /// </summary>
    public Vec3 Burst { get; private set; }

    /// <summary>Where it will rest, equal to <see cref="Target"/> until a dome has redirected it.</summary>
    public Vec3 Landing { get; private set; }

    /// <summary>
    /// Its time in the sky from <see cref="Start"/> to <see cref="Target"/>, at least one second.
    /// </summary>
    public float FallSeconds { get; private set; }

    /// <summary>How long its unobstructed part takes, up to <see cref="Burst"/>.</summary>
    public float BurstSeconds { get; private set; }

    /// <summary>How long it takes to <see cref="Landing"/>, its fall and any bounce added.</summary>
    public float LandingSeconds { get; private set; }

    /// <summary>A dome's wall sits over this, and it did not land in the open.</summary>
    public bool Deflected { get; private set; }

    /// <summary>The dome's index in the given list; <c>-1</c> when the strike was not deflected.</summary>
    public int DomeIndex { get; private set; } = -1;

    /// <summary>
    /// Its path planned towards a target.
    /// </summary>
    /// <param name="target">The point it is being sent at, terrain height included.</param>
    /// <param name="azimuthDegrees">Which way the ground runs, 0..360.</param>
    /// <param name="inclineDegrees">How steep, clamped to 10..80 above the horizon.</param>
    /// <param name="distance">How far it has to come to the target.</param>
    /// <param name="fallSeconds">Its sky crossing over the whole of that distance.</param>
    /// <param name="domes">Every dome in the world.</param>
    /// <param name="bounceMargin">How far beyond a dome's radius it lands when deflected.</param>
    /// <param name="bounceSeconds">The length of a strike's rebound.</param>
    public static Trajectory Plan(Vec3 target, float azimuthDegrees, float inclineDegrees, float distance,
        float fallSeconds, IReadOnlyList<Dome> domes, float bounceMargin, float bounceSeconds)
    {
        double azimuth = azimuthDegrees * Math.PI / 180;
        // The incline is clamped to 10..80 degrees so the start never sits on the ground or
        // straight overhead.
        double incline = Math.Max(10, Math.Min(80, inclineDegrees)) * Math.PI / 180;
        Vec3 onGround = new((float)Math.Sin(azimuth), 0f, (float)Math.Cos(azimuth));
        // The start lies back along the azimuth and up by the incline, exactly distance away from
        // the target.
        Vec3 start = target + onGround * (float)(Math.Cos(incline) * distance)
                   + Vec3.Up * (float)(Math.Sin(incline) * distance);

        Trajectory path = new()
        {
            Start = start, Target = target, Burst = target, Landing = target,
            FallSeconds = Math.Max(1f, fallSeconds), BurstSeconds = Math.Max(1f, fallSeconds),
            LandingSeconds = Math.Max(1f, fallSeconds)
        };

        int domeIndex = Domes.First(domes, target);
        if (domeIndex < 0)
        {
            return path;
        }

        float? entry = Domes.Entry(start, target, domes[domeIndex]);
        // With no wall crossing found, the whole path counts as unobstructed and the burst is at
        // the target.
        float share = entry ?? 1f;
        path.Deflected = true;
        path.DomeIndex = domeIndex;
        path.Burst = Vec3.Lerp(start, target, share);
        // The burst is a share of path, so its time is found through the inverse easing; a burst
        // halfway down comes at 0.5^(1/1.7) ≈ 0.665 of the fall time.
        path.BurstSeconds = path.FallSeconds * TimeAt(share);
        path.Landing = Domes.Landing(domes, domes[domeIndex], path.Burst, target - start, bounceMargin);
        // The rebound is at least half a second so the bounce arc always has a span to play over.
        path.LandingSeconds = path.BurstSeconds + Math.Max(0.5f, bounceSeconds);
        return path;
    }

    /// <summary>
    /// One already planned, rebuilt from its numbers.
    /// </summary>
    public static Trajectory Restore(Vec3 start, Vec3 target, Vec3 burst, Vec3 landing,
        float fallSeconds, float burstSeconds, float landingSeconds, bool deflected)
    {
        // Restored paths keep their own burst and landing times; only the fall time is floored at
        // one second, which DiveAt divides by.
        return new Trajectory
        {
            Start = start, Target = target, Burst = burst, Landing = landing,
            FallSeconds = Math.Max(1f, fallSeconds), BurstSeconds = burstSeconds,
            LandingSeconds = landingSeconds, Deflected = deflected
        };
    }

    /// <summary>How far along its path a strike has come at a fraction of its time; the inverse of <see cref="TimeAt"/>.</summary>
    public static float PathAt(float u)
    {
        u = Clamp01(u);
        return (float)Math.Pow(u, EasePower);
    }

    /// <summary>The fraction of its time a strike has spent where <see cref="PathAt"/> puts it.</summary>
    public static float TimeAt(float pathFraction)
    {
        return (float)Math.Pow(Clamp01(pathFraction), 1d / EasePower);
    }

    /// <summary>Where it is partway down.</summary>
    public Vec3 DiveAt(float seconds)
    {
        // Time is capped at the burst, so past a dome the meteor holds at the burst point while
        // BounceAt takes over.
        float u = Math.Min(seconds, BurstSeconds) / FallSeconds;
        return Vec3.Lerp(Start, Target, PathAt(u));
    }

    /// <summary>Where it is on its rebound arc from <see cref="Burst"/> to <see cref="Landing"/>.</summary>
    public Vec3 BounceAt(float seconds)
    {
        float span = LandingSeconds - BurstSeconds;
        float u = span > 0f ? Clamp01((seconds - BurstSeconds) / span) : 1f;
        float height = Math.Max(8f, Vec3.FlatDistance(Burst, Landing) * 0.25f);
        // 4h·u(1-u) is a parabola peaking at height h halfway; with a 100 m flat hop h is 25 m,
        // and never under 8.
        return Vec3.Lerp(Burst, Landing, u) + Vec3.Up * (4f * height * u * (1f - u));
    }

    private static float Clamp01(float value)
    {
        if (value < 0f)
        {
            return 0f;
        }
        return value > 1f ? 1f : value;
    }
}
