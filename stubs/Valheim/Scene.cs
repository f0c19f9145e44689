// A plain stand-in for Valheim's ZNetView and ZNetScene: the link between a ZDO and the object that
// shows it, the prefabs by name and hash, and instances made for the ZDOs in the loaded zones.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Binds an object to its ZDO, and carries the object's remote calls to the ZDO's owner.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    /// <summary>While set, new views bind no ZDO: the object exists only on this machine.</summary>
    public static bool m_forceDisableInit;

    /// <summary>The ZDO the scene is making this instance for; null when the object is new.</summary>
    internal static ZDO s_initZDO;

    private readonly Dictionary<int, Action<long, ZPackage>> _functions = new Dictionary<int, Action<long, ZPackage>>();

    [NonSerialized]
    private ZDO m_zdo;

    private void Awake()
    {
        ZDO bound = s_initZDO;
        s_initZDO = null;
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }

        m_zdo = bound;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }

        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(m_zdo) == this)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    internal static string PrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public bool IsValid() => m_zdo != null && !m_zdo.Destroyed;

    public ZDO GetZDO() => m_zdo;

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => _functions[name.GetStableHashCode()] = (sender, package) => f(sender);

    public void Register<T>(string name, Action<long, T> f)
    {
        _functions[name.GetStableHashCode()] = (sender, package) => f(sender, ZRoutedRpc.Read<T>(package));
    }

    /// <summary>Runs on the ZDO's owner: here at once when this peer owns it, otherwise kept for the owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }

        long owner = m_zdo.GetOwner();
        if (owner == ZDOMan.GetSessionID() || owner == 0L)
        {
            HandleRPC(ZDOMan.GetSessionID(), method, ZRoutedRpc.Write(parameters));
        }
        else
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(owner, method, parameters);
        }
    }

    internal void HandleRPC(long sender, string method, byte[] arguments)
    {
        if (_functions.TryGetValue(method.GetStableHashCode(), out Action<long, ZPackage> function))
        {
            function(sender, new ZPackage(arguments));
        }
    }
}

/// <summary>The prefabs the world is made of, and the instances of the ZDOs near the players.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private readonly Dictionary<int, GameObject> _namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in VanillaContent.Prefabs)
        {
            AddPrefab(prefab);
        }

        GameEvents.RaiseSceneAwake(this);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    internal void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }

        _namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => _namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id))?.gameObject;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    /// <summary>Removes the object, and its ZDO when this peer owns it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null || ZoneSystem.instance == null)
        {
            return;
        }

        HashSet<Vector2i> loaded = ZoneSystem.instance.LoadedZones();
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value == null)
            {
                m_instances.Remove(pair.Key);
            }
            else if (pair.Key.IsOwner())
            {
                // The owner's object leads: its ZDO follows where it has moved.
                pair.Key.SetPosition(pair.Value.transform.position);
                pair.Key.SetRotation(pair.Value.transform.rotation);
            }
            else if (!loaded.Contains(ZoneSystem.GetZone(pair.Key.GetPosition())))
            {
                m_instances.Remove(pair.Key);
                pair.Value.ResetZDO();
                UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
        }

        foreach (Vector2i zone in loaded)
        {
            List<ZDO> sector = ZDOMan.instance.m_objectsBySector[ZDOMan.SectorOf(zone)];
            if (sector != null)
            {
                foreach (ZDO zdo in sector.ToArray())
                {
                    if (!m_instances.ContainsKey(zdo))
                    {
                        CreateObject(zdo);
                    }
                }
            }
        }
    }

    /// <summary>An instance for a ZDO with none; an unowned ZDO is taken up by this peer, which now simulates it.</summary>
    private void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null)
        {
            return;
        }

        if (!zdo.HasOwner())
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        ZNetView.s_initZDO = zdo;
        try
        {
            UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }
}
