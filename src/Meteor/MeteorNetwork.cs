/*
 * Carries meteor traffic between the server and the clients over routed RPCs. Register must run
 * once the routed RPC instance exists, since it hooks the three handlers and the new-peer
 * callback. The server announces meteors with Broadcast and sends site lists with SendSites,
 * including to each joining peer through OnNewPeer. Clients check that every such message came
 * from the server before starting a MeteorFlight or replacing the map pins. Request goes the other
 * way: a client asks, and the server launches only for admins.
 */
using System;
using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    internal static class MeteorNetwork
    {
        const string IncomingRpc = "EternalMeteor_Incoming";
        const string RequestRpc = "EternalMeteor_Request";
        const string SitesRpc = "EternalMeteor_Sites";

        internal static void Register()
        {
            // Without the routed RPC instance none of the handlers are hooked, so this peer
            // neither receives meteors nor answers requests.
            if (ZRoutedRpc.instance == null) { Log.Error("Meteor", "no routed RPC instance at game start: meteors will not reach other players"); return; }
            ZRoutedRpc.instance.Register<ZPackage>(IncomingRpc, OnIncoming);
            ZRoutedRpc.instance.Register<Vector3, bool>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(SitesRpc, OnSites);
            ZRoutedRpc.instance.m_onNewPeer += OnNewPeer;
            MeteorMapPins.Show(new System.Collections.Generic.List<Vector3>());   // clears the sites of an earlier world
        }

        // the server tells every client at the same moment, carrying when it was launched
        internal static void Broadcast(MeteorEvent meteor)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SitesRpc == null ? null : IncomingRpc, meteor.Write());
        }

        // the site list for one peer, with a version number ahead of it
        internal static void SendSites(long target, System.Collections.Generic.IReadOnlyList<EternalMeteor.Logic.Vec3> sites)
        {
            var pkg = new ZPackage();
            // A version of 1 goes ahead of the count, and OnSites drops any list whose first int
            // is not 1, so both ends must change together. For example, two sites are written as
            // 1, 2 and then the two vectors.
            pkg.Write(1);
            pkg.Write(sites.Count);
            foreach (EternalMeteor.Logic.Vec3 s in sites) pkg.Write(s.ToVector3());
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SitesRpc, pkg);
        }

        // from a command: the server checks that the sender is an admin
        internal static void Request(Vector3 target, bool devcommands)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, target, devcommands);
        }

        static void OnIncoming(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) { Log.Warning("Meteor", $"ignored a meteor announced by peer {sender}, which is not the server"); return; }
            MeteorEvent meteor;
            try { meteor = MeteorEvent.Read(pkg); }
            catch (Exception e) { Log.Error("Meteor", "could not read a meteor message: " + e.Message); return; }
            // A message that reads as null starts no flight.
            if (meteor != null) MeteorFlight.Begin(meteor);
        }

        static void OnRequest(long sender, Vector3 target, bool devcommands)
        {
            // Only the server acts, and only once the director exists; otherwise the request is
            // dropped without a log entry.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || MeteorDirector.Instance == null) return;
            if (!IsAdmin(sender)) { Log.Warning("Command", $"peer {sender} asked for a meteor but is not an admin"); return; }
            MeteorDirector.Instance.Launch(target, sender,
                devcommands ? "requested by an admin, devcommands" : "requested by an admin", devcommands);
        }

        static void OnSites(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) { Log.Warning("Map", $"ignored meteor sites sent by peer {sender}, which is not the server"); return; }
            var sites = new System.Collections.Generic.List<Vector3>();
            // If reading fails partway through, the return skips Show, so the pins from the
            // previous list stay as they were.
            try
            {
                int version = pkg.ReadInt();
                if (version != 1) { Log.Warning("Map", $"ignored a meteor site list of version {version}: client and server mod versions differ"); return; }
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++) sites.Add(pkg.ReadVector3());
            }
            catch (Exception e) { Log.Error("Map", "could not read the meteor sites: " + e.Message); return; }
            MeteorMapPins.Show(sites);
        }

        // a client that joins gets the sites the server knows
        static void OnNewPeer(long peer)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) MeteorSites.SendTo(peer);
        }

        static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            // On the server, only its own id counts as the server, so a message sent by any other
            // client is refused.
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();   // single-player: us talking to ourselves
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        static bool IsAdmin(long sender)
        {
            if (sender == ZNet.GetUID()) return true;   // single-player: there is no one else to command us
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // A peer counts as an admin when its socket's host name passes the game's admin check;
            // a peer that has no socket fails.
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }
    }
}
