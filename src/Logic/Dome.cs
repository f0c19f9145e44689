using System;
using System.Collections.Generic;

namespace EternalMeteor.Logic
{
    /// <summary>
    /// The protected area a shield projects: a centre and a radius.
    /// </summary>
    public readonly struct Dome
    {
        public Dome(Vec3 centre, float radius)
        {
            Centre = centre;
            Radius = radius;
        }

        public Vec3 Centre { get; }
        public float Radius { get; }
    }

    public static class Domes
    {
        public static bool Covers(IReadOnlyList<Dome> domes, Vec3 point)
        {
            return First(domes, point) >= 0;
        }

        public static int First(IReadOnlyList<Dome> domes, Vec3 point)
        {
            for (int i = 0; i < domes.Count; i++)
            {
                // A point exactly on the rim is not covered.
                if (Vec3.FlatDistance(domes[i].Centre, point) < domes[i].Radius)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// How far along from..to the line first meets the dome's sphere: 0 when it
        /// begins inside it, null when it does not meet it within the segment.
        /// </summary>
        public static float? Entry(Vec3 from, Vec3 to, Dome dome)
        {
            var travel = to - from;
            var pierced = from - dome.Centre;
            float a = Vec3.Dot(travel, travel);
            // No movement, so the line cannot meet the sphere.
            if (a < 1e-9f)
            {
                return null;
            }

            float b = 2f * Vec3.Dot(pierced, travel);
            float c = Vec3.Dot(pierced, pierced) - dome.Radius * dome.Radius;
            // The start is inside or on the sphere.
            if (c <= 0f)
            {
                return 0f;
            }

            float discriminant = b * b - 4f * a * c;
            if (discriminant < 0f)
            {
                return null;
            }

            float d = (float)Math.Sqrt(discriminant);
            // The smaller root is the first crossing; beyond 0 to 1 it falls outside the segment.
            float t = (-b - d) / (2f * a);
            return t >= 0f && t <= 1f ? t : (float?)null;
        }

        /// <summary>
        /// Where an intercepted meteorite lands: out from the dome along its bearing,
        /// fanning out fifteen degrees at a time and stepping further out until a
        /// point clear of every dome is found.
        /// </summary>
        public static Vec3 Landing(IReadOnlyList<Dome> domes, Dome hit, Vec3 hitPoint, Vec3 travel, float margin)
        {
            var bearing = (hitPoint - hit.Centre).Flat;
            if (bearing.Length < 0.5f)
            {
                // A hit near the dome's centre has no usable bearing, so the direction of travel
                // is used.
                bearing = travel.Flat;
            }

            bearing = bearing.Normalized;
            if (bearing.Length < 0.5f)
            {
                bearing = new Vec3(1f, 0f, 0f);
            }

            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Each attempt steps out margin plus 10: with radius 20 and margin 5, 25, then 40,
                // 55 and on.
                float distance = hit.Radius + margin + attempt * (margin + 10f);
                for (int fan = 0; fan < 24; fan++)
                {
                    // Angles fan out 0, -15, +15, -30, +30 and on to +180 degrees.
                    double angle = (fan + 1) / 2 * 15d * Math.PI / 180d * (fan % 2 == 0 ? 1 : -1);
                    var direction = new Vec3(
                        (float)(bearing.X * Math.Cos(angle) - bearing.Z * Math.Sin(angle)),
                        0f,
                        (float)(bearing.X * Math.Sin(angle) + bearing.Z * Math.Cos(angle)));
                    var candidate = new Vec3(hit.Centre.X, hitPoint.Y, hit.Centre.Z) + direction * distance;
                    if (Clear(domes, candidate, margin))
                    {
                        return candidate;
                    }
                }
            }

            // With no clear point found, it lands 200 units past the rim along the bearing, clear
            // or not.
            return new Vec3(hit.Centre.X, hitPoint.Y, hit.Centre.Z) + bearing * (hit.Radius + margin + 200f);
        }

        /// <summary>
        /// A point outside a dome but closer than <paramref name="clearance"/> to its
        /// edge is pushed out to that distance; points inside a dome stay where they are.
        /// </summary>
        public static Vec3 KeepClear(IReadOnlyList<Dome> domes, Vec3 point, float clearance)
        {
            // At most eight passes, as pushing out of one dome can move a point near another.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                foreach (var dome in domes)
                {
                    var from = (point - dome.Centre).Flat;
                    float distance = from.Length;
                    if (distance >= dome.Radius && distance < dome.Radius + clearance - 0.01f)
                    {
                        // A point at a dome's centre is pushed along the x axis.
                        var outward = distance > 0.001f ? from / distance : new Vec3(1f, 0f, 0f);
                        point = new Vec3(dome.Centre.X, point.Y, dome.Centre.Z) + outward * (dome.Radius + clearance);
                        moved = true;
                    }
                }

                if (!moved)
                {
                    break;
                }
            }

            return point;
        }

        static bool Clear(IReadOnlyList<Dome> domes, Vec3 point, float margin)
        {
            foreach (var dome in domes)
            {
                // The 0.01 slack lets a point placed exactly at the margin count as clear.
                if (Vec3.FlatDistance(dome.Centre, point) < dome.Radius + margin - 0.01f)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
