/*
 * Checks the meteor protection stone in a loaded test world: where it sits in the hammer menu, its
 * recipe, its hover text and radius marker, and the dome that using it toggles. It also covers
 * live setting changes and how meteors aimed near a dome are bounced past its edge or pushed clear
 * of it. Each test opens a TestWorld, and disposing that world restores the defaults, so a
 * Plugin.Set change lasts only for that test. The helpers read the recipe from the registered
 * prefab and measure distance on the ground plane only.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EternalMeteor.Tests
{
    /// <summary>
    /// Joins the Game collection so these tests share the plug-in fixture loaded once for the
    /// process.
    /// </summary>
    [Collection("Game")]
    public sealed class StoneTests
    {
        /// <summary>
        /// Config section that holds the stone's recipe amounts, radius and bounce distance, as the
        /// tests below set them.
        /// </summary>
        private const string Section = "4 - Protection stone";
        private const string Stone = "piece_eternalmeteor";

        /// <summary>
        /// The dome effect lives on the game camera, and its Shields map is what the tests read to
        /// see which domes are drawn.
        /// </summary>
        private static ShieldDomeImageEffect Effect => GameCamera.instance.GetComponent<ShieldDomeImageEffect>();

        /// <summary>
        /// Renders each requirement as "item amount" in order, for example "Stone 10, FineWood 5,
        /// Copper 4", so a whole recipe compares as one string.
        /// </summary>
        private static string Recipe() => string.Join(", ", ZNetScene.instance.GetPrefab(Stone).GetComponent<Piece>().m_resources
            .Select(requirement => requirement.m_resItem.name + " " + requirement.m_amount));

        /// <summary>
        /// Drops y, so (0, 5, 0) and (3, 0, 4) are 5 apart; crater, dome and stone heights need not
        /// match.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Takes the height from the world generator rather than the zone-system query that
        /// TestWorld.Ground uses; the unloaded-ground test places its objects 700 m out with it.
        /// </summary>
        private static Vector3 Land(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);

        [Fact]
        public void TheStoneIsInTheHammerMenuHoversItsRadiusAndUseTogglesItsDome()
        {
            using var world = new TestWorld();
            GameObject prefab = ZNetScene.instance.GetPrefab(Stone);
            Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.Equal("EternalMeteor", prefab.GetComponent<Piece>().m_category);
            Assert.Equal("Stone 10, FineWood 5, Copper 4", Recipe());
            Assert.Contains("stone in the hammer menu: tab EternalMeteor", world.Log);

            GameObject stone = TestWorld.Spawn(Stone, TestWorld.Ground(10f, 0f));
            TestWorld.Run(2.5f);
            // The true argument includes inactive children, which is needed because the marker
            // starts hidden.
            GameObject marker = stone.GetComponentInChildren<CircleProjector>(true).gameObject;
            Assert.False(marker.activeSelf);
            // Asking for the hover text is what shows the marker, and about 0.6 s later it is
            // hidden again.
            string hover = stone.GetComponent<Hoverable>().GetHoverText();
            Assert.StartsWith("Meteor protection stone\n", hover);
            Assert.Contains("Shields 60 m around it from meteors", hover);
            Assert.True(marker.activeSelf);
            TestWorld.Run(0.6f);
            Assert.False(marker.activeSelf);

            var use = stone.GetComponent<Interactable>();
            // A hold-use (second argument true) must return false and leave no dome; only a plain
            // use returns true and shows a dome on the stone at the default 60 m.
            Assert.False(use.Interact(TestWorld.Player, true, false));
            TestWorld.Run(0.6f);
            Assert.Empty(Effect.Shields);
            Assert.True(use.Interact(TestWorld.Player, false, false));
            TestWorld.Run(0.6f);
            ShieldDomeImageEffect.Dome dome = Assert.Single(Effect.Shields).Value;
            Assert.Equal((stone.transform.position, 60f), (dome.Position, dome.Radius));
        }

        [Fact]
        public void ARecipeAmountOfZeroLeavesItsItemOutAndChangesReachThePieceAtOnce()
        {
            using var world = new TestWorld();
            // An amount of 0 removes the requirement rather than leaving "FineWood 0", and edits
            // reach the registered prefab with no reload.
            Plugin.Set(Section, "FineWood", 0);
            Assert.Equal("Stone 10, Copper 4", Recipe());
            Plugin.Set(Section, "Copper", 7);
            Assert.Equal("Stone 10, Copper 7", Recipe());
        }

        [Fact]
        public void ShownDomesFollowTheToggleAlwaysShowDomeTheRadiusAndTheStone()
        {
            using var world = new TestWorld();
            GameObject stone = TestWorld.Spawn(Stone, TestWorld.Ground(-10f, 0f));
            var use = stone.GetComponent<Interactable>();
            // The first use shows the dome and the second hides it again.
            use.Interact(TestWorld.Player, false, false);
            TestWorld.Run(2.5f);
            Assert.Single(Effect.Shields);
            use.Interact(TestWorld.Player, false, false);
            TestWorld.Run(0.6f);
            Assert.Empty(Effect.Shields);

            // With AlwaysShowDome on, the dome comes back within 0.1 s even though the stone's own
            // toggle is off.
            Plugin.Set("5 - Effects", "AlwaysShowDome", true);
            TestWorld.Run(0.1f);
            Assert.Single(Effect.Shields);
            // One radius change must reach the live dome, the hover text, the placed marker and
            // the prefab's marker, so stones placed later match too.
            Plugin.Set(Section, "Radius", 80f);
            TestWorld.Run(0.1f);
            Assert.Equal(80f, Assert.Single(Effect.Shields).Value.Radius);
            Assert.Contains("Shields 80 m", stone.GetComponent<Hoverable>().GetHoverText());
            Assert.Equal(80f, stone.GetComponentInChildren<CircleProjector>().m_radius);
            Assert.Equal(80f, ZNetScene.instance.GetPrefab(Stone).GetComponentInChildren<CircleProjector>(true).m_radius);

            ZNetScene.instance.Destroy(stone);
            TestWorld.Run(0.1f);
            Assert.Empty(Effect.Shields);
        }

        [Fact]
        public void AMeteorAimedInsideADomeBurstsOnItAndLandsPastItsEdgeSparingWhatItCovers()
        {
            using var world = new TestWorld();
            // With a 5 s fall, a 20 m bounce and the 60 m radius, a bounced impact must land at
            // least 60 + 20 = 80 m from the stone on the ground plane.
            Plugin.Set("1 - Meteors", "FallSeconds", 5f);
            Plugin.Set(Section, "BounceDistance", 20f);
            Vector3 centre = TestWorld.Spawn(Stone, TestWorld.Ground(5f, 5f)).transform.position;
            TestWorld.Command("meteorshow");
            // Captures only x and z of the new impact point that the log reports; the middle
            // number is matched but not kept.
            Match bounced = Regex.Match(world.Log, @"bounced by a dome to \((-?\d+), -?\d+, (-?\d+)\)");
            Assert.True(bounced.Success);
            var aim = new Vector3(float.Parse(bounced.Groups[1].Value), 0f, float.Parse(bounced.Groups[2].Value));
            // away is the unit direction from the stone to the impact. covered lies 57 m out that
            // way, 3 m inside the edge; open lies 3 m beyond the impact.
            Vector3 away = new Vector3(aim.x - centre.x, 0f, aim.z - centre.z).normalized;
            Vector3 covered = centre + away * 57f;
            Vector3 open = aim + away * 3f;
            Character spared = TestWorld.Spawn("Boar", TestWorld.Ground(covered.x, covered.z)).GetComponent<Character>();
            TestWorld.Spawn("Boar", TestWorld.Ground(open.x, open.z));
            // 9.5 s covers the 5 s fall with margin.
            TestWorld.Run(9.5f);

            string log = world.Log;
            // InRange fails both when the warning is missing (-1) and when it is logged after "The
            // dome held!".
            int warned = log.IndexOf("[hud] A meteor is coming down, but your dome will hold it.");
            Assert.InRange(warned, 0, log.IndexOf("[hud] The dome held!"));
            // The stone was never toggled on, so the single dome here is the one shown by the hit:
            // centred on the stone, 60 m, with LastHitTime set.
            ShieldDomeImageEffect.Dome flash = Assert.Single(Effect.Shields).Value;
            Assert.True(Flat(flash.Position, centre) < 0.01f && flash.Radius == 60f && flash.LastHitTime > 0f);
            // Takes the crater nearest the reported aim in case others exist; a small float
            // allowance is subtracted from the 80 m bound.
            ZDO crater = ZDOMan.instance.All().Where(zdo => zdo.GetPrefab() == CraterTests.Crater.GetStableHashCode())
                .OrderBy(zdo => Flat(zdo.GetPosition(), aim)).First();
            Assert.True(Flat(crater.GetPosition(), centre) >= 60f + 20f - 0.01f);
            // Exactly one kill, the open boar, while the covered boar and the player live.
            Assert.Matches(@"meteor \d+: 1 killed", log);
            Assert.False(spared.IsDead());
            Assert.False(TestWorld.Player.IsDead());
        }

        [Fact]
        public void AwayFromPlayersATargetNearADomeIsPushedClearAndTheUnloadedPassSparesWhatItCovers()
        {
            using var world = new TestWorld();
            Plugin.Set("1 - Meteors", "FallSeconds", 5f);
            // The admin peer sits at the origin, far from x = 700, so no player is near the
            // target; the request then arrives from that peer as an RPC.
            ZNetPeer admin = ValheimHost.JoinPeer(300003L, "admin", Vector3.zero);
            ZNet.instance.m_adminList.Add("admin");
            // Only ZDOs are made, no game objects: the stone at 700, a tree 55 m away inside the
            // dome and a tree 90 m away outside it.
            ZDO stone = CraterTests.Zdo(Stone, Land(700f, 0f));
            ZDO covered = CraterTests.Zdo("Beech1", Land(755f, 0f));
            ZDO open = CraterTests.Zdo("Beech1", Land(790f, 0f));
            // The aim at 761 is 61 m from the stone; the log must show the target moved to x =
            // 774, 74 m out, with no bounce.
            ZRoutedRpc.instance.Deliver(admin.m_uid, "EternalMeteor_Request", Land(761f, 0f), false);
            Assert.Matches(@"falls on \(774, \d+, 0\) in 5 s; meteorite", world.Log);
            Assert.DoesNotContain("bounced", world.Log);

            TestWorld.Run(6.5f);
            // The pass over unloaded ground removes exactly the outside tree, and the covered tree
            // and the stone remain.
            Assert.Contains(": 1 objects in unloaded ground destroyed", world.Log);
            Assert.Null(ZDOMan.instance.GetZDO(open.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(covered.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(stone.m_uid));
        }
    }
}
