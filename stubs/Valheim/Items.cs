// A plain stand-in for Valheim's items: ItemDrop with its ItemData and SharedData, Inventory, ObjectDB,
// Recipe, CharacterDrop and DropTable. Items lie in the world as ItemDrop instances with their stack in
// the ZDO, and ObjectDB finds item prefabs and status effects by name hash.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>An item lying in the world, or the prefab of an item kind.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    /// <summary>
    /// Finds the item's prefab in ObjectDB (whose data it then shares) and reads its stack from the ZDO.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }

        ItemDrop prefab = m_itemData.m_dropPrefab != null ? m_itemData.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (prefab != null && prefab != this)
        {
            m_itemData.m_shared = prefab.m_itemData.m_shared;
        }

        if (m_nview != null && m_nview.IsValid())
        {
            m_itemData.m_stack = m_nview.GetZDO().GetInt("stack", m_itemData.m_stack);
        }
    }

    /// <summary>A new drop: its prefab from ObjectDB, unequipped, at full durability.</summary>
    public static void OnCreateNew(ItemDrop item, bool autoPickup)
    {
        if (item == null)
        {
            return;
        }

        ItemData data = item.m_itemData;
        if (ObjectDB.instance != null)
        {
            data.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.gameObject)) ?? data.m_dropPrefab;
        }

        data.m_equipped = false;
        data.m_durability = data.m_shared.m_maxDurability + data.m_shared.m_durabilityPerLevel * Mathf.Max(0, data.m_quality - 1);
    }

    /// <summary>The stack, between 1 and the most a stack holds, kept in the ZDO.</summary>
    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("stack", m_itemData.m_stack);
        }
    }

    /// <summary>Drops the amount as instances of the prefab near the point, one per full stack.</summary>
    internal static void Spawn(GameObject prefab, int amount, Vector3 point)
    {
        if (prefab == null)
        {
            return;
        }

        ItemDrop template = prefab.GetComponent<ItemDrop>();
        int most = template != null ? Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
        while (amount > 0)
        {
            int stack = Mathf.Min(amount, most);
            amount -= stack;
            Vector2 ring = Random.insideUnitCircle * 0.5f;
            GameObject instance = Instantiate(prefab, point + new Vector3(ring.x, 0.3f, ring.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ItemDrop drop = instance.GetComponent<ItemDrop>();
            if (drop != null)
            {
                OnCreateNew(drop, false);
                drop.SetStack(stack);
            }
        }
    }

    /// <summary>One item or stack: its own state, and the data it shares with every item of its kind.</summary>
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();

        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>A copy of the item's own state; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
        }

        /// <summary>What every item of a kind has in common.</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_movementModifier;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public Material m_armorMaterial;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            /// <summary>The pieces a build tool offers.</summary>
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>A grid of 8 × 4 slots holding items and stacks.</summary>
[Serializable]
public class Inventory
{
    private const int Width = 8;
    private const int Height = 4;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Raised whenever the contents change.</summary>
    public Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    /// <summary>Onto stacks of the same item up to the most a stack holds, the rest in the first free slot; false (and nothing moved) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item))
        {
            return false;
        }

        int most = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            room += SameKind(held, item) ? Mathf.Max(0, most - held.m_stack) : 0;
        }

        Vector2i? free = FreeSlot();
        if (room < item.m_stack && free == null)
        {
            return false;
        }

        foreach (ItemDrop.ItemData held in m_inventory)
        {
            int moved = SameKind(held, item) ? Mathf.Min(item.m_stack, Mathf.Max(0, most - held.m_stack)) : 0;
            held.m_stack += moved;
            item.m_stack -= moved;
        }

        if (item.m_stack > 0)
        {
            item.m_gridPos = free.Value;
            m_inventory.Add(item);
        }

        Changed();
        return true;
    }

    /// <summary>Into the given slot, or onto the stack of the same item there when all of it fits.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || m_inventory.Contains(item) || pos.x < 0 || pos.y < 0 || pos.x >= Width || pos.y >= Height)
        {
            return false;
        }

        ItemDrop.ItemData held = GetItemAt(pos.x, pos.y);
        if (held == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (SameKind(held, item) && held.m_stack + item.m_stack <= held.m_shared.m_maxStackSize)
        {
            held.m_stack += item.m_stack;
        }
        else
        {
            return false;
        }

        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }

        Changed();
        return true;
    }

    /// <summary>Takes the amount off the stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }

        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }

        Changed();
        return true;
    }

    public void Changed() => m_onChanged?.Invoke();

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }

        return null;
    }
}

/// <summary>The game's database: item prefabs, recipes, status effects and terrain operations.</summary>
public class ObjectDB : MonoBehaviour
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance { get; private set; }

    /// <summary>The vanilla items, the registers, then the hook that lets Jotunn add its own.</summary>
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in VanillaContent.Prefabs)
        {
            if (prefab != null && prefab.GetComponent<ItemDrop>() != null && !m_items.Contains(prefab))
            {
                m_items.Add(prefab);
            }
        }

        UpdateRegisters();
        GameEvents.RaiseDatabaseAwake(this);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Rebuilds the registers: items by name hash (each item's data learning its prefab), terrain operations by name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null)
            {
                continue;
            }

            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_dropPrefab = item;
            }
        }

        m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
        foreach (TerrainOp op in m_terrainOps)
        {
            if (op != null)
            {
                m_terrainOpsByHash[op.gameObject.name.GetStableHashCode()] = op;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.NameHash() == nameHash);

    /// <summary>The recipe that makes the item, by the item's name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.Find(recipe => recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}

/// <summary>How an item is made: where, at what station level, and from what.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    /// <summary>The character beside it, found in Awake.</summary>
    [NonSerialized]
    public Character m_character;

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>Rolls each drop by its chance (doubled per level above the first when it scales with level), with an amount in its range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null)
            {
                continue;
            }

            float chance = drop.m_chance * (drop.m_levelMultiplier ? Mathf.Pow(2f, Mathf.Max(0, level - 1)) : 1f);
            if (chance < 1f && Random.value >= chance)
            {
                continue;
            }

            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0)
            {
                drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }

        return drops;
    }

    /// <summary>Drops what the list holds beside the body.</summary>
    public void OnDeath()
    {
        Vector3 point = m_character != null ? m_character.GetCenterPoint() : transform.position;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            ItemDrop.Spawn(drop.Key, drop.Value, point);
        }
    }
}

/// <summary>A weighted table of drops, as rocks and trees have.</summary>
[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    /// <summary>With the table's chance, m_dropMin..m_dropMax picks by weight, each with a stack in its range.</summary>
    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        float total = 0f;
        foreach (DropData data in m_drops)
        {
            total += data.m_weight;
        }

        if (m_drops.Count == 0 || (m_dropChance < 1f && Random.value >= m_dropChance))
        {
            return drops;
        }

        int picks = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks; i++)
        {
            float roll = Random.Range(0f, total);
            DropData picked = m_drops[m_drops.Count - 1];
            foreach (DropData data in m_drops)
            {
                if (roll <= data.m_weight)
                {
                    picked = data;
                    break;
                }

                roll -= data.m_weight;
            }

            int stack = Random.Range(Mathf.Max(1, picked.m_stackMin), Mathf.Max(1, picked.m_stackMax) + 1);
            if (picked.m_item != null)
            {
                drops.Add(new KeyValuePair<GameObject, int>(picked.m_item, stack));
            }
        }

        return drops;
    }
}
