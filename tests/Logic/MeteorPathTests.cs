/*
 * Unit tests for meteor geometry on Vec3. They cover dome coverage, where a path enters a dome,
 * keeping points clear of domes, deflected landings, the strike's destruction cylinder,
 * trajectories with their eased dive and bounce, random targets and the wait between meteors.
 */
using System;
using EternalMeteor.Logic;
using Xunit;

namespace EternalMeteor.Tests.Logic
{
    public sealed class MeteorPathTests
    {
        private static void Near(Vec3 expected, Vec3 actual)
        {
            Assert.True((expected - actual).Length < 0.01f, $"({actual.X}, {actual.Y}, {actual.Z}) is not ({expected.X}, {expected.Y}, {expected.Z})");
        }

        [Fact]
        public void ADomeCoversWithinItsRadiusOnTheGroundButNotItsRim()
        {
            var domes = new[] { new Dome(new Vec3(100f, 0f, 0f), 10f), new Dome(default, 20f) };
            // Coverage ignores height, so a point 19.9 m out at height 500 lies inside the
            // radius-20 dome, while a point exactly on the rim lies outside.
            Assert.Equal(1, Domes.First(domes, new Vec3(19.9f, 500f, 0f)));
            Assert.Equal(0, Domes.First(domes, new Vec3(95f, -3f, 0f)));
            Assert.False(Domes.Covers(domes, new Vec3(0f, 0f, 20f)));
            Assert.False(Domes.Covers(new Dome[0], default));
        }

        [Theory]
        [InlineData(0f, -100f, 0f, 100f, 0.4f)]
        [InlineData(0f, -10f, 0f, 100f, 0f)]
        [InlineData(30f, -100f, 30f, 100f, -1f)]
        [InlineData(0f, -100f, 0f, -50f, -1f)]
        [InlineData(0f, 50f, 0f, 100f, -1f)]
        public void EntryIsTheShareOfThePathWhereItFirstMeetsTheSphere(float fromX, float fromZ, float toX, float toZ, float share)
        {
            float? entry = Domes.Entry(new Vec3(fromX, 0f, fromZ), new Vec3(toX, 0f, toZ), new Dome(default, 20f));
            if (share < 0f)
            {
                Assert.Null(entry);
            }
            else
            {
                Assert.Equal(share, entry.Value, 3);
            }
        }

        [Fact]
        public void KeepClearPushesPointsNearADomeOutToTheClearanceAndLeavesTheRest()
        {
            var domes = new[] { new Dome(default, 20f) };
            // With radius 20 and clearance 5, points from the rim out to 25 m are pushed to 25 m
            // along their bearing, keeping their height: distance 22 at (13.2, 17.6) becomes (15,
            // 20). Points inside the dome or beyond 25 m stay put, and a point at the centre goes
            // out along +X.
            Near(new Vec3(15f, 7f, 20f), Domes.KeepClear(domes, new Vec3(13.2f, 7f, 17.6f), 5f));
            Near(new Vec3(15f, 7f, 20f), Domes.KeepClear(domes, new Vec3(12f, 7f, 16f), 5f));
            Near(new Vec3(11f, 7f, 16f), Domes.KeepClear(domes, new Vec3(11f, 7f, 16f), 5f));
            Near(new Vec3(15.1f, 7f, 20f), Domes.KeepClear(domes, new Vec3(15.1f, 7f, 20f), 5f));
            Near(new Vec3(3f, 2f, 0f), Domes.KeepClear(new[] { new Dome(default, 0f) }, new Vec3(0f, 2f, 0f), 3f));
        }

        [Fact]
        public void ADeflectedMeteorLandsOnTheFirstClearPointFanningOutFromItsBearing()
        {
            var hit = new Dome(default, 20f);
            var alone = new[] { hit };
            // The meteor lands 25 m from the hit dome along the velocity's flat bearing, at burst
            // height. If that spot lies in another dome, the next try turns 30° to one side,
            // giving (25 cos 30°, 12.5).
            Near(new Vec3(25f, 3f, 0f), Domes.Landing(alone, hit, new Vec3(20f, 3f, 0f), new Vec3(1f, -1f, 0f), 5f));

            var blocked = new[] { hit, new Dome(new Vec3(35f, 0f, 0f), 10f) };
            Vec3 aside = Domes.Landing(blocked, hit, new Vec3(20f, 3f, 0f), new Vec3(1f, -1f, 0f), 5f);
            Near(new Vec3(25f * (float)Math.Cos(Math.PI / 6), 3f, 12.5f), new Vec3(aside.X, aside.Y, Math.Abs(aside.Z)));

            // The velocity's bearing outranks the burst's offset, and a velocity with no flat part
            // lands along +X.
            Near(new Vec3(0f, 3f, 25f), Domes.Landing(alone, hit, new Vec3(0.2f, 3f, 0f), new Vec3(0f, -5f, 2f), 5f));
            Near(new Vec3(25f, 3f, 0f), Domes.Landing(alone, hit, new Vec3(0f, 3f, 0f), new Vec3(0f, -5f, 0f), 5f));

            var everywhere = new[] { hit, new Dome(default, 1000f) };
            // When every candidate spot is covered, the result here is (0, 3, −225), on the
            // burst's side of the hit dome.
            Near(new Vec3(0f, 3f, -225f), Domes.Landing(everywhere, hit, new Vec3(0f, 3f, -20f), new Vec3(1f, 0f, 0f), 5f));
        }

        [Theory]
        [InlineData(30f, 0f, 100f, true)]
        [InlineData(30.1f, 0f, 100f, false)]
        [InlineData(0f, 0f, 85f, true)]
        [InlineData(0f, 0f, 84.9f, false)]
        [InlineData(0f, 0f, 160f, true)]
        [InlineData(0f, 0f, 160.1f, false)]
        [InlineData(-25f, 0f, 100f, false)]
        [InlineData(-18f, 0f, 100f, true)]
        public void AStrikeDestroysACylinderFrom15BelowTo60AboveOutsideDomes(float x, float z, float y, bool destroyed)
        {
            var domes = new[] { new Dome(new Vec3(-30f, 0f, 0f), 12f) };
            Assert.Equal(destroyed, DestructionArea.Destroys(new Vec3(0f, 100f, 0f), 30f, new Vec3(x, y, z), domes));
        }

        [Fact]
        public void AnOpenPathStartsItsDistanceAwayAtAClampedInclineAndEasesIntoTheTarget()
        {
            var target = new Vec3(10f, 50f, -20f);
            // An incline of 85 clamps to 80 and −20 clamps to 10, so the start is 1000 m out and
            // 1000·sin 80° up, along +X for bearing 90. A 0.3 s fall comes out as 1 s, and the
            // dive covers 0.5^1.7 of the way at half time.
            Trajectory steep = Trajectory.Plan(target, 90f, 85f, 1000f, 0.3f, new Dome[0], 5f, 2f);
            Assert.Equal(1000f, (steep.Start - target).Length, 1);
            Assert.Equal(1000f * Math.Sin(80 * Math.PI / 180), steep.Start.Y - target.Y, 1);
            Assert.True(steep.Start.X - target.X > 100f);
            Assert.Equal((false, -1, 1f, 1f, 1f), (steep.Deflected, steep.DomeIndex, steep.FallSeconds, steep.BurstSeconds, steep.LandingSeconds));
            Near(target, steep.Landing);
            Near(steep.Start, steep.DiveAt(0f));
            Near(target, steep.DiveAt(1f));
            Assert.Equal(Math.Pow(0.5, 1.7), (steep.DiveAt(0.5f) - steep.Start).Length / 1000f, 3);

            Trajectory flat = Trajectory.Plan(target, 0f, -20f, 1000f, 10f, new Dome[0], 5f, 2f);
            Assert.Equal(1000f * Math.Sin(10 * Math.PI / 180), flat.Start.Y - target.Y, 1);
            Assert.Equal(10f, flat.LandingSeconds);
        }

        [Fact]
        public void AMeteorAimedIntoADomeBurstsOnItsWallAtTheEasedTimeAndBouncesPastItsEdge()
        {
            var domes = new[] { new Dome(new Vec3(500f, 0f, 0f), 30f), new Dome(default, 20f) };
            // The burst lies on the radius-20 wall, 80 of 100 m along the path, so inverting the
            // easing gives 10 · 0.8^(1/1.7) s. A bounce time of 0 comes out as 0.5 s, and at its
            // midpoint the bounce is 8 m above the burst.
            Trajectory path = Trajectory.Plan(default, 0f, 45f, 100f, 10f, domes, 5f, 0f);
            Assert.True(path.Deflected);
            Assert.Equal(1, path.DomeIndex);
            Assert.Equal(20f, path.Burst.Length, 2);
            Assert.Equal(10f * Math.Pow(0.8, 1 / 1.7), path.BurstSeconds, 2);
            Assert.Equal(0.665f, Trajectory.TimeAt(0.5f), 3);
            Near(path.Burst, path.DiveAt(path.BurstSeconds));
            Near(path.Burst, path.DiveAt(9.9f));
            Near(new Vec3(0f, path.Burst.Y, 25f), path.Landing);
            Assert.Equal(path.BurstSeconds + 0.5f, path.LandingSeconds, 3);
            Near(path.Landing, path.BounceAt(path.LandingSeconds));
            Assert.Equal(path.Burst.Y + 8f, path.BounceAt(path.BurstSeconds + 0.25f).Y, 2);
        }

        [Fact]
        public void ADomeOverTheTargetDeflectsAPathStartingInsideItOrNeverMeetingIt()
        {
            // A start inside the 150 m dome bursts at once and lands 155 m out. The dome 100 m
            // below the target is never entered by the path but covers the target on the ground,
            // so the burst comes at the target after the 10 s fall.
            Trajectory inside = Trajectory.Plan(default, 0f, 45f, 100f, 10f, new[] { new Dome(default, 150f) }, 5f, 2f);
            Assert.True(inside.Deflected);
            Near(inside.Start, inside.Burst);
            Assert.Equal((0f, 2f), (inside.BurstSeconds, inside.LandingSeconds));
            Assert.Equal(155f, Vec3.FlatDistance(default, inside.Landing), 2);

            Trajectory sunk = Trajectory.Plan(default, 0f, 45f, 100f, 10f, new[] { new Dome(new Vec3(0f, -100f, 0f), 30f) }, 5f, 2f);
            Assert.True(sunk.Deflected);
            Near(default, sunk.Burst);
            Assert.Equal(10f, sunk.BurstSeconds);
            Near(new Vec3(0f, 0f, -35f), sunk.Landing);
        }

        [Theory]
        [InlineData(10f, 20f, 10f)]
        [InlineData(20f, 10f, 10f)]
        [InlineData(-30f, 20f, 0f)]
        public void RandomTargetsFallOnTheRingSpreadEvenlyOverItsArea(float min, float max, float inner)
        {
            var rng = new Random(7);
            var centre = new Vec3(100f, 42f, -50f);
            // half is the radius that splits the ring's area in two: √((10² + 20²)/2) ≈ 15.8 for
            // an inner radius of 10. Swapped bounds are reordered and a negative minimum becomes
            // 0.
            float half = (float)Math.Sqrt((inner * inner + 400f) / 2f);
            int inHalf = 0;
            for (int i = 0; i < 4000; i++)
            {
                Vec3 point = Targeting.PointAround(rng, centre, min, max);
                float distance = Vec3.FlatDistance(centre, point);
                Assert.InRange(distance, inner - 0.001f, 20.001f);
                Assert.Equal(42f, point.Y);
                inHalf += distance < half ? 1 : 0;
            }
            Assert.InRange(inHalf, 1850, 2150);
        }

        [Theory]
        [InlineData(0.0, 30.0, 1.0, 30.0)]
        [InlineData(600.0, 60.0, 60.0, 600.0)]
        [InlineData(-5.0, 0.5, 1.0, 1.0)]
        public void TheNextWaitLiesBetweenTheBoundsAndNeverUnderASecond(double min, double max, double low, double high)
        {
            var rng = new Random(3);
            for (int i = 0; i < 200; i++)
            {
                Assert.InRange(Targeting.NextDelay(rng, min, max), low, high);
            }
        }
    }
}
