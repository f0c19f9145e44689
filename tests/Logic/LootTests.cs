/*
 * Unit tests for the loot rules, using fixed input or a seeded Random and exact expected results.
 * They cover parsing material, runestone-weight and recipe text, rolling crater loot and the
 * one-time extra ore, reading stored loot back, scaling and stacking mined amounts, the Strange
 * ore cadence and the trophy retry chance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EternalMeteor.Logic;
using Xunit;

namespace EternalMeteor.Tests.Logic
{
    public sealed class LootTests
    {
        [Fact]
        public void MaterialRowsNeedAPrefabAndWholeBoundsWhichClampToAtLeastOne()
        {
            var rejected = new List<string>();
            // Ore:0:-5 clamps both bounds to 1, and the Tin row is trimmed with its fifth field
            // ignored. Bad and Iron:3 are rejected for lacking two bounds, :1:2 for having no
            // prefab, and Lead:x:3 and Silver:1:2.5 for bounds that aren't whole numbers.
            List<LootMaterial> parsed = MeteorLoot.ParseMaterials("Ore:0:-5; Tin : 2 : 4 : key_a :extra;Bad;Iron:3;:1:2;Lead:x:3;Silver:1:2.5", rejected);
            Assert.Equal(new[] { ("Ore", 1, 1, ""), ("Tin", 2, 4, "key_a") }, parsed.Select(m => (m.Prefab, m.Min, m.Max, m.RequiredKey)));
            Assert.Equal(new[] { "Bad", "Iron:3", ":1:2", "Lead:x:3", "Silver:1:2.5" }, rejected);
            // The rejected list is appended to, not cleared, and the seven default rows add
            // nothing to it.
            Assert.Equal(7, MeteorLoot.ParseMaterials(MeteorLoot.DefaultMaterials, rejected).Count);
            Assert.Equal(5, rejected.Count);
        }

        [Fact]
        public void ACraterHoldsEachUnlockedMaterialAtItsChanceAndNeverNothing()
        {
            List<LootMaterial> unlocked = MeteorLoot.Unlocked(MeteorLoot.ParseMaterials(MeteorLoot.DefaultMaterials), key => key == "defeated_gdking");
            Assert.Equal(new[] { "CopperOre", "TinOre", "Bronze", "IronScrap" }, unlocked.Select(m => m.Prefab));

            var table = new List<LootMaterial> { new LootMaterial("Pebble", 1, 2, ""), new LootMaterial("Gem", 3, 3, "") };
            var rng = new Random(11);
            var amounts = new HashSet<int>();
            for (int i = 0; i < 60; i++)
            {
                // At chance 1 every material appears, in table order, and at chance 0 exactly one
                // is still chosen. Over 60 rolls Pebble shows both 1 and 2, so the upper bound is
                // inclusive.
                List<LootEntry> all = MeteorLoot.Roll(rng, table, 1f);
                Assert.Equal(new[] { "Pebble", "Gem" }, all.Select(e => e.Prefab));
                amounts.Add(all[0].Amount);
                Assert.Equal(3, all[1].Amount);
                LootEntry one = Assert.Single(MeteorLoot.Roll(rng, table, 0f));
                Assert.Contains(one.Amount, one.Prefab == "Gem" ? new[] { 3 } : new[] { 1, 2 });
            }
            Assert.Equal(new[] { 1, 2 }, amounts.OrderBy(a => a));
            Assert.Empty(MeteorLoot.Roll(rng, new List<LootMaterial>(), 1f));
        }

        [Fact]
        public void AnExtraMaterialIsRolledOnceAndAFailedRollIsAHiddenZeroMarker()
        {
            var ore = new LootMaterial("Strange", 2, 4, "");
            var rng = new Random(5);
            var loot = new List<LootEntry> { new LootEntry("Copper", 20) };
            // A null material does nothing, and chance 0 records Strange:0. The later call at
            // chance 1 adds nothing, because Strange has already been rolled.
            MeteorLoot.RollOnce(loot, rng, null, 1f);
            MeteorLoot.RollOnce(loot, rng, ore, 0f);
            MeteorLoot.RollOnce(loot, rng, ore, 1f);
            string text = MeteorLoot.Serialize(loot);
            Assert.Equal("Copper:20;Strange:0", text);
            Assert.True(MeteorLoot.HasRolled(text, "Strange"));
            Assert.False(MeteorLoot.HasRolled(text, "Silver"));
            // Deserialize drops the zero marker. WithRoll returns the very same string when the
            // roll is already recorded.
            Assert.Equal("Copper:20", MeteorLoot.Serialize(MeteorLoot.Deserialize(text)));
            Assert.Same(text, MeteorLoot.WithRoll(text, rng, ore, 1f));

            string rolled = MeteorLoot.WithRoll("Copper:20", rng, ore, 1f);
            Assert.StartsWith("Copper:20;Strange:", rolled);
            Assert.InRange(MeteorLoot.Deserialize(rolled)[1].Amount, 2, 4);
            Assert.Equal("", MeteorLoot.WithRoll(null, rng, null, 1f));
        }

        [Fact]
        public void StoredLootReadsBackWithoutMarkersOrMalformedPairs()
        {
            // Only positive name:amount pairs survive. The zero marker, negative amounts, missing
            // or non-numeric amounts, extra fields and empty entries are all dropped.
            Assert.Equal("A:5;G:7", MeteorLoot.Serialize(MeteorLoot.Deserialize("A:5;B:0;C:-1;D;E:x;F:1:2;;G:7")));
            Assert.Empty(MeteorLoot.Deserialize(null));
        }

        [Theory]
        [InlineData(13, 0.5f, 20, new[] { 7 })]
        [InlineData(3, 0.01f, 20, new[] { 1 })]
        [InlineData(15, 3f, 20, new[] { 20, 20, 5 })]
        [InlineData(3, 1f, 0, new[] { 1, 1, 1 })]
        public void MinedLootIsScaledByTheResourceRateThenSplitIntoStacks(int amount, float rate, int maxStack, int[] stacks)
        {
            Assert.Equal(stacks, MeteorLoot.Stacks(MeteorLoot.Scaled(amount, rate), maxStack));
        }

        [Fact]
        public void StrangeOreComesOnACadenceWhoseMeanSpacingIsOneOverTheChance()
        {
            var rng = new Random(21);
            // At 0.3 the first hit comes within 4 draws and later gaps are 3 or 4, averaging 1/0.3
            // ≈ 3.3. So 3000 draws give about 900 hits.
            OreCadence never = new OreCadence(), always = new OreCadence(), cadence = new OreCadence();
            int last = 0, hits = 0;
            for (int i = 1; i <= 3000; i++)
            {
                Assert.False(never.Next(rng, 0f));
                Assert.True(always.Next(rng, 1f));
                if (cadence.Next(rng, 0.3f))
                {
                    Assert.InRange(i - last, hits == 0 ? 1 : 3, 4);
                    last = i;
                    hits++;
                }
            }
            Assert.InRange(hits, 870, 930);
        }

        [Theory]
        [InlineData(0.2f, 0.5f, 0.375f)]
        [InlineData(-1f, 0.4f, 0.4f)]
        [InlineData(0.6f, 0.5f, 0f)]
        [InlineData(1.5f, 2f, 0f)]
        public void TheTrophyRetryMakesTheGamesOwnRollReachTheTarget(float gameChance, float target, float retry)
        {
            Assert.Equal(retry, HunterLoot.TrophyRetryChance(gameChance, target), 5);
            float own = Math.Clamp(gameChance, 0f, 1f);
            Assert.Equal(Math.Min(1f, Math.Max(own, target)), own + (1f - own) * retry, 5);
        }

        [Fact]
        public void RunestoneWeightsRefuseNegativeUnreadableAndNonFiniteEntries()
        {
            var rejected = new List<string>();
            // A:2 is trimmed, B:0 is kept and blank entries are skipped without being rejected.
            // 1e39 lies beyond float range and is refused along with NaN.
            var weights = HunterLoot.ParseWeights(" A:2 ; ;B:0;C:-1;D;E:1:2;:3;F:NaN;G:1e39;H:x", rejected);
            Assert.Equal(new[] { ("A", 2f), ("B", 0f) }, weights.Select(w => (w.Key, w.Value)));
            Assert.Equal(new[] { "C:-1", "D", "E:1:2", ":3", "F:NaN", "G:1e39", "H:x" }, rejected);
            Assert.Equal(6, HunterLoot.ParseWeights(HunterLoot.DefaultRunestones, rejected).Count);
            Assert.Equal(7, rejected.Count);
        }

        [Fact]
        public void APickFollowsTheWeightsNeverLandsOnAZeroAndTakesARollOfOne()
        {
            var weights = new List<KeyValuePair<string, float>> { new("A", 1f), new("B", 0f), new("C", 3f), new("D", 0f) };
            // The weights total 4, so a roll below 0.25 picks A and anything above picks C. A roll
            // of −3 gives A, and 1.0 lands on C rather than the zero-weight D at the end.
            Assert.Equal(new[] { "A", "A", "A", "C", "C", "C" }, new[] { -3.0, 0.0, 0.24, 0.25, 0.99, 1.0 }.Select(roll => HunterLoot.Pick(weights, roll)));
            Assert.Null(HunterLoot.Pick(new List<KeyValuePair<string, float>> { new("B", 0f) }, 0.5));
            Assert.Null(HunterLoot.Pick(new List<KeyValuePair<string, float>>(), 0.5));
        }

        [Fact]
        public void RecipeTextNeedsAPrefabAndOneOrTwoNonNegativeWholeAmounts()
        {
            var rejected = new List<string>();
            // A missing second amount reads as 0, so Stone:3 formats as Stone:3:0. Rows with three
            // amounts, a blank prefab, or negative, fractional or non-numeric amounts are
            // rejected.
            List<RecipePart> parts = ItemRecipe.Parse(" Wood : 10 : 5 ; ;Stone:3;Bad;A:1:2:3;:4;B:-1;C:1:-2;D:1.5;E:2:x", rejected);
            Assert.Equal("Wood:10:5;Stone:3:0", ItemRecipe.Format(parts));
            Assert.Equal(new[] { "Bad", "A:1:2:3", ":4", "B:-1", "C:1:-2", "D:1.5", "E:2:x" }, rejected);
            // Each Strange recipe round-trips through Parse and Format unchanged and adds no
            // rejections.
            foreach (string recipe in new[] { StrangeRecipes.Crossbow, StrangeRecipes.Bow, StrangeRecipes.Helmet, StrangeRecipes.Chest, StrangeRecipes.Legs })
            {
                Assert.Equal(recipe, ItemRecipe.Format(ItemRecipe.Parse(recipe, rejected)));
            }
            Assert.Equal(7, rejected.Count);
        }
    }
}
