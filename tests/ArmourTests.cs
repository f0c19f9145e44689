/*
 * Tests for the strange armour set, each in its own TestWorld with a fixed world uid and a seeded
 * Unity Random, so that chance rolls repeat. Settings in the "8 - Strange armor" section are
 * changed through Plugin.Set, pieces are equipped through Armoured, and TestWorld.Run advances
 * time. The tests then check recipes, set stats, the player's and a boar's health, and the
 * cooldown icons.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EternalMeteor.Tests
{
    /// <summary>
    /// xUnit runs classes in the same collection one at a time, so these tests never overlap with
    /// others that share the game's static state.
    /// </summary>
    [Collection("Game")]
    public sealed class ArmourTests
    {
        private const string Armour = "8 - Strange armor";
        private static readonly string[] Pieces = { "EternalMeteor_StrangeHelmet", "EternalMeteor_StrangeChest", "EternalMeteor_StrangeLegs" };
        private static readonly int SetHash = "EternalMeteor_StrangeSet".GetStableHashCode();
        private static readonly int ReflectIcon = "EternalMeteor_ReflectCooldown".GetStableHashCode();

        [Fact]
        public void TheFullStrangeSetStrengthensReflectsAndNegates()
        {
            // The uid decides which world's saved state applies; the cooldown-carrying test
            // depends on it.
            using var world = new TestWorld(worldUid: 7001L);
            Random.InitState(5);
            (string recipe, float weight, float movement, int plates)[] expected =
            {
                ("EternalMeteor_StrangeIngot:80:40;Silver:3:2;WolfPelt:2:1", 3f, 0f, 0),
                ("EternalMeteor_StrangeIngot:80:40;Silver:5:3;WolfPelt:4:2", 15f, -0.05f, 6),
                ("EternalMeteor_StrangeIngot:80:40;Silver:4:2;WolfPelt:3:2", 15f, -0.05f, 7),
            };
            Plugin.Set(Armour, "ArmorPerPiece", 30f);
            for (int i = 0; i < 3; i++)
            {
                Recipe recipe = StrangeItemTests.RecipeOf(Pieces[i]);
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                Assert.Equal(("forge", 3, expected[i].recipe), (recipe.m_craftingStation.name, recipe.m_minStationLevel, StrangeItemTests.Bill(recipe)));
                Assert.Equal((expected[i].weight, expected[i].movement, 30f, 2f, "$em_set_strange", 3),
                    (shared.m_weight, shared.m_movementModifier, shared.m_armor, shared.m_armorPerLevel, shared.m_setName, shared.m_setSize));
                // Enumerating a Transform yields only direct children, so only top-level "attach_"
                // plates are counted.
                Assert.Equal(expected[i].plates, recipe.m_item.transform.Cast<Transform>().Count(child => child.name.StartsWith("attach_")));
            }

            Assert.Equal(ItemDrop.ItemData.HelmetHairType.Hidden, StrangeItemTests.RecipeOf(Pieces[0]).m_item.m_itemData.m_shared.m_helmetHideHair);
            // With two of the three pieces the set effect is absent, and the third piece adds it.
            Player player = Armoured(2);
            Assert.False(player.GetSEMan().HaveStatusEffect(SetHash));
            player.EquipItem(StrangeItemTests.Give(player, Pieces[2]));
            Assert.True(player.GetSEMan().HaveStatusEffect(SetHash));
            Assert.Equal((99f, 1.15f, 1.15f, 8.5f, 8.5f), (player.GetBodyArmor(), player.GetStaminaRegenMultiplier(), player.GetHealthRegenMultiplier(), player.GetRunStaminaDrain(), player.GetJumpStaminaUsage()));
            Assert.Equal(HitData.DamageModifier.SlightlyResistant, player.GetDamageModifiers().m_frost);
            var frost = new HitData();
            frost.m_damage.m_frost = 10f;
            player.Damage(frost);
            // 10 frost against SlightlyResistant takes the player from 100 to 91.5.
            Assert.Equal(91.5f, player.GetHealth(), 3);

            // A chance of 0 rules out soul touch, so this hit shows only the reflect: the boar
            // keeps 8 and the player drops to 83.5.
            Plugin.Set(Armour, "SoulTouchChance", 0f);
            Character boar = StrangeItemTests.Boar();
            player.Damage(StrangeItemTests.Hit(boar, 8f));
            Assert.Equal((8f, 83.5f), (boar.GetHealth(), player.GetHealth()));
            Assert.Contains("2 damage reflected", MessageHud.instance.Shown);
            Plugin.Set(Armour, "SoulTouchChance", 1f);
            // Reflect is cooling now, so the boar keeps 8, and the soul touch leaves the player
            // unhurt and marks the boar for 5 s.
            player.Damage(StrangeItemTests.Hit(boar, 8f));
            Assert.Equal((8f, 83.5f), (boar.GetHealth(), player.GetHealth()));
            Assert.Equal(5f, boar.GetSEMan().GetStatusEffects().Single(effect => effect.name == "EternalMeteor_SoulMark").m_ttl);
            boar.Damage(StrangeItemTests.Hit(null, 2f));
            // A plain hit of 2 takes the marked boar from 8 to 5.7, more than 2.
            Assert.Equal(5.7f, boar.GetHealth(), 3);
            // Both effects are cooling, so the full 8 lands and nothing is reflected.
            player.Damage(StrangeItemTests.Hit(boar, 8f));
            Assert.Equal((5.7f, 75.5f), (boar.GetHealth(), player.GetHealth()));
            Assert.Contains("$em_tip_reflect: <color=orange>25%</color>", ObjectDB.instance.GetStatusEffect(SetHash).GetTooltipString());
        }

        [Fact]
        public void ReflectAndSoulTouchComeBackAfterTheirCooldownsAsTheIconsShow()
        {
            using var world = new TestWorld(worldUid: 7002L);
            Random.InitState(6);
            Plugin.Set(Armour, "ReflectCooldownSeconds", 2f);
            Plugin.Set(Armour, "SoulTouchCooldownSeconds", 4f);
            Plugin.Set(Armour, "SoulTouchChance", 1f);
            Player player = Armoured();
            Character boar = StrangeItemTests.Boar();
            // A level 5 boar has health enough to survive the reflected damage.
            boar.SetLevel(5);
            player.Damage(StrangeItemTests.Hit(boar, 8f));
            TestWorld.Run(1f);
            // After 1 s of a 2 s cooldown the icon's remaining time must lie between 1.4 and 2.
            Assert.InRange(Icon(player, ReflectIcon).m_ttl, 1.4f, 2f);
            Assert.InRange(Icon(player, "EternalMeteor_SoulCooldown".GetStableHashCode()).m_ttl, 3.4f, 4f);
            TestWorld.Run(1.5f);
            // At 2.5 s the reflect icon is gone, so the next hit is reflected (boar to 45.7) while
            // soul touch, still cooling, lets 8 through.
            Assert.Null(Icon(player, ReflectIcon));
            player.Damage(StrangeItemTests.Hit(boar, 8f));
            Assert.Equal(45.7f, boar.GetHealth(), 3);
            Assert.Equal(92f, player.GetHealth());
            TestWorld.Run(1.7f);
            // At 4.2 s soul touch is ready and negates the hit, while reflect is cooling again, so
            // neither health changes.
            player.Damage(StrangeItemTests.Hit(boar, 8f));
            Assert.Equal(45.7f, boar.GetHealth(), 3);
            Assert.Equal(92f, player.GetHealth());
        }

        [Fact]
        public void ACooldownCarriesIntoALaterVisitOfTheSameWorldOnly()
        {
            Random.InitState(7);
            // The second visit of 7003 must find reflect cooling from the first visit; 7004 must
            // not.
            foreach ((long uid, bool cooling) in new[] { (7003L, false), (7003L, true), (7004L, false) })
            {
                using var world = new TestWorld(worldUid: uid);
                Player player = Armoured();
                TestWorld.Run(0.1f);
                Assert.Equal(cooling, Icon(player, ReflectIcon)?.m_ttl > 290f);
                Character boar = StrangeItemTests.Boar();
                player.Damage(StrangeItemTests.Hit(boar, 8f));
                // A boar that is not hit back keeps 10; a reflect leaves it 8.
                Assert.Equal(cooling ? 10f : 8f, boar.GetHealth());
            }
        }

        /// <summary>
        /// Resets health to 100 and equips only the first pieces entries, so a partial set can be
        /// tested.
        /// </summary>
        private static Player Armoured(int pieces = 3)
        {
            Player player = TestWorld.Player;
            player.m_health = 100f;
            player.SetHealth(100f);
            foreach (string piece in Pieces.Take(pieces))
            {
                player.EquipItem(StrangeItemTests.Give(player, piece));
            }

            return player;
        }

        private static StatusEffect Icon(Player player, int hash) => player.GetSEMan().GetStatusEffects().Find(effect => effect.NameHash() == hash);
    }
}
