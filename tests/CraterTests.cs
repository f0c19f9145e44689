/*
 * Tests the meteor crater and meteorite in a running game world. Each test builds a TestWorld,
 * sets plugin config, creates ZDOs or fires the meteorshow command, advances game time with
 * TestWorld.Run, and then checks terrain, scene instances, ZDO fields, map pins, routed RPCs and
 * the captured log. Times passed to successive Run calls add up, so each assertion holds at the
 * total time since its ZDO was made.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EternalMeteor.Tests
{
    /// <summary>
    /// Tests in the Game collection share one game instance and its singletons, and xUnit runs a
    /// collection's tests one at a time rather than in parallel.
    /// </summary>
    [Collection("Game")]
    public sealed class CraterTests
    {
        internal const string Crater = "EternalMeteor_Crater";
        private const string Rock = "EternalMeteor_Meteorite";
        /// <summary>
        /// ZDO key for loot stored as name:amount pairs joined by semicolons, such as
        /// "CopperOre:30;Bronze:20".
        /// </summary>
        private const string Loot = "eternalmeteor_loot";
        private const string RockSection = "3 - Meteorite";

        /// <summary>A persistent ZDO with no owner, as the server leaves a crater; with loot, landed now.</summary>
        internal static ZDO Zdo(string prefab, Vector3 at, string loot = null)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            zdo.Persistent = true;
            if (loot != null)
            {
                zdo.Set(Loot, loot);
                // The landing time is stored as whole milliseconds of network time, and only when
                // loot is given.
                zdo.Set("eternalmeteor_born", (long)(ZNet.instance.GetTimeSeconds() * 1000d));
            }

            // Owner 0 leaves the ZDO unowned. The Strange ore test contrasts this with a rock
            // owned by peer 300003.
            zdo.SetOwner(0L);
            return zdo;
        }

        /// <summary>
        /// Returns null when nothing matches, because FirstOrDefault yields a default pair whose
        /// Value is null. The tests use this to check that a meteorite has not spawned yet.
        /// </summary>
        private static ZNetView Instance(string prefab) =>
            ZNetScene.instance.m_instances.FirstOrDefault(pair => pair.Key.GetPrefab() == prefab.GetStableHashCode()).Value;

        /// <summary>
        /// Returns the capture of the last "; meteorite: " log line, so earlier meteors don't
        /// interfere. LINQ's Last throws if the command logged no such line.
        /// </summary>
        private static string Meteorshow(TestWorld world)
        {
            TestWorld.Command("meteorshow");
            return Regex.Matches(world.Log, @"; meteorite: ([^\r\n]*)").Last().Groups[1].Value;
        }

        [Fact]
        public void ACraterDigsRaisesItsMeteoriteBurnsOutAndTheRockIsMinedIntoStacks()
        {
            using var world = new TestWorld();
            Plugin.Set("2 - Impact", "CraterBurnSeconds", 6f);
            Plugin.Set(RockSection, "MinPickaxeTier", 3);
            // A resource rate of 2 doubles the stored loot when it is shown and mined: 30 copper
            // and 20 bronze become 60 and 40, 100 items in all.
            Game.m_resourceRate = 2f;
            Vector3 at = TestWorld.Ground(20f, 20f);
            float rim = TestWorld.Ground(33f, 20f).y;
            ZDO crater = Zdo(Crater, at, "CopperOre:30;Bronze:20");
            // At 1.7 s the pit is 4 m deep, the ground 13 m away is unchanged and there is no rock
            // yet. By 3.0 s the rock is up, and by 7.0 s the crater is gone.
            TestWorld.Run(1.7f);
            GameObject pit = ZNetScene.instance.FindInstance(crater).gameObject;
            Assert.Equal(at.y - 4f, TestWorld.Ground(20f, 20f).y, 2);
            Assert.Equal(rim, TestWorld.Ground(33f, 20f).y, 3);
            Assert.Null(Instance(Rock));

            TestWorld.Run(1.3f);
            MineRock rock = Instance(Rock).GetComponent<MineRock>();
            // 5.8 m below the old ground is the 4 m pit plus the 1.8 m the rock sits below the
            // surface, as the zero-depth test shows.
            Assert.Equal(at.y - 5.8f, rock.transform.position.y, 2);
            Assert.Contains(string.Format("meteorite raised at ({0:0}, {1:0}, {2:0}): CopperOre:30;Bronze:20", at.x, at.y - 5.8f, at.z), world.Log);
            Assert.Contains("60 Copper ore, 40 Bronze", Localization.instance.Localize(rock.m_name));
            Assert.NotNull(pit.GetComponentInChildren<Light>());
            float hot = rock.GetComponentInChildren<Light>().intensity;

            TestWorld.Run(4f);
            // Unity's overloaded == treats a destroyed object as null, which Assert.Null on the
            // stale reference would not detect.
            Assert.True(pit == null);
            Assert.Null(ZDOMan.instance.GetZDO(crater.m_uid));
            Assert.True(rock.GetComponentInChildren<Light>().intensity < hot);
            Assert.False(rock.transform.Find("smoke").GetComponent<ParticleSystem>().isEmitting);

            // Tier 2 is below MinPickaxeTier 3, so even 1000 damage leaves Health0 unwritten and
            // still at the -1 default.
            var hit = new HitData { m_toolTier = 2 };
            hit.m_damage.m_pickaxe = 1000f;
            rock.Damage(hit);
            Assert.Equal(-1f, rock.GetComponent<ZNetView>().GetZDO().GetFloat("Health0", -1f));
            hit.m_toolTier = 3;
            rock.Damage(hit);
            TestWorld.Run(0.5f);
            Assert.Contains("meteorite broken: 100 items dropped", world.Log);
            var stacks = ZNetScene.instance.m_instances.Values.Select(view => view.GetComponent<ItemDrop>()).Where(drop => drop != null)
                .ToLookup(drop => Utils.GetPrefabName(drop.gameObject), drop => drop.m_itemData.m_stack);
            // Each item splits by its own stack limit: 60 copper ore becomes 50 and 10, and 40
            // bronze becomes 30 and 10.
            Assert.Equal(new[] { 10, 50 }, stacks["CopperOre"].OrderBy(stack => stack));
            Assert.Equal(new[] { 10, 30 }, stacks["Bronze"].OrderBy(stack => stack));
        }

        [Fact]
        public void ACraterWithNoDepthAndNoBurnDigsNothingAndGoesOnceItsMeteoriteIsUp()
        {
            using var world = new TestWorld();
            Plugin.Set("2 - Impact", "CraterDepth", 0f);
            Plugin.Set("2 - Impact", "CraterBurnSeconds", 0f);
            Vector3 at = TestWorld.Ground(-20f, 10f);
            ZDO crater = Zdo(Crater, at, "TinOre:20");
            TestWorld.Run(0.5f);
            GameObject pit = ZNetScene.instance.FindInstance(crater).gameObject;
            TestWorld.Run(2.5f);
            // With depth 0 the ground is untouched and the rock sits only the 1.8 m below it. With
            // no burn time the pit is gone by 3 s.
            Assert.Equal(at.y, TestWorld.Ground(-20f, 10f).y, 3);
            Assert.Equal(at.y - 1.8f, Instance(Rock).transform.position.y, 2);
            Assert.True(pit == null);
        }

        [Fact]
        public void AMeteoriteFromBeforeStrangeOreGetsOneRollFromItsOwner()
        {
            using var world = new TestWorld();
            // With StrangeOreKey empty, the chance alone decides the roll in this test.
            Plugin.Set(RockSection, "StrangeOreKey", "");
            Plugin.Set(RockSection, "StrangeOreChance", 0f);
            ZDO missed = Zdo(Rock, TestWorld.Ground(15f, 0f), "CopperOre:20");
            TestWorld.Run(1.5f);
            // A failed roll at chance 0 is stored as a zero marker. When the chance later rises to
            // 1, that marker keeps the rock from being rolled again.
            Assert.Equal("CopperOre:20;EternalMeteor_StrangeOre:0", missed.GetString(Loot));

            Plugin.Set(RockSection, "StrangeOreChance", 1f);
            ZDO mine = Zdo(Rock, TestWorld.Ground(-15f, 0f), "CopperOre:20");
            ZDO theirs = Zdo(Rock, TestWorld.Ground(0f, 15f), "CopperOre:20");
            // The rock owned by another peer is left unrolled. Only the unowned rock gets its
            // single roll, for 10 to 15 Strange ore.
            theirs.SetOwner(300003L);
            TestWorld.Run(2.5f);
            Assert.Equal("CopperOre:20;EternalMeteor_StrangeOre:0", missed.GetString(Loot));
            Assert.Equal("CopperOre:20", theirs.GetString(Loot));
            Assert.Matches("^CopperOre:20;EternalMeteor_StrangeOre:1[0-5]$", mine.GetString(Loot));
            Assert.Contains("meteorite from before the Strange ore roll made it", world.Log);
        }

        [Fact]
        public void LootKeepsToTheWorldsKeysTheGamesItemsAndTheStrangeOreKey()
        {
            using var world = new TestWorld();
            // Four entries: CopperOre 5-5 open to all, SilverOre 7-7 behind defeated_bonemass,
            // Nope naming no game item, and the unreadable Bad:x. Each of the last two logs its
            // own warning.
            Plugin.Set(RockSection, "Materials", "CopperOre:5:5:;SilverOre:7:7:defeated_bonemass;Nope:1:2:;Bad:x");
            Plugin.Set(RockSection, "MaterialChance", 1f);
            Plugin.Set(RockSection, "StrangeOreChance", 1f);
            // At chance 1 every unlocked material is included. With neither devcommands nor boss
            // keys, only copper qualifies and no Strange ore entry appears.
            Assert.Equal("CopperOre:5", Meteorshow(world));
            Assert.Contains("[Warning:EternalMeteor] [Config] material Nope is not an item of this game", world.Log);
            Assert.Contains("[Warning:EternalMeteor] [Config] ignored material entry \"Bad:x\"", world.Log);

            TestWorld.Command("devcommands");
            Assert.Matches("^CopperOre:5;EternalMeteor_StrangeOre:\\d+$", Meteorshow(world));
            TestWorld.Command("devcommands");
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            Assert.Matches("^CopperOre:5;SilverOre:7;EternalMeteor_StrangeOre:\\d+$", Meteorshow(world));

            // At chance 0, exactly one unlocked material is still chosen, never none.
            Plugin.Set(RockSection, "MaterialChance", 0f);
            Assert.Matches("^(CopperOre:5|SilverOre:7);EternalMeteor_StrangeOre:\\d+$", Meteorshow(world));
        }

        [Fact]
        public void StrangeOreFollowsAChangedChanceOnceItsStepIsDueAndNeverComesWithChanceOrMaxZero()
        {
            using var world = new TestWorld();
            Plugin.Set(RockSection, "StrangeOreKey", "");
            Plugin.Set(RockSection, "StrangeOreChance", 0.1f);
            Meteorshow(world);
            Plugin.Set(RockSection, "StrangeOreChance", 1f);
            // The step under way was drawn with chance 0.1 here (or 0.4 or 1 in an earlier world): at most 10 meteors are left of it.
            int waited = 1;
            // The first Meteorshow call counts as meteor 1. The assertion fails if no amount of 10
            // to 15 shows within 10 meteors.
            while (!Regex.IsMatch(Meteorshow(world), "StrangeOre:1[0-5]$"))
            {
                Assert.True(++waited <= 10, "no Strange ore within the step chance 0.1 left");
            }

            for (int meteor = 0; meteor < 3; meteor++)
            {
                Assert.Matches("StrangeOre:1[0-5]$", Meteorshow(world));
            }

            // The [1-9] pattern accepts either no entry or the ":0" marker. Chance 0, and chance 1
            // with StrangeOreMax 0, each apply to the very next meteor.
            Plugin.Set(RockSection, "StrangeOreChance", 0f);
            Assert.DoesNotMatch("StrangeOre:[1-9]", Meteorshow(world));
            Plugin.Set(RockSection, "StrangeOreChance", 1f);
            Plugin.Set(RockSection, "StrangeOreMax", 0);
            Assert.DoesNotMatch("StrangeOre:[1-9]", Meteorshow(world));
        }

        [Fact]
        public void TheServerPinsTheSitesItFindsAndLandsDropsMinedOnesAndFollowsMapPins()
        {
            using var world = new TestWorld();
            // Collects the site-list RPCs sent to peer 300003, which joins later. The count grows
            // with each broadcast.
            static IEnumerable<ZRoutedRpc.Message> Lists() => ZRoutedRpc.instance.SentTo(300003L).Where(message => message.Method == "EternalMeteor_Sites");
            Plugin.Set("1 - Meteors", "FallSeconds", 8f);
            ZDO crater = Zdo(Crater, new Vector3(600f, 0f, 600f));
            Zdo(Rock, new Vector3(-600f, 0f, 600f));
            TestWorld.Run(0.5f);
            Assert.Contains("meteor sites on the map: 2 (found in the world)", world.Log);
            Assert.Equal(2, Minimap.instance.Pins.Count(pin => pin.m_icon != null && pin.m_name == "$em_pin_meteor"));
            Assert.Contains("[map] pin added: Meteor at (600, 600)", world.Log);
            ValheimHost.JoinPeer(300003L, "friend", Vector3.zero);
            ZPackage joined = Lists().Single().Read().ReadPackage();
            // The list starts with a version int and then a site count, the same layout the client
            // test writes: version 1, two sites.
            Assert.Equal(new[] { 1, 2 }, new[] { joined.ReadInt(), joined.ReadInt() });

            crater.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(crater);
            TestWorld.Command("meteorshow");
            // At 3.5 s the removed crater's pin still shows. By 6.5 s the list has dropped it and
            // an update has gone out. By 9.5 s the 8 s fall has ended and the new site is added.
            TestWorld.Run(3.5f);
            Assert.Equal(2, Minimap.instance.Pins.Count);
            TestWorld.Run(3f);
            Assert.Contains("meteor sites on the map: 1 (a meteorite was mined)", world.Log);
            Assert.Contains("[map] pin removed: Meteor at (600, 600)", world.Log);
            TestWorld.Run(3f);
            Assert.Contains("meteor sites on the map: 2 (a meteor landed)", world.Log);
            Assert.Equal(2, Minimap.instance.Pins.Count);
            // The peer got three lists: one on joining, one after the removal and one after the
            // landing.
            Assert.Equal(3, Lists().Count());

            Plugin.Set("1 - Meteors", "MapPins", false);
            TestWorld.Run(0.1f);
            Assert.Empty(Minimap.instance.Pins);
            Plugin.Set("1 - Meteors", "MapPins", true);
            TestWorld.Run(0.1f);
            Assert.Equal(2, Minimap.instance.Pins.Count);
        }

        [Fact]
        public void AClientPinsTheServersSitesAndIgnoresOtherSendersAndVersions()
        {
            using var world = new TestWorld(WorldMode.Client);
            // Builds a site list in the server's layout: version, count, then each site's
            // position.
            static ZPackage Sites(int version, params Vector3[] sites)
            {
                var package = new ZPackage();
                package.Write(version);
                package.Write(sites.Length);
                foreach (Vector3 site in sites)
                {
                    package.Write(site);
                }

                return package;
            }

            var a = new Vector3(300f, 50f, 100f);
            ZRoutedRpc.instance.Deliver(ValheimHost.ServerUID, "EternalMeteor_Sites", Sites(1, a, new Vector3(-200f, 40f, 0f)));
            TestWorld.Run(0.1f);
            Assert.Equal(2, Minimap.instance.Pins.Count);
            // A second list replaces the first rather than adding to it, leaving only site a.
            ZRoutedRpc.instance.Deliver(ValheimHost.ServerUID, "EternalMeteor_Sites", Sites(1, a));
            TestWorld.Run(0.1f);
            Minimap.PinData pin = Assert.Single(Minimap.instance.Pins);
            Assert.Equal(("$em_pin_meteor", a), (pin.m_name, pin.m_pos));

            // A list from a peer other than the server, or one of an unknown version, leaves the
            // pins unchanged and logs its own reason.
            ZRoutedRpc.instance.Deliver(300003L, "EternalMeteor_Sites", Sites(1));
            ZRoutedRpc.instance.Deliver(ValheimHost.ServerUID, "EternalMeteor_Sites", Sites(2));
            TestWorld.Run(0.1f);
            Assert.Single(Minimap.instance.Pins);
            Assert.Contains("ignored meteor sites sent by peer 300003, which is not the server", world.Log);
            Assert.Contains("ignored a meteor site list of version 2", world.Log);
        }
    }
}
