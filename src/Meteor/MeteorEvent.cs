/*
 * Holds everything about one meteor and moves it between server and clients as a ZPackage. Write
 * puts a version number first and then the fields in a fixed order, and Read must take them back
 * in that same order. Flight rebuilds the trajectory from the stored points and timings,
 * converting Unity vectors to Vec3 through VectorConversions.
 */
using System.Collections.Generic;
using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    /// <summary>
    /// Everything a client needs to show a meteor: where it starts, its target, the burst, the
    /// landing point, the timings, whether it was deflected, the dome it met, the blast radius,
    /// the loot, the seed and the domes in its way. Written to and read from a package carrying
    /// a format version.
    /// </summary>
    internal sealed class MeteorEvent
    {
        internal int Id;
        /// <summary>
        /// Clock time of launch that BurstTime and LandingTime add their second offsets to, e.g.
        /// launch 100.0 with BurstSeconds 12 gives a burst at 112.0.
        /// </summary>
        internal double LaunchTime;

        internal Vector3 Start;
        internal Vector3 Target;
        internal Vector3 Burst;
        internal Vector3 Landing;
        internal float FallSeconds;
        internal float BurstSeconds;
        internal float LandingSeconds;
        internal bool Deflected;

        internal Vector3 DomeCentre;
        internal float DomeRadius;

        internal float Radius;
        internal long Anchor;
        /// <summary>
        /// Starts empty, and Write sends an empty string in place of null.
        /// </summary>
        internal string Loot = string.Empty;
        internal int Seed;
        internal readonly List<Dome> Domes = new List<Dome>();

        internal double BurstTime => LaunchTime + BurstSeconds;
        internal double LandingTime => LaunchTime + LandingSeconds;

        /// <summary>
        /// Hands every timing and point back to Trajectory.Restore together with Deflected, so the
        /// flight can be rebuilt from the sent values alone.
        /// </summary>
        internal Trajectory Flight()
        {
            return Trajectory.Restore(
                Start.ToVec3(), Target.ToVec3(), Burst.ToVec3(), Landing.ToVec3(),
                FallSeconds, BurstSeconds, LandingSeconds, Deflected);
        }

        /// <summary>
        /// The order of writes here is the wire format: Read pulls the same fields in the same
        /// order, so a field added to one must be added at the same place in the other.
        /// </summary>
        internal ZPackage Write()
        {
            ZPackage package = new ZPackage();
            package.Write(1); // format version, so mismatched client/server builds degrade gracefully
            package.Write(Id);
            package.Write(LaunchTime);
            package.Write(Start);
            package.Write(Target);
            package.Write(Burst);
            package.Write(Landing);
            package.Write(FallSeconds);
            package.Write(BurstSeconds);
            package.Write(LandingSeconds);
            package.Write(Deflected);
            package.Write(DomeCentre);
            package.Write(DomeRadius);
            package.Write(Radius);
            package.Write(Anchor);
            package.Write(Loot ?? string.Empty);
            package.Write(Seed);
            package.Write(Domes.Count);
            // Each dome goes out as its centre, converted from Vec3 to Vector3, then its radius,
            // after the count above.
            foreach (Dome dome in Domes)
            {
                package.Write(dome.Centre.ToVector3());
                package.Write(dome.Radius);
            }

            return package;
        }

        internal static MeteorEvent Read(ZPackage pkg)
        {
            int version = pkg.ReadInt();
            // Any version other than 1 yields null and leaves the rest of the package unread, so
            // callers must handle a null event.
            if (version != 1)
            {
                Log.Warning("Meteor", $"ignored a meteor message of version {version}: client and server mod versions differ");
                return null;
            }

            MeteorEvent ev = new MeteorEvent
            {
                Id = pkg.ReadInt(),
                LaunchTime = pkg.ReadDouble(),
                Start = pkg.ReadVector3(),
                Target = pkg.ReadVector3(),
                Burst = pkg.ReadVector3(),
                Landing = pkg.ReadVector3(),
                FallSeconds = pkg.ReadSingle(),
                BurstSeconds = pkg.ReadSingle(),
                LandingSeconds = pkg.ReadSingle(),
                Deflected = pkg.ReadBool(),
                DomeCentre = pkg.ReadVector3(),
                DomeRadius = pkg.ReadSingle(),
                Radius = pkg.ReadSingle(),
                Anchor = pkg.ReadLong(),
                Loot = pkg.ReadString(),
                Seed = pkg.ReadInt()
            };
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Vector3 centre = pkg.ReadVector3();
                // The centre is read before the radius, matching the order Write uses for each
                // dome.
                ev.Domes.Add(new Dome(centre.ToVec3(), pkg.ReadSingle()));
            }

            return ev;
        }
    }

    /// <summary>
    /// Converts between Unity's Vector3 and Vec3 by copying the three components one for one.
    /// </summary>
    internal static class VectorConversions
    {
        internal static Vec3 ToVec3(this Vector3 v) => new Vec3(v.x, v.y, v.z);
        internal static Vector3 ToVector3(this Vec3 v) => new Vector3(v.X, v.Y, v.Z);
    }
}
