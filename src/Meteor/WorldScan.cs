/*
 * Finds Zdos around a point by reading whole zone sectors, so objects in ground nobody has loaded
 * are included. Collect fills the shared s_found list, and each public method reads that list and
 * clears it before returning, so these calls must not nest. FindDomes turns protection stone Zdos
 * into domes. DestroyUnloaded removes persistent Zdos in the strike area that nobody simulates.
 * CreateCrater writes a new crater Zdo. HasMeteorSite looks for a crater or meteorite within 3
 * units.
 */
using System.Collections.Generic;
using EternalMeteor.Logic;
using EternalMeteor.Protection;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    // Searches of the world's Zdos around a point, whether loaded or not.
    internal static class WorldScan
    {
        static readonly List<ZDO> s_found = new List<ZDO>();
        static readonly List<ZDO> s_doomed = new List<ZDO>();

        internal static List<Dome> FindDomes(Vector3 point, float range)
        {
            var domes = new List<Dome>();
            int hash = ProtectionStone.PrefabHash;
            // Every dome found gets the configured radius, not a radius stored on the stone.
            float radius = ConfigManager.ProtectionRadius.Value;
            Collect(point, range);
            foreach (var zdo in s_found)
            {
                // Collect returns whole sectors, so the flat distance filter trims them to the
                // range.
                if (zdo.GetPrefab() == hash && FlatDistance(zdo.GetPosition(), point) <= range)
                {
                    domes.Add(new Dome(zdo.GetPosition().ToVec3(), radius));
                }
            }

            s_found.Clear();
            return domes;
        }

        // Destructibles in the landing zone that no player is simulating: without this
        // they would survive a meteor that landed where nobody had loaded that ground.
        internal static void DestroyUnloaded(MeteorEvent meteor, List<Dome> domes)
        {
            var impact = meteor.Landing.ToVec3();
            long self = ZDOMan.GetSessionID();

            // The extra unit only widens the sectors read; DestructionArea.Destroys makes the
            // exact test.
            Collect(meteor.Landing, meteor.Radius + 1f);
            foreach (var zdo in s_found)
            {
                // Non-persistent Zdos are skipped, as are those a live instance or a connected
                // owner simulates.
                if (!zdo.Persistent
                    || !DestructionArea.Destroys(impact, meteor.Radius, zdo.GetPosition().ToVec3(), domes)
                    || SimulatedByPlayer(zdo, self))
                {
                    continue;
                }

                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // With no live object the fate comes from the prefab, and player Zdos are skipped
                // whatever KillPlayers says.
                if (prefab == null || prefab.GetComponent<Player>() != null || Targets.FateOf(prefab) == Fate.Spare)
                {
                    continue;
                }

                s_doomed.Add(zdo);
            }

            s_found.Clear();
            foreach (var zdo in s_doomed)
            {
                // This session takes ownership of each Zdo before destroying it.
                zdo.SetOwner(self);
                ZDOMan.instance.DestroyZDO(zdo);
            }

            if (s_doomed.Count > 0)
            {
                Log.Info("Impact", "meteor " + meteor.Id + ": " + s_doomed.Count
                    + " objects in unloaded ground destroyed");
            }

            s_doomed.Clear();
        }

        internal static void CreateCrater(MeteorEvent meteor)
        {
            int hash = MeteorCrater.PrefabHash;
            var zdo = ZDOMan.instance.CreateNewZDO(meteor.Landing, hash);
            zdo.Persistent = true;
            zdo.Type = ZDO.ObjectType.Default;
            zdo.Distant = false;
            zdo.SetPrefab(hash);
            // The yaw is the seed modulo 360: a seed of 725 gives 5 degrees.
            zdo.SetRotation(Quaternion.Euler(0f, meteor.Seed % 360, 0f));
            zdo.Set(MeteorCrater.LootKey, meteor.Loot);
            // The landing time is stored in whole milliseconds: 12.3456 gives 12345.
            zdo.Set(MeteorCrater.BornKey, (long)(meteor.LandingTime * 1000d));
            // The crater is left with no owner.
            zdo.SetOwner(0L);
        }

        internal static bool HasMeteorSite(Vector3 point)
        {
            Collect(point, 3f);
            bool site = false;
            foreach (var zdo in s_found)
            {
                var prefab = zdo.GetPrefab();
                if ((prefab == MeteorCrater.PrefabHash || prefab == MeteoriteRock.PrefabHash)
                    && FlatDistance(zdo.GetPosition(), point) <= 3f)
                {
                    site = true;
                    break;
                }
            }

            s_found.Clear();
            return site;
        }

        static bool SimulatedByPlayer(ZDO zdo, long self)
        {
            // A Zdo with no owner counts as unsimulated.
            if (!zdo.HasOwner())
            {
                return false;
            }

            long owner = zdo.GetOwner();
            // When this session owns the Zdo, it counts as simulated only if a live instance
            // exists here; otherwise its owner must be a connected peer.
            return owner == self ? ZNetScene.instance.FindInstance(zdo) != null : ZNet.instance.GetPeer(owner) != null;
        }

        static void Collect(Vector3 point, float range)
        {
            s_found.Clear();
            // The square from point minus range to point plus range on X and Z sets the zones to
            // read.
            var min = ZoneSystem.GetZone(point - new Vector3(range, 0f, range));
            var max = ZoneSystem.GetZone(point + new Vector3(range, 0f, range));
            var seen = new HashSet<uint>();
            for (int y = min.y; y <= max.y; y++)
            {
                for (int x = min.x; x <= max.x; x++)
                {
                    var index = ZoneSystem.SectorToIndex(x, y);
                    // A sector index already read is skipped, so its Zdos are not added twice.
                    if (!seen.Add(index.Sector))
                    {
                        continue;
                    }

                    var sector = ZDOMan.instance.m_objectsBySector[index.Sector];
                    if (sector != null)
                    {
                        s_found.AddRange(sector);
                    }

                    // Portal objects come from m_portalObjects under the same index, so they are
                    // added as well.
                    if (ZDOMan.instance.m_portalObjects.TryGetValue(index, out var portals))
                    {
                        s_found.AddRange(portals);
                    }
                }
            }
        }

        /// <summary>
        /// Height is ignored, matching the flat range tests above.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
