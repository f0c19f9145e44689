/*
 * Add refuses a point within 3 m on the ground of a known site, whatever the heights. Check drops
 * a site on its second miss in a row and returns true when it removes something.
 */
using System.Linq;
using EternalMeteor.Logic;
using Xunit;

namespace EternalMeteor.Tests.Logic
{
    public sealed class MapSitesTests
    {
        [Fact]
        public void ACraterWithin3MetresIsTheSameOneAndIsForgottenAfterTwoMissesInARow()
        {
            var sites = new MapSites();
            Assert.True(sites.Add(new Vec3(0f, 10f, 0f)));
            Assert.False(sites.Add(new Vec3(3f, 40f, 0f)));
            Assert.True(sites.Add(new Vec3(0f, 10f, 3.1f)));

            Assert.False(sites.Check(p => p.Z > 1f));
            Assert.False(sites.Check(p => true));
            Assert.False(sites.Check(p => p.Z > 1f));
            Assert.True(sites.Check(p => p.Z > 1f));
            Assert.Equal(new[] { 3.1f }, sites.Positions.Select(p => p.Z));

            Assert.False(sites.Check(p => false));
            // A nearby Add counts as seeing the site again, which resets its miss count.
            Assert.False(sites.Add(new Vec3(1f, 0f, 3f)));
            Assert.False(sites.Check(p => false));
            Assert.True(sites.Check(p => false));
            Assert.Empty(sites.Positions);
        }
    }
}
