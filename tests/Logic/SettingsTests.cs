/*
 * Unit tests for the pure settings logic, each calling static helpers directly without starting a
 * world. They cover reading the plugin version from a config file's first line, deciding which old
 * defaults a migration replaces, and saving and loading a per-world cooldown. Edge cases pinned
 * down include versions of two to four parts, exact-match defaults, null versions and malformed
 * saved cooldown text.
 */
using System;
using EternalMeteor.Logic;
using Xunit;

namespace EternalMeteor.Tests.Logic
{
    public sealed class SettingsTests
    {
        /// <summary>
        /// The header must begin at column zero and carry a version of at least two parts. A bare
        /// v1, a leading space, a section line or null all give null.
        /// </summary>
        [Theory]
        [InlineData("## Settings file was created by plugin Eternal Meteor v1.2.0", "1.2.0")]
        [InlineData("## Settings file was created by plugin EternalMeteor v1.1", "1.1")]
        [InlineData("## Settings file was created by plugin EternalMeteor v1.2.3.4", "1.2.3.4")]
        [InlineData("## Settings file was created by plugin EternalMeteor v1", null)]
        [InlineData(" ## Settings file was created by plugin EternalMeteor v1.2.0", null)]
        [InlineData("[1 - Meteors]", null)]
        [InlineData(null, null)]
        public void TheSavingVersionIsReadFromTheHeaderLine(string line, string version)
        {
            Assert.Equal(version == null ? null : Version.Parse(version), ConfigMigration.SavedBy(line));
        }

        [Fact]
        public void OnlyAnOlderFileStillHoldingExactlyTheOldDefaultIsMoved()
        {
            // MovesInterval is expected to be true only for a file older than IntervalChanged
            // whose intervals are still exactly 40 and 90. Changing either value, a file saved at
            // IntervalChanged, or a null version all leave the values alone.
            var old = new Version(1, 1, 0);
            Assert.True(ConfigMigration.MovesInterval(old, 40f, 90f));
            Assert.True(ConfigMigration.MovesInterval(new Version(1, 0), 40f, 90f));
            Assert.False(ConfigMigration.MovesInterval(old, 40f, 60f));
            Assert.False(ConfigMigration.MovesInterval(old, 45f, 90f));
            Assert.False(ConfigMigration.MovesInterval(ConfigMigration.IntervalChanged, 40f, 90f));
            Assert.False(ConfigMigration.MovesInterval(null, 40f, 90f));

            var v120 = new Version(1, 2, 0);
            Assert.True(ConfigMigration.MovesStrangeDefault(v120, 20f, ConfigMigration.ArmourPerPiece120));
            Assert.False(ConfigMigration.MovesStrangeDefault(v120, 21f, ConfigMigration.ArmourPerPiece120));
            Assert.False(ConfigMigration.MovesStrangeDefault(new Version(1, 2, 1, 0), 20f, ConfigMigration.ArmourPerPiece120));
            Assert.False(ConfigMigration.MovesStrangeDefault(null, 20f, ConfigMigration.ArmourPerPiece120));
            // Recipe texts are compared exactly, so a single trailing space keeps the user's
            // value. A value that differs from the old default, such as StrangeRecipes.Crossbow,
            // also stays.
            Assert.True(ConfigMigration.MovesDefault(new Version(1, 2, 2), ConfigMigration.RecipesRaised, ConfigMigration.CrossbowRecipe122, ConfigMigration.CrossbowRecipe122));
            Assert.False(ConfigMigration.MovesDefault(new Version(1, 2, 2), ConfigMigration.RecipesRaised, ConfigMigration.CrossbowRecipe122 + " ", ConfigMigration.CrossbowRecipe122));
            Assert.False(ConfigMigration.MovesDefault(v120, ConfigMigration.RecipesRaised, StrangeRecipes.Crossbow, ConfigMigration.CrossbowRecipe122));
        }

        [Fact]
        public void ACooldownIsBoundToItsWorldAndNeverLongerThanItsLength()
        {
            // With a first argument of 100, a second argument of 90 gives 0 and 112.5 gives 12.5.
            // A second argument of 5000 is capped at the length of 30, and a negative length gives
            // 0.
            Assert.Equal(0.0, Cooldown.Remaining(100.0, 90.0, 30.0));
            Assert.Equal(12.5, Cooldown.Remaining(100.0, 112.5, 30.0));
            Assert.Equal(30.0, Cooldown.Remaining(100.0, 5000.0, 30.0));
            Assert.Equal(0.0, Cooldown.Remaining(100.0, 112.5, -4.0));
            // The saved text must round-trip the full double for the same world id, here a
            // negative one. Loading it under another id yields no cooldown.
            double readyAt = 1234.5678901234567;
            Assert.Equal(readyAt, Cooldown.Load(Cooldown.Save(-42L, readyAt), -42L));
            Assert.Equal(0.0, Cooldown.Load(Cooldown.Save(-42L, readyAt), 42L));
        }

        /// <summary>
        /// Every malformed form loads as zero. This covers no text, no separator, an empty id or
        /// value, a non-numeric id, an extra colon, NaN, and a value too large for a double.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("1234.5")]
        [InlineData(":1234.5")]
        [InlineData("7:")]
        [InlineData("x:1234.5")]
        [InlineData("7:1:2")]
        [InlineData("7:NaN")]
        [InlineData("7:1e400")]
        public void UnreadableCooldownTextGivesNoRest(string text)
        {
            Assert.Equal(0.0, Cooldown.Load(text, 7L));
        }
    }
}
