// A plain stand-in for Valheim's networking: ZDOs and their manager, packages, peers, ZNet with its
// shared clock, and routed RPCs. Everything runs in one process: messages to this peer are handled at
// once, messages to other peers are kept for the host and the tests to read.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Places each ZDO in a list per 64 m zone, using a sector index from SectorOf; SetPosition calls
/// back into ZDOMan to move the object when its zone changes, and portals get a second list by
/// sector. Ownership compares a ZDO's owner with the session id that ZDOMan keeps in a static
/// field, so a ZDOMan must be built before IsOwner, DestroyZDO or GetUID give useful answers.
/// Routed calls turn their arguments into bytes with ZPackage and find their handler by the stable
/// hash of the method name; Write and Read must handle the values in the same order.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every machine and in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int first = 5381;
            int second = first;
            for (int i = 0; i < str.Length; i += 2)
            {
                first = ((first << 5) + first) ^ str[i];
                if (i == str.Length - 1)
                {
                    break;
                }

                second = ((second << 5) + second) ^ str[i + 1];
            }

            return first + second * 1566083941;
        }
    }
}

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;

    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);

    public bool Equals(Vector2i other) => this == other;

    public override bool Equals(object other) => other is Vector2i v && this == v;

    public override int GetHashCode() => HashCode.Combine(x, y);

    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public static ZDOID None => default;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public bool Equals(ZDOID other) => this == other;

    public override bool Equals(object other) => other is ZDOID id && this == id;

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A binary message body, written and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
        : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int data) => _writer.Write(data);

    public void Write(uint data) => _writer.Write(data);

    public void Write(long data) => _writer.Write(data);

    public void Write(float data) => _writer.Write(data);

    public void Write(double data) => _writer.Write(data);

    public void Write(bool data) => _writer.Write(data);

    public void Write(string data) => _writer.Write(data ?? string.Empty);

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void Write(Vector3 v)
    {
        _writer.Write(v.x);
        _writer.Write(v.y);
        _writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        _writer.Write(q.x);
        _writer.Write(q.y);
        _writer.Write(q.z);
        _writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public int ReadInt() => _reader.ReadInt32();

    public uint ReadUInt() => _reader.ReadUInt32();

    public long ReadLong() => _reader.ReadInt64();

    public float ReadSingle() => _reader.ReadSingle();

    public double ReadDouble() => _reader.ReadDouble();

    public bool ReadBool() => _reader.ReadBoolean();

    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    public byte[] GetArray() => _stream.ToArray();
}

/// <summary>The sector index of a zone, as ZDOMan files its objects under.</summary>
public readonly struct SectorIndex : IEquatable<SectorIndex>
{
    internal SectorIndex(uint sector)
    {
        Sector = sector;
    }

    public uint Sector { get; }

    public bool Equals(SectorIndex other) => Sector == other.Sector;

    public override bool Equals(object other) => other is SectorIndex index && Equals(index);

    public override int GetHashCode() => (int)Sector;
}

/// <summary>One networked object's data: prefab, place, owner and typed values.</summary>
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private long _owner;

    internal ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        _position = position;
    }

    public ZDOID m_uid;

    public bool Persistent { get; set; }

    public bool Distant { get; set; }

    public ObjectType Type { get; set; }

    internal bool Destroyed { get; set; }

    public int GetPrefab() => _prefab;

    public void SetPrefab(int prefab) => _prefab = prefab;

    public Vector3 GetPosition() => _position;

    /// <summary>Moves the object, and so refiles it under the sector it now lies in.</summary>
    public void SetPosition(Vector3 position)
    {
        Vector3 old = _position;
        _position = position;
        ZDOMan.instance?.Moved(this, old);
    }

    public Quaternion GetRotation() => _rotation;

    public void SetRotation(Quaternion rotation) => _rotation = rotation;

    public void Set(int hash, string value) => _values[hash] = value;

    public void Set(int hash, int value) => _values[hash] = value;

    public void Set(int hash, long value) => _values[hash] = value;

    public void Set(int hash, float value) => _values[hash] = value;

    public void Set(int hash, bool value) => _values[hash] = value;

    public void Set(int hash, Vector3 value) => _values[hash] = value;

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);

    /// <summary>Bools are kept as they were set; the game also reads an int 1 as true.</summary>
    public bool GetBool(int hash, bool defaultValue = false) => _values.TryGetValue(hash, out object value) ? value is bool b ? b : value is int i && i != 0 : defaultValue;

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);

    public bool HasOwner() => _owner != 0L;

    public long GetOwner() => _owner;

    public void SetOwner(long uid) => _owner = uid;

    public bool IsOwner() => _owner != 0L && _owner == ZDOMan.GetSessionID();

    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>Every ZDO of the world, by id and by the 64 m zone (sector) it lies in.</summary>
public class ZDOMan
{
    /// <summary>Zones per side of the sector grid: ±256 zones of 64 m covers the whole world.</summary>
    private const int Width = 512;

    private const int SectorsPerSearch = 65536;

    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> _objectsById = new Dictionary<ZDOID, ZDO>();
    private uint _nextId;

    public static ZDOMan instance { get; private set; }

    public List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];

    public Dictionary<SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<SectorIndex, List<ZDO>>();

    internal ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    internal static void Close()
    {
        instance = null;
    }

    /// <summary>This peer's id, which owns what it creates.</summary>
    public static long GetSessionID() => s_sessionID;

    /// <summary>
    /// Unlike Valheim's ZDOMan, which returns -1 for a zone outside ±256 and keeps those objects in
    /// a separate outside-sector list, this stub does not check the range: an x outside the grid
    /// lands in a neighbouring row's sector, and a y outside it gives an index past the array.
    /// </summary>
    internal static uint SectorOf(Vector2i zone) => (uint)((zone.y + Width / 2) * Width + zone.x + Width / 2);

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++_nextId), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        _objectsById[zdo.m_uid] = zdo;
        File(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _objectsById.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Only the owner may destroy a ZDO; its instance goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner() || !_objectsById.Remove(zdo.m_uid))
        {
            return;
        }

        zdo.Destroyed = true;
        Unfile(zdo, zdo.GetPosition());
        ZNetView view = ZNetScene.instance?.FindInstance(zdo);
        if (view != null)
        {
            ZNetScene.instance.m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    /// <summary>
    /// Adds the ZDOs of that prefab, a share of the sectors per call, from where the last call stopped;
    /// true once every sector has been read.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(m_objectsBySector.Length, index + SectorsPerSearch);
        for (; index < end; index++)
        {
            List<ZDO> sector = m_objectsBySector[index];
            if (sector != null)
            {
                zdos.AddRange(sector.FindAll(zdo => zdo.GetPrefab() == hash));
            }
        }

        return index >= m_objectsBySector.Length;
    }

    internal IEnumerable<ZDO> All() => new List<ZDO>(_objectsById.Values);

    internal void Moved(ZDO zdo, Vector3 old)
    {
        if (!_objectsById.ContainsKey(zdo.m_uid) || ZoneSystem.GetZone(old) == ZoneSystem.GetZone(zdo.GetPosition()))
        {
            return;
        }

        Unfile(zdo, old);
        File(zdo);
    }

    private void File(ZDO zdo)
    {
        Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
        uint sector = SectorOf(zone);
        (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        if (IsPortal(zdo))
        {
            var index = new SectorIndex(sector);
            if (!m_portalObjects.TryGetValue(index, out List<ZDO> portals))
            {
                m_portalObjects[index] = portals = new List<ZDO>();
            }

            portals.Add(zdo);
        }
    }

    private void Unfile(ZDO zdo, Vector3 position)
    {
        uint sector = SectorOf(ZoneSystem.GetZone(position));
        m_objectsBySector[sector]?.Remove(zdo);
        if (m_portalObjects.TryGetValue(new SectorIndex(sector), out List<ZDO> portals))
        {
            portals.Remove(zdo);
        }
    }

    /// <summary>Portals are also listed on their own, as the game links them by that list.</summary>
    private static bool IsPortal(ZDO zdo)
    {
        GameObject prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
        return prefab != null && prefab.GetComponent<Teleport>() != null;
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>The connection to a remote peer: only its host name, which the admin list checks.</summary>
internal sealed class PeerSocket : ISocket
{
    private readonly string _hostName;

    internal PeerSocket(string hostName)
    {
        _hostName = hostName;
    }

    public string GetHostName() => _hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public ISocket m_socket;
    public string m_playerName;
    public bool m_server;
    internal bool m_ready;

    public bool IsReady() => m_ready;
}

public class World
{
    public string m_name;
    public long m_uid;
    public int m_seed;
}

/// <summary>The session: server, dedicated server or client, its peers, the admin list and the shared clock.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    public static World m_world;

    internal WorldMode m_mode;
    internal bool m_localAdmin;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal readonly List<string> m_adminList = new List<string>();

    /// <summary>Network time in seconds, the same for every peer.</summary>
    private double _netTime = 3600.0;

    public static long GetUID() => ZDOMan.GetSessionID();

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

    private void Update()
    {
        _netTime += Time.deltaTime;
    }

    public bool IsServer() => m_mode != WorldMode.Client;

    public bool IsDedicated() => m_mode == WorldMode.DedicatedServer;

    public double GetTimeSeconds() => _netTime;

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.Find(peer => peer.m_server);

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>The host always is; a client is when the server has it on its admin list.</summary>
    public bool LocalPlayerIsAdminOrHost() => IsServer() || m_localAdmin;
}

/// <summary>Named remote calls between peers, routed by the server.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    private readonly Dictionary<int, KeyValuePair<string, Action<long, ZPackage>>> _handlers = new Dictionary<int, KeyValuePair<string, Action<long, ZPackage>>>();
    private readonly Dictionary<long, List<Message>> _sent = new Dictionary<long, List<Message>>();

    public Action<long> m_onNewPeer;

    public static ZRoutedRpc instance { get; private set; }

    internal ZRoutedRpc()
    {
        instance = this;
    }

    internal static void Close()
    {
        instance = null;
    }

    /// <summary>A message kept for a remote peer.</summary>
    internal sealed class Message
    {
        internal long Sender;
        internal string Method;
        internal byte[] Arguments;

        /// <summary>A fresh reader over the arguments.</summary>
        internal ZPackage Read() => new ZPackage(Arguments);
    }

    public void Register(string name, Action<long> f) => Add(name, (sender, package) => f(sender));

    public void Register<T>(string name, Action<long, T> f) => Add(name, (sender, package) => f(sender, Read<T>(package)));

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        Add(name, (sender, package) => f(sender, Read<T>(package), Read<U>(package)));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        Add(name, (sender, package) => f(sender, Read<T>(package), Read<U>(package), Read<V>(package)));
    }

    private void Add(string name, Action<long, ZPackage> handler)
    {
        _handlers[name.GetStableHashCode()] = new KeyValuePair<string, Action<long, ZPackage>>(name, handler);
    }

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    /// <summary>Everybody gets it, this peer included; this peer handles its own at once; others' are kept.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        byte[] arguments = Write(parameters);
        long self = ZNet.GetUID();
        if (targetPeerID == Everybody)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Keep(peer.m_uid, self, methodName, arguments);
            }

            Handle(self, methodName, arguments);
        }
        else if (targetPeerID == self)
        {
            Handle(self, methodName, arguments);
        }
        else
        {
            Keep(targetPeerID, self, methodName, arguments);
        }
    }

    internal long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    /// <summary>A message that the given peer sent to this one.</summary>
    internal void Deliver(long sender, string methodName, params object[] parameters)
    {
        Handle(sender, methodName, Write(parameters));
    }

    internal IReadOnlyList<Message> SentTo(long peer) => _sent.TryGetValue(peer, out List<Message> messages) ? messages : new List<Message>();

    internal void AddPeer(ZNetPeer peer)
    {
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    private void Keep(long target, long sender, string method, byte[] arguments)
    {
        if (!_sent.TryGetValue(target, out List<Message> messages))
        {
            _sent[target] = messages = new List<Message>();
        }

        messages.Add(new Message { Sender = sender, Method = method, Arguments = arguments });
    }

    /// <summary>Each handler reads its own copy of the arguments.</summary>
    private void Handle(long sender, string method, byte[] arguments)
    {
        if (_handlers.TryGetValue(method.GetStableHashCode(), out KeyValuePair<string, Action<long, ZPackage>> handler))
        {
            handler.Value(sender, new ZPackage(arguments));
        }
    }

    internal static byte[] Write(object[] parameters)
    {
        var package = new ZPackage();
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int i: package.Write(i); break;
                case uint u: package.Write(u); break;
                case long l: package.Write(l); break;
                case float f: package.Write(f); break;
                case double d: package.Write(d); break;
                case bool b: package.Write(b); break;
                case string s: package.Write(s); break;
                case Vector3 v: package.Write(v); break;
                case Quaternion q: package.Write(q); break;
                case ZDOID id: package.Write(id); break;
                case ZPackage p: package.Write(p); break;
                case byte[] bytes: package.Write(bytes); break;
                default: throw new ArgumentException("a routed call cannot carry " + parameter?.GetType());
            }
        }

        return package.GetArray();
    }

    internal static T Read<T>(ZPackage package)
    {
        object value = typeof(T) == typeof(int) ? package.ReadInt()
            : typeof(T) == typeof(uint) ? package.ReadUInt()
            : typeof(T) == typeof(long) ? package.ReadLong()
            : typeof(T) == typeof(float) ? package.ReadSingle()
            : typeof(T) == typeof(double) ? package.ReadDouble()
            : typeof(T) == typeof(bool) ? package.ReadBool()
            : typeof(T) == typeof(string) ? package.ReadString()
            : typeof(T) == typeof(Vector3) ? package.ReadVector3()
            : typeof(T) == typeof(Quaternion) ? package.ReadQuaternion()
            : typeof(T) == typeof(ZDOID) ? package.ReadZDOID()
            : typeof(T) == typeof(ZPackage) ? package.ReadPackage()
            : typeof(T) == typeof(byte[]) ? (object)package.ReadByteArray()
            : throw new ArgumentException("a routed call cannot carry " + typeof(T));
        return (T)value;
    }
}
