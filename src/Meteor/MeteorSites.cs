/*
 * Keeps the positions shown as meteor map pins and sends them out. After Reset, Update first
 * searches the world's Zdos for both prefab types, one prefab per call, and does nothing else
 * until that search is done. After that it handles any resend request. Every three seconds it also
 * checks for sites where WorldScan no longer finds a crater or meteorite. A broadcast goes out
 * only when the search finishes, a resend is asked for, Check or Add reports a change, or a new
 * peer asks by SendTo.
 */
using System;
using System.Collections.Generic;
using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    // The meteor sites shown as map pins: found in the world once, added as meteors land,
    // dropped once neither crater nor meteorite remains, and sent to the clients.
    internal static class MeteorSites
    {
        internal static void Reset()
        {
            s_sites.Clear();
            s_found.Clear();
            s_searched = 0;
            s_index = 0;
            s_nextCheck = 0.0;
            s_resend = false;
        }

        internal static void Resend()
        {
            s_resend = true;
        }

        internal static void Update(double now)
        {
            // Until both prefab searches finish, neither resends nor checks run.
            if (s_searched < s_prefabs.Length)
            {
                Search();
                return;
            }

            if (s_resend)
            {
                s_resend = false;
                Broadcast("the MapPins setting changed");
            }

            if (now < s_nextCheck)
            {
                return;
            }

            s_nextCheck = now + CheckSeconds;
            // The test looks within 3 units of each stored position; a broadcast follows only when
            // Check returns true.
            if (s_sites.Check(point => WorldScan.HasMeteorSite(point.ToVector3())))
            {
                Broadcast("a meteorite was mined");
            }
        }

        internal static void Landed(Vector3 landing)
        {
            // A broadcast follows only when Add returns true.
            if (s_sites.Add(landing.ToVec3()))
            {
                Broadcast("a meteor landed");
            }
        }

        internal static void SendTo(long peer)
        {
            MeteorNetwork.SendSites(peer, Shown());
        }

        // One type per pass: a prefab with many Zdos must not stall the frame.
        static void Search()
        {
            // The iterative call returns false while it still has Zdos to gather; s_index carries
            // its place between frames, so it must restart at zero for the next prefab.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(s_prefabs[s_searched], s_found, ref s_index))
            {
                return;
            }

            s_searched++;
            s_index = 0;
            if (s_searched < s_prefabs.Length)
            {
                return;
            }

            // Positions are added only after both prefab searches finish, so the world search ends
            // in a single broadcast.
            foreach (var zdo in s_found)
            {
                s_sites.Add(zdo.GetPosition().ToVec3());
            }

            s_found.Clear();
            Broadcast("found in the world");
        }

        static void Broadcast(string reason)
        {
            var sites = Shown();
            Log.Info("Map", "meteor sites on the map: " + sites.Count + " (" + reason + ")");
            // Broadcasts pass peer 0, while SendTo passes the peer it is given.
            MeteorNetwork.SendSites(0L, sites);
        }

        static IReadOnlyList<Vec3> Shown()
        {
            // With MapPins off an empty list is sent, but the stored positions are kept.
            return ConfigManager.MapPins.Value ? s_sites.Positions : Array.Empty<Vec3>();
        }

        static readonly MapSites s_sites = new MapSites();
        static readonly List<ZDO> s_found = new List<ZDO>();
        static readonly string[] s_prefabs = { "EternalMeteor_Crater", "EternalMeteor_Meteorite" };

        const double CheckSeconds = 3.0;

        static int s_searched;
        static int s_index;
        static double s_nextCheck;
        static bool s_resend;
    }
}
