/*
 * Checks the strange ore, ingot, bow and crossbow, the bleed their hits apply, and the trophies
 * and runestones their kills add, inside a loaded test world. Tests change the "7 - Strange
 * weapons" settings with Plugin.Set and expect items, recipes and descriptions that already exist
 * to update in place. Where chance decides an outcome, Random.InitState fixes the seed or the
 * chance is set to 0 or 1, so results repeat. The internal helpers at the end give items, build
 * hits, spawn boars with a chosen trophy chance and count dropped stacks. Other test classes can
 * reach them because they are internal.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace EternalMeteor.Tests
{
    [Collection("Game")]
    public sealed class StrangeItemTests
    {
        private const string Weapons = "7 - Strange weapons";
        /// <summary>
        /// A hit carrying this hash as m_statusEffectHash is how the tests apply the bleed.
        /// </summary>
        private static readonly int BleedHash = "EternalMeteor_Bleed".GetStableHashCode();

        [Fact]
        public void StrangeOreAndIngotAreItemsAndTheSmelterTurnsOneIntoTheOther()
        {
            using var world = new TestWorld();
            // Each item is checked against the vanilla item in the second column for stack size.
            // Each must also have its own name token and one icon, with its root renderer off and
            // a child EternalMeteor_Model carrying the mesh.
            foreach ((string name, string copied, string token) in new[]
            {
                ("EternalMeteor_StrangeOre", "SilverOre", "$em_strange_ore"), ("EternalMeteor_StrangeIngot", "Silver", "$em_strange_ingot"),
            })
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal((token, Shared(copied).m_maxStackSize), (shared.m_name, shared.m_maxStackSize));
                Assert.NotNull(shared.m_icons.Single());
                Assert.False(prefab.GetComponent<MeshRenderer>().enabled);
                Assert.NotNull(prefab.transform.Find("EternalMeteor_Model").GetComponent<MeshFilter>().sharedMesh);
            }

            Smelter smelter = TestWorld.Spawn("smelter", TestWorld.Ground(4f, 4f)).GetComponent<Smelter>();
            // After 4 s the smelter must have put exactly one ingot into the world, counted by its
            // ZDO.
            Assert.True(smelter.AddOre("EternalMeteor_StrangeOre"));
            TestWorld.Run(4f);
            Assert.Equal(1, Dropped("EternalMeteor_StrangeIngot"));
        }

        [Fact]
        public void StrangeWeaponsFollowTheirSettingsAndShootFreeShots()
        {
            using var world = new TestWorld();
            // Fixed seed so the random rolls in this test repeat from run to run.
            Random.InitState(1);
            Recipe recipe = RecipeOf("EternalMeteor_StrangeCrossbow");
            Assert.Equal(("forge", 3), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            // Bill format is item:amount:perLevel, and the crossbow needs a forge of level 3.
            Assert.Equal("EternalMeteor_StrangeIngot:80:40;FineWood:10:5;Silver:6:3;WolfPelt:4:2", Bill(recipe));
            Assert.Equal("EternalMeteor_StrangeIngot:80:40;FineWood:8:4;Silver:4:2;WolfPelt:2:1", Bill(RecipeOf("EternalMeteor_StrangeBow")));
            ItemDrop.ItemData.SharedData crossbow = Shared("EternalMeteor_StrangeCrossbow");
            Assert.Equal((180f, 4f, "EternalMeteor_Bleed", 0.6f, 4),
                (crossbow.m_damages.m_pierce, crossbow.m_damagesPerLevel.m_pierce, crossbow.m_attackStatusEffect.name, crossbow.m_attackStatusEffectChance, crossbow.m_maxQuality));
            // The default description shows a 60% free-shot chance and a streak of 2.
            Assert.Contains("$em_tip_freeshot: <color=orange>60%</color> ($em_tip_streak: 2)", crossbow.m_description);
            Assert.Equal((60f, 3f, 4), (Shared("EternalMeteor_StrangeBow").m_damages.m_pierce, Shared("EternalMeteor_StrangeBow").m_damagesPerLevel.m_pierce, Shared("EternalMeteor_StrangeBow").m_maxQuality));

            Plugin.Set(Weapons, "CrossbowPierce", 200f);
            Plugin.Set(Weapons, "CrossbowBleedChance", 0.25f);
            Plugin.Set(Weapons, "CrossbowFreeShotChance", 1f);
            // A recipe naming an unknown item keeps the known entries, drops the rest and logs the
            // unknown name.
            Plugin.Set(Weapons, "BowRecipe", "EternalMeteor_StrangeIngot:5:1;Nothing:1:1");
            Assert.Equal((200f, 0.25f), (crossbow.m_damages.m_pierce, crossbow.m_attackStatusEffectChance));
            Assert.Contains("$em_tip_freeshot: <color=orange>100%</color>", crossbow.m_description);
            Assert.Equal("EternalMeteor_StrangeIngot:5:1", Bill(RecipeOf("EternalMeteor_StrangeBow")));
            Assert.Contains("BowRecipe: Nothing is not an item of this game", world.Log);

            Player player = TestWorld.Player;
            ItemDrop.ItemData bolts = Give(player, "BoltBone", 10);
            player.EquipItem(Give(player, "EternalMeteor_StrangeCrossbow"));
            TestWorld.Run(1.5f);
            // With free-shot chance 1, three shots leave 9 of 10 bolts, so only one was spent, and
            // the crossbow is left unloaded.
            Assert.All(Enumerable.Range(0, 3), shot => Assert.True(player.StartAttack()));
            Assert.Equal(9, bolts.m_stack);
            Assert.False(player.IsWeaponLoaded());
        }

        [Fact]
        public void OnlyTheLocalPlayersLuckyShotsAreFreeAndAReloadEndsTheCrossbowRun()
        {
            using var world = new TestWorld();
            Random.InitState(2);
            // At chance 0 each of three bow shots takes an arrow: 10 becomes 7.
            Plugin.Set(Weapons, "BowFreeShotChance", 0f);
            Player player = TestWorld.Player;
            ItemDrop.ItemData arrows = Give(player, "ArrowWood", 10);
            player.EquipItem(Give(player, "EternalMeteor_StrangeBow"));
            Assert.All(Enumerable.Range(0, 3), shot => Assert.True(player.StartAttack()));
            Assert.Equal(7, arrows.m_stack);

            Plugin.Set(Weapons, "BowFreeShotChance", 1f);
            // A second, non-local player still spends three arrows at chance 1, because free shots
            // count only for the local player.
            Player other = TestWorld.Spawn("Player", TestWorld.Ground(3f, 0f)).GetComponent<Player>();
            ItemDrop.ItemData theirs = Give(other, "ArrowWood", 10);
            other.EquipItem(Give(other, "EternalMeteor_StrangeBow"));
            Assert.All(Enumerable.Range(0, 3), shot => Assert.True(other.StartAttack()));
            Assert.Equal(7, theirs.m_stack);

            Plugin.Set(Weapons, "CrossbowFreeShotChance", 1f);
            ItemDrop.ItemData bolts = Give(player, "BoltBone", 10);
            player.EquipItem(Give(player, "EternalMeteor_StrangeCrossbow"));
            // With chance 1, none of the three shots spends a bolt, even with a second crossbow
            // equipped between them, so the stack stays at 10.
            TestWorld.Run(1.5f);
            Assert.True(player.StartAttack());
            player.EquipItem(Give(player, "EternalMeteor_StrangeCrossbow"));
            TestWorld.Run(1.5f);
            Assert.True(player.StartAttack());
            Assert.True(player.StartAttack());
            Assert.Equal(10, bolts.m_stack);
        }

        [Fact]
        public void LightningFollowsTheSettingAndTheBowStringFollowsTheDraw()
        {
            using var world = new TestWorld();
            Player player = TestWorld.Player;
            player.EquipItem(Give(player, "EternalMeteor_StrangeCrossbow"));
            TestWorld.Run(0.1f);
            // The crossbow brings lights, and the loop checks that every light and particle system
            // under the player follows each value of WeaponLightning within 0.1 s.
            Assert.NotEmpty(player.GetComponentsInChildren<Light>(true));
            foreach (bool on in new[] { false, true })
            {
                Plugin.Set("5 - Effects", "WeaponLightning", on);
                TestWorld.Run(0.1f);
                Assert.All(player.GetComponentsInChildren<ParticleSystem>(true), system => Assert.Equal(on, system.isPlaying));
                Assert.All(player.GetComponentsInChildren<Light>(true), light => Assert.Equal(on, light.enabled));
            }

            // The bow starts with no light and a two-point string. Setting bow_aim turns it into
            // three points, with the middle one on the right hand's RightHandMiddle1 bone, and a
            // light appears.
            player.EquipItem(Give(player, "EternalMeteor_StrangeBow"));
            TestWorld.Run(0.1f);
            LineRenderer line = player.GetComponentInChildren<LineRenderer>();
            Assert.Equal(2, line.positionCount);
            Assert.Null(player.GetComponentInChildren<Light>());
            player.GetComponentInChildren<Animator>().SetBool("bow_aim", true);
            TestWorld.Run(0.1f);
            Assert.Equal(3, line.positionCount);
            Assert.Equal(Utils.FindChild(player.transform, "RightHandMiddle1").position, line.GetPosition(1));
            Assert.NotNull(player.GetComponentInChildren<Light>());
        }

        [Fact]
        public void AModelTakesThePartsFirstDrawnFilterAndHidesTheOtherDrawnOnes()
        {
            var part = new GameObject("part");
            MeshFilter Filter(string name, bool drawn)
            {
                var child = new GameObject(name);
                child.transform.SetParent(part.transform);
                if (drawn)
                {
                    child.AddComponent<MeshRenderer>();
                }

                return child.AddComponent<MeshFilter>();
            }

            MeshFilter socket = Filter("socket", false), body = Filter("body", true), trim = Filter("trim", true);
            var mesh = new Mesh { name = "model" };
            // Swap is not public, so it is reached through reflection, with null as its third
            // argument.
            typeof(EternalMeteorPlugin).Assembly.GetType("EternalMeteor.Items.WeaponModels")
                .GetMethod("Swap", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { part.transform, mesh, null });
            // socket has no renderer, so body is the first drawn filter: body gets the mesh and
            // stays shown, trim is hidden and socket gets no mesh.
            Assert.Equal((null, mesh, true, false), (socket.sharedMesh, body.sharedMesh, body.GetComponent<MeshRenderer>().enabled, trim.GetComponent<MeshRenderer>().enabled));
            // The part was built outside any world, so it is destroyed here by hand.
            UnityEngine.Object.DestroyImmediate(part);
        }

        [Fact]
        public void BleedingTakesItsShareEverySecondToTheLastTick()
        {
            using var world = new TestWorld();
            // At 10% per second for 3 s, the expected 9 after 1.5 s and 7 after 4.5 s mean one
            // tick has landed by 1.5 s and three in all by the end, after which the effect is
            // gone.
            Plugin.Set(Weapons, "BleedPercentPerSecond", 10f);
            Plugin.Set(Weapons, "BleedSeconds", 3f);
            Character boar = Boar();
            boar.Damage(Hit(TestWorld.Player, 0f, effect: BleedHash));
            TestWorld.Run(1.5f);
            Assert.Equal(9f, boar.GetHealth(), 3);
            TestWorld.Run(3f);
            Assert.Equal(7f, boar.GetHealth(), 3);
            Assert.False(boar.GetSEMan().HaveStatusEffect(BleedHash));
        }

        [Fact]
        public void ABossBleedsAFlatAmountAndASecondHitDoesNotRenewTheWound()
        {
            using var world = new TestWorld();
            // The boss bleeds a flat 5 per second: two ticks over 2 s take 500 down to 490.
            Plugin.Set(Weapons, "BleedSeconds", 2f);
            Plugin.Set(Weapons, "BleedBossDamagePerSecond", 5f);
            Character boss = TestWorld.Spawn("Eikthyr", TestWorld.Ground(-4f, 4f)).GetComponent<Character>();
            Character boar = Boar();
            boss.Damage(Hit(TestWorld.Player, 0f, effect: BleedHash));
            boar.Damage(Hit(TestWorld.Player, 0f, effect: BleedHash));
            TestWorld.Run(1.5f);
            // The second hit on the boar at 1.5 s does not restart its 2 s wound, so the bleed is
            // over by 2.5 s and the boar stands at 9.7.
            boar.Damage(Hit(TestWorld.Player, 0f, effect: BleedHash));
            TestWorld.Run(1f);
            Assert.Equal(490f, boss.GetHealth(), 3);
            Assert.Equal(9.7f, boar.GetHealth(), 3);
            Assert.False(boar.GetSEMan().HaveStatusEffect(BleedHash));
        }

        [Fact]
        public void AStrangeKillAddsTheTrophyButNeverTwiceAndAWeightedRunestone()
        {
            using var world = new TestWorld();
            Random.InitState(3);
            // Chances of 1 make every strange kill roll a trophy and a runestone; Magic has weight
            // 0 and the test expects both runestone rolls to give Epic.
            Plugin.Set(Weapons, "TrophyChance", 1f);
            Plugin.Set(Weapons, "RunestoneChance", 1f);
            Plugin.Set(Weapons, "BleedPercentPerSecond", 20f);
            Plugin.Set(Weapons, "Runestones", "RunestoneMagic:0;RunestoneRare:5;RunestoneEpic:1");
            foreach (string rune in new[] { "RunestoneMagic", "RunestoneEpic" })
            {
                // Runestones are registered as clones of Stone, so GetItemPrefab can find them
                // after UpdateRegisters.
                ObjectDB.instance.m_items.Add(PrefabManager.Instance.CreateClonedPrefab(rune, "Stone"));
            }

            ObjectDB.instance.UpdateRegisters();
            Player player = TestWorld.Player;
            player.EquipItem(Give(player, "EternalMeteor_StrangeCrossbow"));
            // The first boar, with no trophy chance of its own, dies to a crossbow hit and gains a
            // trophy. The second, with its own chance at 1, dies to bleed within 6 s and must not
            // get a second trophy, so the total is 2.
            Boar(0f).Damage(Hit(player, 100f, Skills.SkillType.Crossbows));
            Boar(1f).Damage(Hit(player, 0f, effect: BleedHash));
            TestWorld.Run(6f);
            Assert.Equal((2, 2, 0), (Dropped("TrophyBoar"), Dropped("RunestoneEpic"), Dropped("RunestoneMagic")));
        }

        [Fact]
        public void OtherDeathsAddNothingAndMissingRunestonesAreSaidOnce()
        {
            using var world = new TestWorld();
            Random.InitState(4);
            Plugin.Set(Weapons, "TrophyChance", 1f);
            Plugin.Set(Weapons, "RunestoneChance", 1f);
            Player player = TestWorld.Player;
            player.EquipItem(Give(player, "CrossbowArbalest"));
            // A kill made while holding the vanilla crossbow adds nothing, and a player killed
            // with the strange one adds no trophy either.
            Boar(0f).Damage(Hit(player, 100f, Skills.SkillType.Crossbows));
            player.EquipItem(Give(player, "EternalMeteor_StrangeCrossbow"));
            Player other = TestWorld.Spawn("Player", TestWorld.Ground(3f, 0f)).GetComponent<Player>();
            other.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("TrophyBoar"), m_chance = 0f });
            other.Damage(Hit(player, 100f, Skills.SkillType.Crossbows));
            TestWorld.Run(0.1f);
            Assert.Equal(0, Dropped("TrophyBoar"));
            Boar(0f).Damage(Hit(player, 100f, Skills.SkillType.Crossbows));
            Boar(0f).Damage(Hit(player, 100f, Skills.SkillType.Crossbows));
            // Counted with no Run after the kills, so the drops must exist at once.
            Assert.Equal(2, Dropped("TrophyBoar"));
            // The missing-runestone message must appear once, not once per kill.
            Assert.Single(Regex.Matches(world.Log, "no runestone of the Runestones setting exists in this game"));
        }

        /// <summary>
        /// Adds an item of the prefab with the given stack, failing the test if the inventory
        /// refuses it; the returned item lets a test watch its stack.
        /// </summary>
        internal static ItemDrop.ItemData Give(Humanoid holder, string prefab, int stack = 1)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            Assert.True(holder.GetInventory().AddItem(item));
            return item;
        }

        /// <summary>
        /// Only blunt damage, the skill and the status-effect hash are set. Blunt 0 with BleedHash
        /// applies bleed without direct harm, and the tests use blunt 100 as a kill.
        /// </summary>
        internal static HitData Hit(Character attacker, float blunt, Skills.SkillType skill = Skills.SkillType.None, int effect = 0)
        {
            var hit = new HitData { m_skill = skill, m_statusEffectHash = effect };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// Spawns a boar at (4, -4) and sets the chance of its first drop, which the tests treat as
        /// its own trophy.
        /// </summary>
        internal static Character Boar(float ownTrophyChance = 0.1f)
        {
            Character boar = TestWorld.Spawn("Boar", TestWorld.Ground(4f, -4f)).GetComponent<Character>();
            boar.GetComponent<CharacterDrop>().m_drops[0].m_chance = ownTrophyChance;
            return boar;
        }

        internal static Recipe RecipeOf(string item) => ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData);

        internal static string Bill(Recipe recipe) => string.Join(";", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount + ":" + r.m_amountPerLevel));

        private static ItemDrop.ItemData.SharedData Shared(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Sums stack sizes over every ZDO of the prefab, taking 1 where no stack is stored.
        /// </summary>
        private static int Dropped(string prefab) => ZDOMan.instance.All().Where(zdo => zdo.GetPrefab() == prefab.GetStableHashCode()).Sum(zdo => zdo.GetInt("stack", 1));
    }
}
