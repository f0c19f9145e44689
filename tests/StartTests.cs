/*
 * Integration tests for start-up and control. They cover binding the config file, Harmony patches,
 * registered prefabs and items, migrating old settings, the meteorshow command on host and client,
 * the server's admin check, and taking the server's settings on a client. Most tests run in a
 * TestWorld. Two run the game through Example.Run in a scratch folder, feed it console input and
 * read back its output and the saved config file.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using EternalMeteor.Logic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EternalMeteor.Tests
{
    [Collection("Game")]
    public sealed class StartTests
    {
        /// <summary>
        /// Game methods that must carry a patch owned by the plugin's Harmony id. The five entries
        /// match the "5 game methods patched" log line below.
        /// </summary>
        internal static readonly MethodBase[] Patched =
        {
            AccessTools.Method(typeof(Game), "Start"), AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters)),
            AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger)),
            AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)),
            AccessTools.Method(typeof(Player), nameof(Player.QueueReloadAction)),
        };

        /// <summary>
        /// Peer id of the joined player; a second peer uses the next id and is logged as 300004.
        /// </summary>
        private const long Friend = 300003L;

        [Fact]
        public void LoadingBindsRegistersAndPatches()
        {
            using var world = new TestWorld();
            string[] file = File.ReadAllLines(Plugin.Config.ConfigFilePath);
            // The saved header names the current version, in the format ConfigMigration.SavedBy
            // reads.
            Assert.Equal("## Settings file was created by plugin EternalMeteor v1.2.3", file[0]);
            // Every bound key must be written as a "key = " line.
            Assert.All(Plugin.Config.Keys, key => Assert.Contains(file, line => line.StartsWith(key.Key + " = ")));
            Assert.All(Patched, method => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners));
            Assert.All(new[] { "EternalMeteor_Crater", "EternalMeteor_Meteorite", "piece_eternalmeteor" },
                name => Assert.NotNull(ZNetScene.instance.GetPrefab(name)));
            Assert.All(new[] { "Ore", "Ingot", "Crossbow", "Bow", "Helmet", "Chest", "Legs" },
                name => Assert.NotNull(ObjectDB.instance.GetItemPrefab("EternalMeteor_Strange" + name)));
            Assert.NotNull(ObjectDB.instance.m_terrainOpsByHash["EternalMeteor_CraterOp".GetStableHashCode()]);
            string[] parts = Plugin.GameObject.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name).ToArray();
            // The plugin object must carry exactly these four behaviours, in this order.
            Assert.Equal(new[] { "EternalMeteorPlugin", "MeteorDirector", "DomeVisual", "MeteorMapPins" }, parts);
            ValheimHost.JoinPeer(Friend, "friend", Vector3.zero);
            // A joining peer must be sent EternalMeteor_Sites.
            Assert.Contains(ZRoutedRpc.instance.SentTo(Friend), message => message.Method == "EternalMeteor_Sites");
        }

        [Fact]
        public void NographicsRunsADedicatedServerWithoutVisualsOrPlayer()
        {
            // -nographics makes the run a dedicated server, so visuals are off and meteorshow
            // refuses without a local player.
            string output = Example.Run(Example.ScratchFolder(), "meteorshow\nquit\n", "-nographics");
            Assert.Contains("[Info:EternalMeteor] [Config] EternalMeteor 1.2.3 loaded, 5 game methods patched, on a dedicated server: visuals off", output);
            Assert.Contains("[console] meteorshow needs a player in the world.", output);
            Assert.DoesNotContain("falls on", output);
        }

        [Fact]
        public void AnOldConfigMovesItsOldDefaultsOnce()
        {
            string folder = Example.ScratchFolder();
            string path = Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An old v1.2.0 file holding the test-build Strange defaults. CrossbowPierce 150 and
            // intervals of 30 are not among the values to move, so they must stay.
            File.WriteAllText(path, string.Join("\n",
                "## Settings file was created by plugin EternalMeteor v1.2.0", "[1 - Meteors]", "MinIntervalMinutes = 30", "MaxIntervalMinutes = 30",
                "[3 - Meteorite]", "StrangeOreMin = 6", "StrangeOreMax = 10", "StrangeOreKey = defeated_bonemass",
                "[7 - Strange weapons]", "CrossbowPierce = 150", "BowPierce = 54",
                "CrossbowRecipe = " + ConfigMigration.CrossbowRecipe120, "BowRecipe = " + ConfigMigration.BowRecipe120,
                "[8 - Strange armor]", "ArmorPerPiece = 20", "HelmetRecipe = " + ConfigMigration.HelmetRecipe120,
                "ChestRecipe = " + ConfigMigration.ChestRecipe120, "LegsRecipe = " + ConfigMigration.LegsRecipe120));

            string first = Example.Run(folder, "quit\n");
            // The migration log lists each moved value as old -> new.
            Assert.Contains("[Config] config from v1.2.0 still had the Strange gear defaults of a test build: ArmorPerPiece 20 -> 25; BowPierce 54 -> 60; CrossbowRecipe "
                + ConfigMigration.CrossbowRecipe120 + " -> EternalMeteor_StrangeIngot:80:40;FineWood:10:5;Silver:6:3;WolfPelt:4:2;", first);
            Assert.Contains("; StrangeOreMin/Max 6-10 -> 10-15; StrangeOreKey defeated_bonemass -> defeated_dragon", first);
            Assert.DoesNotContain("CrossbowPierce", first);
            // Intervals of 30 are not the old 40 and 90, so no interval line appears.
            Assert.DoesNotContain("meteor interval", first);
            string saved = File.ReadAllText(path);
            // Saving rewrites the header to v1.2.3, so the next load reads the current version.
            Assert.StartsWith("## Settings file was created by plugin EternalMeteor v1.2.3", saved);
            Assert.Contains("\nArmorPerPiece = 25", saved);
            Assert.Contains("\nCrossbowPierce = 150", saved);
            Assert.Contains("\nLegsRecipe = EternalMeteor_StrangeIngot:80:40;Silver:4:2;WolfPelt:3:2", saved);

            // A second run logs no migration and leaves the file text unchanged.
            Assert.DoesNotContain("config from", Example.Run(folder, "quit\n"));
            Assert.Equal(saved, File.ReadAllText(path));
        }

        [Fact]
        public void MeteorshowOnTheHostFallsWhereThePlayerStood()
        {
            using var world = new TestWorld();
            Plugin.Set("1 - Meteors", "FallSeconds", 7f);
            // meteorshow aims at the spot where the player stands when the command runs.
            Vector3 spot = TestWorld.Player.transform.position;
            TestWorld.Command("meteorshow");
            Assert.Contains("[console] A meteor is coming down on you: it lands in 7 s.", world.Log);
            Assert.Matches(@"\[Meteor\] meteor \d+ \(meteorshow\) falls on \(0, \d+, 0\)", world.Log);
            TestWorld.Run(1f);
            Assert.Contains("[hud] A meteor is coming down right here: run!", world.Log);
            // Moving the player 40 m after the command must not move the crater.
            TestWorld.Player.transform.position = spot + new Vector3(40f, 0f, 0f);
            TestWorld.Run(6.7f);
            ZDO crater = MeteorTests.Zdos("EternalMeteor_Crater").Single();
            Assert.Equal(spot, crater.GetPosition());

            // With devcommands on, the log tags the source with devcommands, and the target is the
            // player's new spot at x 40.
            TestWorld.Command("devcommands");
            TestWorld.Command("meteorshow");
            Assert.Matches(@"meteor \d+ \(meteorshow, devcommands\) falls on \(40, ", world.Log);
        }

        [Fact]
        public void AClientAsksTheServerOnlyAsAnAdmin()
        {
            // A client that is not an admin is refused locally and sends nothing to the server.
            using (var refused = new TestWorld(WorldMode.Client))
            {
                TestWorld.Command("meteorshow");
                Assert.Contains("[console] Only the host or an admin can call down a meteor.", refused.Log);
                Assert.DoesNotContain("[console] A meteor", refused.Log);
                Assert.DoesNotContain(ZRoutedRpc.instance.SentTo(ValheimHost.ServerUID), m => m.Method == "EternalMeteor_Request");
            }

            using var admin = new TestWorld(WorldMode.Client, admin: true);
            TestWorld.Command("meteorshow");
            // An admin client sends its own position with a false flag.
            ZPackage request = ZRoutedRpc.instance.SentTo(ValheimHost.ServerUID).Single(m => m.Method == "EternalMeteor_Request").Read();
            Assert.Equal(TestWorld.Player.transform.position, request.ReadVector3());
            Assert.False(request.ReadBool());
            // The client shows a 15 s countdown but logs no fall, because the fall is run on the
            // server.
            Assert.Contains("[console] A meteor is coming down on you: it lands in 15 s.", admin.Log);
            Assert.DoesNotContain("falls on", admin.Log);
        }

        [Fact]
        public void TheServerLaunchesOnlyForAdminPeers()
        {
            using var world = new TestWorld();
            // Only the peer named friend is on the admin list, so the stranger's request is
            // refused and logged with its id.
            ValheimHost.JoinPeer(Friend, "friend", new Vector3(600f, 0f, 0f));
            ValheimHost.JoinPeer(Friend + 1, "stranger", new Vector3(-600f, 0f, 0f));
            ZNet.instance.m_adminList.Add("friend");
            ZRoutedRpc.instance.Deliver(Friend + 1, "EternalMeteor_Request", new Vector3(-600f, 0f, 0f), true);
            Assert.Contains("[Warning:EternalMeteor] [Command] peer 300004 asked for a meteor but is not an admin", world.Log);
            Assert.DoesNotContain("falls on", world.Log);
            ZRoutedRpc.instance.Deliver(Friend, "EternalMeteor_Request", new Vector3(600f, 0f, 0f), true);
            // The true flag sent with the request appears in the log as devcommands.
            Assert.Matches(@"meteor \d+ \(requested by an admin, devcommands\) falls on \(600, ", world.Log);
        }

        [Fact]
        public void AClientTakesTheServersAdminSettings()
        {
            using var world = new TestWorld(WorldMode.Client);
            // Builds a JotunnConfigSync package as if from the server: a count, then plugin id,
            // section, key and value for each entry.
            void Sync(params (string Section, string Key, string Value)[] values)
            {
                var package = new ZPackage();
                package.Write(values.Length);
                foreach ((string section, string key, string value) in values)
                {
                    package.Write(Plugin.Guid);
                    package.Write(section);
                    package.Write(key);
                    package.Write(value);
                }

                ZRoutedRpc.instance.Deliver(ValheimHost.ServerUID, "JotunnConfigSync", package);
            }

            // Of these values, FallSeconds and the Stone cost must take effect. CameraShake and
            // VerboseLogging must keep their local values despite the synced ones.
            Sync(("4 - Protection stone", "Stone", "25"), ("1 - Meteors", "FallSeconds", "9"), ("5 - Effects", "CameraShake", "false"),
                ("6 - Debug", "VerboseLogging", "true"));
            Assert.Equal(9f, Plugin.Get("1 - Meteors", "FallSeconds"));
            Assert.Equal(true, Plugin.Get("5 - Effects", "CameraShake"));
            Assert.Equal(false, Plugin.Get("6 - Debug", "VerboseLogging"));
            // The rebuilt hammer recipe shows the synced Stone cost of 25.
            Assert.Contains("[Shield] stone in the hammer menu: tab EternalMeteor, tags Misc, Defense; recipe 25 Stone, 5 FineWood, 4 Copper", world.Log);
            // The first sync logs "received"; only later syncs log "updated".
            Assert.Contains("[Config] received the server's settings", world.Log);
            Assert.DoesNotContain("server settings updated", world.Log);
            Sync(("1 - Meteors", "FallSeconds", "12"));
            Assert.Equal(12f, Plugin.Get("1 - Meteors", "FallSeconds"));
            Assert.Contains("[Config] server settings updated", world.Log);
        }
    }
}
