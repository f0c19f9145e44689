using System;

namespace EternalMeteor.Logic;

/// <summary>A point or direction in world space, kept apart from the engine's own vector.</summary>
public readonly struct Vec3
{
    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    /// <summary>Straight up, one unit.</summary>
    public static Vec3 Up => new(0f, 1f, 0f);

    public float Length => (float)Math.Sqrt(Dot(this, this));

    /// <summary>The same direction at length one; a zero vector stays zero.</summary>
    public Vec3 Normalized
    {
        get
        {
            float length = Length;
            return length > 1e-6f ? this / length : default;
        }
    }

    /// <summary>The vector with its height dropped.</summary>
    public Vec3 Flat => new(X, 0f, Z);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vec3 operator *(Vec3 v, float scale) => new(v.X * scale, v.Y * scale, v.Z * scale);

    public static Vec3 operator /(Vec3 v, float divisor) => new(v.X / divisor, v.Y / divisor, v.Z / divisor);

    public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>The distance on the ground between two points, their heights left out.</summary>
    public static float FlatDistance(Vec3 a, Vec3 b) => (a - b).Flat.Length;

    /// <summary>The point a share <paramref name="t"/> of the way from a to b, not clamped.</summary>
    public static Vec3 Lerp(Vec3 a, Vec3 b, float t) => a + (b - a) * t;
}
