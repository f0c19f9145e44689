// A plain stand-in for Valheim's pieces and world objects: Piece, PieceTable, CraftingStation, Smelter,
// WearNTear, EffectList, MineRock, PrivateArea, CircleProjector, the plain marker components, the
// Hoverable and Interactable interfaces, and Utils. Nothing is drawn: effects are only instantiated.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>What a build piece serves for, as tags.</summary>
[Flags]
public enum PieceUsages
{
    None = 0,
    Misc = 1,
    Defense = 2,
    Building = 4,
    Crafting = 8,
    Furniture = 16,
}

/// <summary>A build piece: its name, its tab, where it is built and what it costs.</summary>
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    /// <summary>The build menu tab, by name.</summary>
    public string m_category = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public PieceUsages m_usage;

    /// <summary>An item a piece or recipe needs, per level for recipes, and whether it comes back.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

/// <summary>The pieces a build tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A workbench, forge or the like, known by its name.</summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A smelter: ore goes in, and every m_secPerProduct one piece comes out as its product beside it.</summary>
public class Smelter : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_secPerProduct = 10f;

    private readonly Queue<string> _queue = new Queue<string>();
    private ZNetView _nview;
    private float _progress;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    /// <summary>The conversion whose input is the item of that prefab name, or null.</summary>
    public ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(conversion => conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == itemName);
    }

    /// <summary>Queues one ore; true when the smelter has a conversion for it.</summary>
    public bool AddOre(string name)
    {
        if (GetItemConversion(name) == null)
        {
            return false;
        }

        _queue.Enqueue(name);
        return true;
    }

    /// <summary>On the owner, turns the first queued ore into its product once m_secPerProduct has passed.</summary>
    private void Update()
    {
        if (_queue.Count == 0 || (_nview != null && (!_nview.IsValid() || !_nview.IsOwner())))
        {
            return;
        }

        _progress += Time.deltaTime;
        if (_progress < m_secPerProduct)
        {
            return;
        }

        _progress = 0f;
        ItemConversion conversion = GetItemConversion(_queue.Dequeue());
        if (conversion != null && conversion.m_to != null)
        {
            ItemDrop.Spawn(conversion.m_to.gameObject, 1, transform.position + transform.forward + Vector3.up);
        }
    }
}

/// <summary>A build piece's wear: here only its destruction, which may give back the resources.</summary>
public class WearNTear : MonoBehaviour
{
    public bool m_autoCreateFragments = true;
    public EffectList m_destroyedEffect = new EffectList();

    private bool _destroyed;

    /// <summary>
    /// Drops the piece's recoverable resources (unless blocked), plays the destroyed effect and removes
    /// the piece.
    /// </summary>
    public void Destroy(HitData hit = null, bool blockDrop = false)
    {
        if (_destroyed)
        {
            return;
        }

        _destroyed = true;
        Piece piece = GetComponent<Piece>();
        if (!blockDrop && piece != null)
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement != null && requirement.m_recover && requirement.m_resItem != null)
                {
                    ItemDrop.Spawn(requirement.m_resItem.gameObject, requirement.m_amount, transform.position + Vector3.up);
                }
            }
        }

        m_destroyedEffect?.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>Effect prefabs to instantiate together, placed, attached or scaled as each entry says.</summary>
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_scale;
    }

    /// <summary>An instance of each enabled prefab at the point (under the parent when attached), returned.</summary>
    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs ?? new EffectData[0])
        {
            if (data == null || !data.m_enabled || data.m_prefab == null)
            {
                continue;
            }

            GameObject instance = UnityEngine.Object.Instantiate(data.m_prefab, pos, rot);
            if (data.m_scale)
            {
                instance.transform.localScale = instance.transform.localScale * scale;
            }

            if (data.m_attach && parent != null)
            {
                instance.transform.SetParent(parent, true);
                if (data.m_inheritParentRotation)
                {
                    instance.transform.rotation = parent.rotation;
                }
            }

            created.Add(instance);
        }

        return created.ToArray();
    }
}

/// <summary>A rock mined for its drops: its health lives in its ZDO, and only good enough tools hurt it.</summary>
public class MineRock : MonoBehaviour
{
    private const string HealthKey = "Health0";

    public string m_name = "";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    /// <summary>Raised on every hit that does damage, after the health has dropped.</summary>
    public Action m_onHit;

    private ZNetView m_nview;
    private bool _broken;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// A hit from a tool of the rock's tier or above takes its total damage off the health; at zero the
    /// drop table's items fall and the rock goes.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (hit == null || _broken || hit.m_toolTier < m_minToolTier || m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(HealthKey, m_health) - hit.GetTotalDamage();
        zdo.Set(HealthKey, health);
        m_onHit?.Invoke();
        if (health > 0f)
        {
            return;
        }

        _broken = true;
        foreach (KeyValuePair<GameObject, int> drop in m_dropItems?.GetDropList() ?? new List<KeyValuePair<GameObject, int>>())
        {
            ItemDrop.Spawn(drop.Key, drop.Value, transform.position + Vector3.up);
        }

        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A large rock of many parts; here only a marker.</summary>
public class MineRock5 : MonoBehaviour
{
}

/// <summary>A ward's protected area; only its name and radius are held.</summary>
public class PrivateArea : MonoBehaviour
{
    public string m_name = "";
    public float m_radius = 10f;
}

/// <summary>A ring of segments around a point; only its settings are held.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
}

// The markers: trees and logs, breakables, pickables, graves, boss altars and stones, landmark stones,
// traders, lore stones and portals, known only by their component.
public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}

public class OfferingBowl : MonoBehaviour
{
}

public class BossStone : MonoBehaviour
{
}

public class Vegvisir : MonoBehaviour
{
}

public class Trader : MonoBehaviour
{
}

public class RuneStone : MonoBehaviour
{
}

public class Teleport : MonoBehaviour
{
}

/// <summary>Something that shows text when the player looks at it.</summary>
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

/// <summary>Something the player can use.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>The game's small helpers.</summary>
public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst,
    }

    /// <summary>The first descendant of that name (the parent itself not included), or null.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var open = new List<Transform> { aParent };
        while (open.Count > 0)
        {
            Transform at = open[0];
            open.RemoveAt(0);
            if (at.name == aName && at != aParent)
            {
                return at;
            }

            int place = searchType == IterativeSearchType.DepthFirst ? 0 : open.Count;
            foreach (Transform child in at)
            {
                open.Insert(place++, child);
            }
        }

        return null;
    }

    /// <summary>The object's name without the "(Clone)" that instantiating adds.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        while (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        }

        return name;
    }
}
