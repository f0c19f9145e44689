// The stand-in's own host, in place of the game's start-up and world loading: the example and the tests
// start the game with Boot, load a world as a server, dedicated server or client, let peers join, and
// leave the world again.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("Tests")]
[assembly: InternalsVisibleTo("Example")]

internal enum WorldMode
{
    ListenServer,
    DedicatedServer,
    Client,
}

/// <summary>The points in the game's life that Jotunn hooks into.</summary>
internal static class GameEvents
{
    internal static event Action PrefabsLoaded;
    internal static event Action<ZNetScene> SceneAwake;
    internal static event Action<ObjectDB> DatabaseAwake;
    internal static event Action WorldLoaded;
    internal static event Action WorldUnloaded;

    internal static void RaisePrefabsLoaded() => PrefabsLoaded?.Invoke();

    internal static void RaiseSceneAwake(ZNetScene scene) => SceneAwake?.Invoke(scene);

    internal static void RaiseDatabaseAwake(ObjectDB db) => DatabaseAwake?.Invoke(db);

    internal static void RaiseWorldLoaded() => WorldLoaded?.Invoke();

    internal static void RaiseWorldUnloaded() => WorldUnloaded?.Invoke();
}

internal static class ValheimHost
{
    /// <summary>The server's session id, and the client's when this peer is one.</summary>
    internal const long ServerUID = 100001L;
    internal const long ClientUID = 200002L;

    private static bool s_booted;

    /// <summary>The game's start: its prefabs come to exist, once per process.</summary>
    internal static void Boot()
    {
        if (s_booted)
        {
            return;
        }

        s_booted = true;
        VanillaContent.Create();
        GameEvents.RaisePrefabsLoaded();
    }

    /// <summary>
    /// Loads a world in the game's order and runs its first frame, in which the game starts and the local
    /// player (but on a dedicated server) spawns on land at the origin.
    /// </summary>
    internal static void LoadWorld(WorldMode mode, long worldUid = 5550123L, int seed = 42, bool admin = false)
    {
        Boot();
        ZNet.m_world = new World { m_name = "Standin", m_uid = worldUid, m_seed = seed };
        ZNet net = Create<ZNet>("_ZNet");
        net.m_mode = mode;
        net.m_localAdmin = admin;
        new ZDOMan(mode == WorldMode.Client ? ClientUID : ServerUID);
        new ZRoutedRpc();
        if (mode == WorldMode.Client)
        {
            net.m_peers.Add(new ZNetPeer { m_uid = ServerUID, m_server = true, m_ready = true, m_playerName = "server", m_socket = new PeerSocket("server") });
        }

        Create<ZoneSystem>("_ZoneSystem");
        new WorldGenerator(ZNet.m_world);
        Create<ZNetScene>("_ZNetScene");
        Create<ObjectDB>("_ObjectDB");
        Create<Game>("_Game").m_spawnLocalPlayer = mode != WorldMode.DedicatedServer;
        Create<Minimap>("_Minimap");
        Create<MessageHud>("_MessageHud");
        Create<Console>("_Console");
        Create<GameCamera>("_GameCamera").gameObject.AddComponent<ShieldDomeImageEffect>();
        GameEvents.RaiseWorldLoaded();
        Engine.Frame(0.02f);
    }

    private static T Create<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    /// <summary>
    /// Leaves the world: the scene goes, and with it every object not kept across scenes; then a frame of
    /// the main menu runs, in which what outlives the world sees it gone.
    /// </summary>
    internal static void UnloadWorld()
    {
        GameEvents.RaiseWorldUnloaded();
        Engine.UnloadScene();
        Player.m_localPlayer = null;
        ZDOMan.Close();
        ZRoutedRpc.Close();
        WorldGenerator.Close();
        ZNet.m_world = null;
        Engine.Frame(0.02f);
    }

    /// <summary>A remote player joins the server; it is ready and standing at refPos.</summary>
    internal static ZNetPeer JoinPeer(long uid, string hostName, Vector3 refPos)
    {
        var peer = new ZNetPeer
        {
            m_uid = uid,
            m_socket = new PeerSocket(hostName),
            m_playerName = hostName,
            m_refPos = refPos,
            m_characterID = new ZDOID(uid, 1),
            m_ready = true,
        };
        ZNet.instance.m_peers.Add(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        return peer;
    }
}
