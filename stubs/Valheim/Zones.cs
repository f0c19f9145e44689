// A plain stand-in for Valheim's world: the generated land and sea, zones loaded around the players, the
// ground with the terrain operations applied to it, global keys, and the Game object.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Land round the origin, falling into the sea about 2 km out, with gentle hills.</summary>
public class WorldGenerator
{
    private readonly float _offset;

    internal WorldGenerator(World world)
    {
        _offset = world.m_seed % 1000;
        instance = this;
    }

    public static WorldGenerator instance { get; private set; }

    internal static void Close()
    {
        instance = null;
    }

    public float GetHeight(float wx, float wy)
    {
        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        return 30f + 40f * (1f - distance / 2000f) + 4f * Mathf.Sin(wx * 0.027f + _offset) * Mathf.Cos(wy * 0.024f + _offset);
    }
}

/// <summary>Zones of 64 m; those within two zones of a player are loaded.</summary>
public class ZoneSystem : MonoBehaviour
{
    private const float ZoneSize = 64f;
    private const int ActiveArea = 2;

    private readonly HashSet<string> _globalKeys = new HashSet<string>();
    private readonly List<Raise> _raises = new List<Raise>();

    public float m_waterLevel = 30f;

    public static ZoneSystem instance { get; private set; }

    private struct Raise
    {
        internal Vector3 Centre;
        internal float Radius;
        internal float Delta;
        internal float Power;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    public static SectorIndex SectorToIndex(int x, int y) => new SectorIndex(ZDOMan.SectorOf(new Vector2i(x, y)));

    /// <summary>The zones around the local player and around each remote peer.</summary>
    internal HashSet<Vector2i> LoadedZones()
    {
        var centres = new List<Vector3>();
        if (Player.m_localPlayer != null)
        {
            centres.Add(Player.m_localPlayer.transform.position);
        }

        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                centres.Add(peer.m_refPos);
            }
        }

        var zones = new HashSet<Vector2i>();
        foreach (Vector3 centre in centres)
        {
            Vector2i zone = GetZone(centre);
            for (int y = zone.y - ActiveArea; y <= zone.y + ActiveArea; y++)
            {
                for (int x = zone.x - ActiveArea; x <= zone.x + ActiveArea; x++)
                {
                    zones.Add(new Vector2i(x, y));
                }
            }
        }

        return zones;
    }

    public bool IsZoneLoaded(Vector3 point) => LoadedZones().Contains(GetZone(point));

    /// <summary>The ground under a point of a loaded zone, edits included; false elsewhere.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        if (!IsZoneLoaded(p) || WorldGenerator.instance == null)
        {
            height = 0f;
            return false;
        }

        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        foreach (Raise raise in _raises)
        {
            float distance = Mathf.Sqrt((p.x - raise.Centre.x) * (p.x - raise.Centre.x) + (p.z - raise.Centre.z) * (p.z - raise.Centre.z));
            if (distance < raise.Radius)
            {
                height += raise.Delta * Mathf.Pow(1f - distance / raise.Radius, raise.Power);
            }
        }

        return true;
    }

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float height) ? height : p.y;

    public bool GetGlobalKey(string name) => _globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => _globalKeys.Add(name.ToLowerInvariant());

    /// <summary>Raises or lowers the ground round a point, most at the centre and not at all at the rim.</summary>
    internal void ApplyTerrainOp(Vector3 centre, TerrainOp.Settings settings)
    {
        if (settings.m_raise && settings.m_raiseRadius > 0f)
        {
            _raises.Add(new Raise { Centre = centre, Radius = settings.m_raiseRadius, Delta = settings.m_raiseDelta, Power = settings.m_raisePower });
        }
    }
}

public class TerrainModifier
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
    }
}

/// <summary>A one-off edit of the ground: applied where the object is created, which then goes.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public bool m_smooth;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public float m_raisePower = 1f;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public bool m_paintHeightCheck;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        ZoneSystem.instance?.ApplyTerrainOp(transform.position, m_settings);
        Destroy(gameObject);
    }
}

/// <summary>The running game: world settings, and spawning the local player when it starts.</summary>
public class Game : MonoBehaviour
{
    public static float m_resourceRate = 1f;

    internal bool m_spawnLocalPlayer;

    public static Game instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_spawnLocalPlayer)
        {
            SpawnPlayer(new Vector3(0f, 0f, 0f));
        }
    }

    /// <summary>The local player, standing on the ground at the spawn point.</summary>
    private static void SpawnPlayer(Vector3 spawn)
    {
        spawn.y = WorldGenerator.instance.GetHeight(spawn.x, spawn.z);
        GameObject player = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity);
        player.GetComponent<ZNetView>().GetZDO().Set("playerName", "Viking");
        Player.m_localPlayer = player.GetComponent<Player>();
    }
}
