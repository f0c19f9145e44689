/*
 * Builds the mod's prefabs. Register makes a crater TerrainOp template straight away, then waits
 * for the vanilla prefabs to make two networked prefabs. The first is an invisible crater marker.
 * The second is a scaled clone of the vanilla meteorite rock with its drops emptied. The
 * template's settings are rewritten from the crater config whenever radius or depth changes, and
 * again before each dig. AddTerrainOps puts the template into an ObjectDB so it can be found by
 * the hash of its name. DigCrater places a live copy at an impact point.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    internal static class MeteorPrefabs
    {
        internal static void Register()
        {
            // The template is built from a plain GameObject, so unlike the cloned rock it does not
            // wait for the vanilla prefabs.
            CreateCraterOp();
            // The handler unsubscribes itself when it runs, so the networked prefabs are created
            // once.
            PrefabManager.OnVanillaPrefabsAvailable += CreateNetworkedPrefabs;
            ConfigManager.CraterRadius.SettingChanged += (sender, args) => ApplyCraterSettings();
            ConfigManager.CraterDepth.SettingChanged += (sender, args) => ApplyCraterSettings();
        }

        internal static void AddTerrainOps(ObjectDB db)
        {
            // Before Register has run there is no template to add.
            if (s_craterOp == null)
            {
                return;
            }

            // The Contains check keeps repeated calls for the same database from adding the
            // template twice.
            if (!db.m_terrainOps.Contains(s_craterOp))
            {
                db.m_terrainOps.Add(s_craterOp);
            }

            // Indexer assignment overwrites any earlier entry under this hash instead of throwing.
            db.m_terrainOpsByHash[(CraterOpName).GetStableHashCode()] = s_craterOp;
        }

        internal static void DigCrater(Vector3 centre)
        {
            // A radius or depth of zero or less turns craters off.
            if (s_craterOp == null || ConfigManager.CraterRadius.Value <= 0f || ConfigManager.CraterDepth.Value <= 0f)
            {
                return;
            }

            ApplyCraterSettings();
            // The copy is made without a parent, so it is not under the inactive root, and its
            // TerrainOp runs at the impact point.
            Object.Instantiate(s_craterOp.gameObject, centre, Quaternion.identity);
        }

        const string MeteoriteBase = "MineRock_Meteorite";
        const string CraterOpName = "EternalMeteor_CraterOp";
        /// <summary>
        /// Multiplies the cloned rock's existing scale rather than setting it.
        /// </summary>
        const float MeteoriteScale = 0.9f;

        static GameObject s_inactiveRoot;
        static TerrainOp s_craterOp;

        static void CreateCraterOp()
        {
            s_inactiveRoot = new GameObject("EternalMeteor_Prefabs");
            s_inactiveRoot.SetActive(false);
            // Keeps the inactive root, and the template under it, alive across scene loads.
            Object.DontDestroyOnLoad(s_inactiveRoot);

            // Parented under an inactive root, so the template's TerrainOp never runs itself.
            var op = new GameObject(CraterOpName);
            op.transform.SetParent(s_inactiveRoot.transform, false);
            s_craterOp = op.AddComponent<TerrainOp>();
            ApplyCraterSettings();
        }

        static void ApplyCraterSettings()
        {
            if (s_craterOp == null)
            {
                return;
            }

            // The radius is at least 0.5. The depth is negated so it lowers the ground: a radius
            // of 6 and a depth of 3 give a raise delta of -3 and a paint radius of 10.
            float radius = Mathf.Max(0.5f, ConfigManager.CraterRadius.Value);
            var settings = s_craterOp.m_settings;
            settings.m_level = false;
            settings.m_smooth = false;
            settings.m_square = false;
            settings.m_raise = true;
            settings.m_raiseRadius = radius;
            settings.m_raiseDelta = -ConfigManager.CraterDepth.Value;
            settings.m_raisePower = 0.7f;
            settings.m_paintCleared = true;
            settings.m_paintType = TerrainModifier.PaintType.Dirt;
            settings.m_paintRadius = radius + 4f;
            settings.m_paintStrength = 1f;
            settings.m_paintExp = 0.4f;
            settings.m_paintHeightCheck = false;
        }

        static void CreateNetworkedPrefabs()
        {
            // Unsubscribing here makes the handler run once even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateNetworkedPrefabs;
            CreateCrater();
            CreateMeteorite();
        }

        static void CreateCrater()
        {
            var prefab = PrefabManager.Instance.CreateEmptyPrefab("EternalMeteor_Crater", true);
            // Removing the mesh, renderer and collider leaves a networked marker that is neither
            // seen nor collided with.
            Object.DestroyImmediate(prefab.GetComponent<Collider>());
            Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            prefab.AddComponent<MeteorCrater>();
            PrefabManager.Instance.AddPrefab(prefab);
        }

        static void CreateMeteorite()
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab("EternalMeteor_Meteorite", MeteoriteBase);
            // Without the vanilla rock the meteorite prefab is skipped rather than half-built.
            if (prefab == null)
            {
                Log.Error("Rock", MeteoriteBase + " not found: meteors leave no meteorite");
                return;
            }

            prefab.transform.localScale *= MeteoriteScale;

            var rock = prefab.GetComponent<MineRock>();
            if (rock != null)
            {
                rock.m_name = "$em_meteorite";
                // An empty table with a minimum and maximum of zero stops the vanilla rock drops
                // from the clone.
                rock.m_dropItems = new DropTable
                {
                    m_drops = new List<DropTable.DropData>(),
                    m_dropMin = 0,
                    m_dropMax = 0,
                };
            }

            prefab.AddComponent<MeteoriteRock>();
            PrefabManager.Instance.AddPrefab(prefab);
        }
    }
}
