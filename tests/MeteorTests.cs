/*
 * Integration tests that run the mod inside a simulated game world. They share the Game
 * collection, so xUnit runs them one at a time against the same static game state. Each test opens
 * a TestWorld, adjusts settings with Plugin.Set, and starts a meteor by timer, by the meteorshow
 * command or by a routed request. It then advances simulated time with TestWorld.Run and checks
 * the log text, the scene objects and the stored ZDOs. The helpers below find ZDOs by prefab hash,
 * find scene objects by name, send a request as the local peer and spawn prefabs on the ground.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace EternalMeteor.Tests
{
    [Collection("Game")]
    public sealed class MeteorTests
    {
        /// <summary>
        /// Peer id of a second joined player; logs show it as peer 300003.
        /// </summary>
        private const long Friend = 300003L;

        /// <summary>
        /// A ZDO keeps only the prefab's GetStableHashCode, so the name is hashed to match. The
        /// method is internal so that StartTests can also find craters.
        /// </summary>
        internal static IEnumerable<ZDO> Zdos(string prefab) => ZDOMan.instance.All().Where(zdo => zdo.GetPrefab() == prefab.GetStableHashCode());

        /// <summary>
        /// Destroyed Unity objects compare equal to null and are filtered out before their name is
        /// read.
        /// </summary>
        private static GameObject[] Objects(string name) => Engine.Objects().Where(go => go != null && go.name == name).ToArray();

        /// <summary>
        /// Sends EternalMeteor_Request from the local peer with a false flag; StartTests shows a
        /// true flag logged as devcommands.
        /// </summary>
        private static void Request(Vector3 target) => ZRoutedRpc.instance.Deliver(ZNet.GetUID(), "EternalMeteor_Request", target, false);

        private static GameObject Spawn(string prefab, float x, float z) => TestWorld.Spawn(prefab, TestWorld.Ground(x, z));

        /// <summary>
        /// Puts one value on several keys of the same section, for example both interval bounds.
        /// </summary>
        private static void Settings(string section, object value, params string[] keys)
        {
            foreach (string key in keys)
            {
                Plugin.Set(section, key, value);
            }
        }

        [Fact]
        public void RandomMeteorFallsNearAPlayerOnDryLand()
        {
            using var world = new TestWorld();
            // A fresh world logs a 30-minute first interval before any setting changes.
            Assert.Contains("[Meteor] next random meteor in 30.0 min", world.Log);
            // With both bounds at 1 minute, 61 seconds of simulated time is enough for a random
            // meteor to fall.
            Settings("1 - Meteors", 1f, "MinIntervalMinutes", "MaxIntervalMinutes");
            TestWorld.Run(61f);
            // The log prints the impact as whole numbers x, y, z, and the three groups capture
            // them in that order.
            Match fall = Regex.Match(world.Log, @"meteor \d+ \(random\) falls on \((-?\d+), (-?\d+), (-?\d+)\)");
            Assert.True(fall.Success, world.Log);
            Vector3 player = TestWorld.Player.transform.position;
            // Only the horizontal distance from the player counts, taken from x and z, and it must
            // lie between 79 and 501 metres.
            float distance = new Vector2(int.Parse(fall.Groups[1].Value) - player.x, int.Parse(fall.Groups[3].Value) - player.z).magnitude;
            Assert.InRange(distance, 79f, 501f);
            // Dry land here means the logged height is at least one metre above the water level.
            Assert.True(int.Parse(fall.Groups[2].Value) >= ZoneSystem.instance.m_waterLevel + 1f);
            // Exactly two schedules of 1.0 min must appear within the 61 seconds.
            Assert.Equal(2, Regex.Matches(world.Log, @"\[Meteor\] next random meteor in 1\.0 min").Count);
        }

        [Theory]
        [InlineData("off")]
        [InlineData("dead")]
        [InlineData("in a dungeon")]
        public void RandomMeteorNeedsTheSettingAndAPlayerOnTheSurface(string player)
        {
            // Each case must stop the random meteor: the setting turned off, a dead player, or a
            // player moved 1000 m up, which stands for being in a dungeon.
            using var world = new TestWorld();
            Plugin.Set("6 - Debug", "VerboseLogging", true);
            Settings("1 - Meteors", 1f, "MinIntervalMinutes", "MaxIntervalMinutes");
            if (player == "off")
            {
                Plugin.Set("1 - Meteors", "RandomMeteors", false);
            }
            else if (player == "dead")
            {
                var hit = new HitData();
                // The damage is large enough to kill the player in one hit.
                hit.m_damage.m_damage = 1e9f;
                TestWorld.Player.Damage(hit);
            }
            else
            {
                TestWorld.Player.transform.position = new Vector3(0f, 1000f, 0f);
            }

            TestWorld.Run(61f);
            Assert.DoesNotContain("(random)", world.Log);
            // The skip message appears exactly when the setting is on, so turning the setting off
            // stops the attempt before any player is looked for.
            Assert.Equal(player != "off", world.Log.Contains("[Meteor] no player on the surface: this meteor was skipped"));
        }

        [Fact]
        public void RandomMeteorOverTheSeaNeedsAllowOcean()
        {
            using var world = new TestWorld();
            // No dry land is expected around (3000, 20, 0), so without AllowOcean the meteor is
            // skipped and the rounded position is logged.
            TestWorld.Player.transform.position = new Vector3(3000f, 20f, 0f);
            Settings("1 - Meteors", 1f, "MinIntervalMinutes", "MaxIntervalMinutes");
            TestWorld.Run(61f);
            Assert.Contains("[Meteor] no dry land found around (3000, 20, 0): this meteor was skipped", world.Log);
            Assert.DoesNotContain("(random)", world.Log);
            Plugin.Set("1 - Meteors", "AllowOcean", true);
            // After AllowOcean is set, another 61 seconds must bring a random meteor down.
            TestWorld.Run(61f);
            Assert.Contains("(random) falls on (", world.Log);
        }

        [Fact]
        public void FlightIsShownOnEveryPeerOnTheSharedClock()
        {
            ZPackage announced;
            Vector3 body;
            using (var host = new TestWorld())
            {
                Plugin.Set("1 - Meteors", "FallSeconds", 5f);
                // Joining a peer gives the host someone to send EternalMeteor_Incoming to; that
                // message is captured below.
                ValheimHost.JoinPeer(Friend, "friend", new Vector3(-2000f, 0f, 0f));
                Vector3 impact = TestWorld.Ground(100f, 0f);
                Request(impact);
                TestWorld.Run(2f);
                // Position two seconds into the five-second fall, kept to compare with the client
                // later.
                body = Objects("EternalMeteor_Body").Single().transform.position;
                TestWorld.Run(1f);
                // One second later the body must be nearer the impact point.
                Assert.True(Vector3.Distance(Objects("EternalMeteor_Body").Single().transform.position, impact) < Vector3.Distance(body, impact));
                Assert.True(Objects("EternalMeteor_Body").Single().GetComponent<AudioSource>().isPlaying);
                Assert.Equal(25f, Objects("AreaMarker(Clone)").Single().GetComponent<CircleProjector>().m_radius);
                Assert.Contains("[hud] A meteor is coming down nearby!", host.Log);
                // Another 2.7 seconds passes the landing, so the impact effects must exist: camera
                // shake, 18 debris pieces, a flash, a sound and an enabled screen flash.
                TestWorld.Run(2.7f);
                Assert.True(GameCamera.instance.PeakShake > 0f);
                Assert.Equal(18, Objects("EternalMeteor_Debris").Length);
                Assert.NotEmpty(Objects("EternalMeteor_Flash"));
                Assert.NotEmpty(Objects("EternalMeteor_Sound"));
                Assert.True(Objects("EternalMeteor_ScreenFlash").Single().GetComponents<MonoBehaviour>().Single(c => c.GetType().Name == "ScreenFlash").enabled);
                // The message's first parameter is itself a package, and that inner package is
                // what a client receives.
                announced = ZRoutedRpc.instance.SentTo(Friend).Single(m => m.Method == "EternalMeteor_Incoming").Read().ReadPackage();
            }

            using var client = new TestWorld(WorldMode.Client);
            // The package is delivered as if from the server, because a client ignores
            // announcements from any other peer.
            ZRoutedRpc.instance.Deliver(ValheimHost.ServerUID, "EternalMeteor_Incoming", announced);
            TestWorld.Run(2f);
            // Exact equality with the host's body two seconds in shows the client places the
            // flight from the announced timing, not from when the message arrived.
            Assert.Equal(body, Objects("EternalMeteor_Body").Single().transform.position);
            Assert.Contains("[hud] A meteor is coming down nearby!", client.Log);
        }

        [Fact]
        public void ASoundMadeBeforeTheSceneStillFindsTheEffectsMixerOnceItIsUp()
        {
            // The effects class caches the sound mixer group in two static fields. Clearing both
            // and stripping the donors' groups recreates a sound made before the game's sfx
            // prefabs carry a mixer.
            Type effects = typeof(EternalMeteorPlugin).Assembly.GetType("EternalMeteor.Meteor.MeteorEffects");
            effects.GetField("s_sfxGroup", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            effects.GetField("s_sfxGroupSearched", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // The vanilla prefabs named sfx_ are the donors, and their group is the real effects
            // mixer.
            AudioSource[] donors = VanillaContent.Prefabs.Where(p => p.name.StartsWith("sfx_")).Select(p => p.GetComponent<AudioSource>()).ToArray();
            AudioMixerGroup sfx = donors[0].outputAudioMixerGroup;
            Array.ForEach(donors, donor => donor.outputAudioMixerGroup = null);
            // With no donor group found, Source must fall back to the group named Ambient.
            var early = (AudioSource)effects.GetMethod("Source", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new GameObject("early"), null, false });
            // The groups are restored before any world exists. A later meteor sound then finds the
            // real group only if the earlier failed search was not cached for good.
            Array.ForEach(donors, donor => donor.outputAudioMixerGroup = sfx);
            Assert.Equal("Ambient", early.outputAudioMixerGroup.name);

            using var world = new TestWorld();
            Request(TestWorld.Ground(100f, 0f));
            TestWorld.Run(1f);
            Assert.Same(sfx, Objects("EternalMeteor_Body").Single().GetComponent<AudioSource>().outputAudioMixerGroup);
        }

        [Fact]
        public void AClientFollowsOnlyItsServersMeteorsOfThisVersion()
        {
            using var world = new TestWorld(WorldMode.Client);
            // The first int written is the message version. This package holds version 1 but comes
            // from the friend, so it is refused by sender.
            var current = new ZPackage();
            current.Write(1);
            ZRoutedRpc.instance.Deliver(Friend, "EternalMeteor_Incoming", current);
            // This one comes from the server with version 2, so it is refused by version.
            var other = new ZPackage();
            other.Write(2);
            ZRoutedRpc.instance.Deliver(ValheimHost.ServerUID, "EternalMeteor_Incoming", other);
            Assert.Contains("[Warning:EternalMeteor] [Meteor] ignored a meteor announced by peer 300003, which is not the server", world.Log);
            Assert.Contains("[Warning:EternalMeteor] [Meteor] ignored a meteor message of version 2: client and server mod versions differ", world.Log);
            // Neither message may create an object named EternalMeteor_Meteor followed by a digit.
            Assert.DoesNotContain(Engine.Objects(), go => go != null && Regex.IsMatch(go.name, @"^EternalMeteor_Meteor\d"));
        }

        [Fact]
        public void StrikeKillsBreaksAndBurnsWhatIsInItsRadius()
        {
            using var world = new TestWorld();
            Plugin.Set("1 - Meteors", "FallSeconds", 5f);
            // Eikthyr and the tombstone must survive. The six objects in a row at z 5, with x from
            // -9 to 6 in steps of 3, must all be gone.
            GameObject boss = Spawn("Eikthyr", 12f, 4f), grave = Spawn("Player_tombstone", -3f, -6f);
            GameObject[] gone = new[] { "Boar", "Boar", "woodwall", "Beech1", "rock4_coast", "Pickable_Mushroom" }
                .Select((prefab, i) => Spawn(prefab, 3f * i - 9f, 5f)).ToArray();
            // meteorshow drops the meteor on the player, so the player stands inside the radius.
            TestWorld.Command("meteorshow");
            TestWorld.Run(6f);
            // The counts must be 3 killed, 1 build piece for the wall, and 3 for the tree, rock
            // and mushroom.
            Assert.Matches(@"\[Impact\] meteor \d+: 3 killed, 1 build pieces destroyed, 3 trees, rocks and plants burnt", world.Log);
            Assert.True(TestWorld.Player.IsDead());
            Assert.All(gone, go => Assert.True(go == null));
            Assert.True(grave != null && !boss.GetComponent<Character>().IsDead());
            // The wall leaves no FineWood in this run; the next test turns BuildingsDropResources
            // on to get some.
            Assert.Empty(Objects("FineWood(Clone)"));
        }

        [Fact]
        public void StrikeSparesWhatItsSettingsKeepAndNeverItsOwnSite()
        {
            using var world = new TestWorld();
            Plugin.Set("1 - Meteors", "FallSeconds", 5f);
            // Players, buildings and nature are spared here, while bosses may now be killed.
            Settings("2 - Impact", false, "KillPlayers", "DestroyBuildings", "DestroyNature");
            Plugin.Set("2 - Impact", "KillBosses", true);
            GameObject boss = Spawn("Eikthyr", 6f, 0f), wall = Spawn("woodwall", -6f, 0f), tree = Spawn("Beech1", 0f, 6f);
            TestWorld.Command("meteorshow");
            TestWorld.Run(8f);
            Assert.Matches(@"meteor \d+: 1 killed, 0 build pieces destroyed, 0 trees", world.Log);
            Assert.False(TestWorld.Player.IsDead());
            Assert.True(boss == null && wall != null && tree != null);
            // The first strike's crater and meteorite are kept, to check that a second strike on
            // the same spot leaves them standing.
            GameObject crater = Objects("EternalMeteor_Crater(Clone)").Single(), rock = Objects("EternalMeteor_Meteorite(Clone)").Single();

            // Now buildings are destroyed with resource drops, so the wall goes and yields two
            // FineWood in total.
            Settings("2 - Impact", true, "DestroyBuildings", "BuildingsDropResources");
            TestWorld.Command("meteorshow");
            TestWorld.Run(6f);
            Assert.Matches(@"meteor \d+: 0 killed, 1 build pieces destroyed, 0 trees", world.Log);
            Assert.True(wall == null && crater != null && rock != null);
            Assert.Equal(2, Objects("FineWood(Clone)").Sum(go => go.GetComponent<ItemDrop>().m_itemData.m_stack));
        }

        [Fact]
        public void StrikeReachesFrom15MetresBelowTo60Above()
        {
            using var world = new TestWorld();
            Plugin.Set("1 - Meteors", "FallSeconds", 5f);
            Vector3 impact = TestWorld.Ground(60f, 0f);
            // Boars at 59.5 and -14.5 above the impact are inside the band from 15 m below to 60 m
            // above. Boars at 60.5 and -15.5 are just outside. Each boar is offset by its index
            // along x.
            GameObject[] boars = new[] { 59.5f, -14.5f, 60.5f, -15.5f }
                .Select((height, i) => TestWorld.Spawn("Boar", impact + new Vector3(i, height, 0f))).ToArray();
            Request(impact);
            TestWorld.Run(6f);
            Assert.Matches(@"meteor \d+: 2 killed, 0 build pieces destroyed", world.Log);
            Assert.True(boars[0] == null && boars[1] == null && boars[2] != null && boars[3] != null);
        }

        [Fact]
        public void UnloadedGroundIsClearedAndTheCraterRecorded()
        {
            using var world = new TestWorld();
            Plugin.Set("1 - Meteors", "FallSeconds", 5f);
            ValheimHost.JoinPeer(Friend, "friend", new Vector3(-1000f, 0f, 0f));
            // The impact is 1000 m along x, with the joined peer 1000 m the other way, so the
            // strike must work on stored ZDOs rather than scene objects.
            var impact = new Vector3(1000f, WorldGenerator.instance.GetHeight(1000f, 0f), 0f);
            // Creates a bare ZDO at an x offset from the impact, with the given owner and
            // persistence.
            ZDO Put(string prefab, float x, long owner, bool persistent = true)
            {
                ZDO zdo = ZDOMan.instance.CreateNewZDO(impact + new Vector3(x, 0f, 0f), prefab.GetStableHashCode());
                zdo.SetOwner(owner);
                zdo.Persistent = persistent;
                return zdo;
            }

            // Expected to be removed: an unowned persistent tree and a boar owned by the server.
            ZDO[] gone = { Put("Beech1", 3f, 0L), Put("Boar", -3f, ValheimHost.ServerUID) };
            // Expected to stay: a wall owned by the joined peer, a player, a non-persistent boar
            // and a tombstone.
            ZDO[] kept = { Put("woodwall", 5f, Friend), Put("Player", 1f, 0L), Put("Boar", 2f, 0L, false), Put("Player_tombstone", 4f, 0L) };
            // Time taken before the request, used below to check the crater's born stamp.
            double now = ZNet.instance.GetTimeSeconds();
            Request(impact);
            TestWorld.Run(6f);
            Assert.Matches(@"\[Impact\] meteor \d+: 2 objects in unloaded ground destroyed", world.Log);
            Assert.All(gone, zdo => Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid)));
            Assert.All(kept, zdo => Assert.Same(zdo, ZDOMan.instance.GetZDO(zdo.m_uid)));
            ZDO crater = Zdos("EternalMeteor_Crater").Single();
            Assert.Equal(impact, crater.GetPosition());
            // The crater ZDO stores the meteorite loot text that the log prints after
            // "meteorite:".
            Assert.Equal(Regex.Match(world.Log, @"; meteorite: (\S+)").Groups[1].Value, crater.GetString("eternalmeteor_loot"));
            // Born is stored in milliseconds, about 5.6 s after the request, with one millisecond
            // allowed either way.
            Assert.InRange(crater.GetLong("eternalmeteor_born"), (long)((now + 5.6) * 1000) - 1, (long)((now + 5.6) * 1000) + 1);
        }
    }
}
