// A plain stand-in for Valheim's characters: Character, Humanoid, Player, VisEquipment, Attack, SEMan,
// StatusEffect, HitData and Skills. Health, damage and death, equipment and set effects, ammunition and
// weapon loading, and status effects with their hooks; nothing is animated or drawn.
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>A living thing of the world: health, level, damage, status effects and death.</summary>
public class Character : MonoBehaviour
{
    /// <summary>A hit of at least this share of the maximum health (times its stagger multiplier) staggers.</summary>
    private const float StaggerShare = 0.4f;
    private const float StaggerSeconds = 1f;

    public string m_name = "";
    /// <summary>The maximum health at level 1.</summary>
    public float m_health = 10f;
    public bool m_boss;
    public int m_level = 1;
    public HitData.DamageModifiers m_damageModifiers;

    /// <summary>The last hit taken, kept for what happens at death.</summary>
    [NonSerialized]
    public HitData m_lastHit;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    private float _health;
    private bool _dead;
    private float _staggerUntil = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        _health = GetMaxHealth();
    }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    public float GetHealth() => _health;

    /// <summary>Sets the health, at most the maximum; at zero the character dies.</summary>
    public void SetHealth(float health)
    {
        if (_dead)
        {
            return;
        }

        _health = Mathf.Min(health, GetMaxHealth());
        if (_health <= 0f)
        {
            Die();
        }
    }

    /// <summary>A creature's health grows with its level; a player's does not.</summary>
    public float GetMaxHealth() => IsPlayer() ? m_health : m_health * Mathf.Max(1, m_level);

    public bool IsBoss() => m_boss;

    public bool IsDead() => _dead;

    public virtual bool IsPlayer() => false;

    public int GetLevel() => m_level;

    /// <summary>A new level, with the health of that level.</summary>
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        _health = GetMaxHealth();
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public SEMan GetSEMan() => m_seman;

    public bool IsStaggering() => Time.time < _staggerUntil;

    /// <summary>The character's own modifiers, its armour's, then what its status effects make of them.</summary>
    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers modifiers = m_damageModifiers;
        ApplyArmorDamageMods(ref modifiers);
        m_seman?.ModifyDamageMods(ref modifiers);
        return modifiers;
    }

    protected virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    /// <summary>
    /// A hit: the status effects see it first, then the damage modifiers apply to its damage types, the
    /// health drops by what is left, and the hit's status effect is added with its attacker.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (_dead || hit == null)
        {
            return;
        }

        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        hit.m_damage.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier significant);
        if (hit.m_staggerMultiplier > 0f && hit.GetTotalDamage() * hit.m_staggerMultiplier >= GetMaxHealth() * StaggerShare)
        {
            _staggerUntil = Time.time + StaggerSeconds;
        }

        ApplyDamage(hit, true, true, significant);
        if (hit.m_statusEffectHash != 0 && !_dead)
        {
            StatusEffect effect = m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
            effect?.SetAttacker(attacker);
        }
    }

    /// <summary>The hit's damage straight onto the health; nothing shows and no effect plays.</summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (_dead || hit == null)
        {
            return;
        }

        m_lastHit = hit;
        _health -= hit.GetTotalDamage();
        if (_health <= 0f)
        {
            Die();
        }
    }

    /// <summary>The character's ZDO id, which a hit keeps for its attacker.</summary>
    internal ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>Once: the drops fall, and the body goes, except a local player's, which stays dead.</summary>
    private void Die()
    {
        if (_dead)
        {
            return;
        }

        _dead = true;
        _health = 0f;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }

        if (ReferenceEquals(this, Player.m_localPlayer))
        {
            // What the player sees in place of the game's death screen.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "You died");
            return;
        }

        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A character with an inventory, equipment and attacks.</summary>
public class Humanoid : Character
{
    private const int RightSlot = 0;
    private const int LeftSlot = 1;
    private const int HelmetSlot = 2;
    private const int ChestSlot = 3;
    private const int LegsSlot = 4;

    /// <summary>The bone each slot's "attach" model goes under; chest and legs go under the character itself.</summary>
    private static readonly string[] s_slotBones = { "RightHand", "LeftHand", "Head", null, null };

    protected Inventory m_inventory = new Inventory();
    private readonly ItemDrop.ItemData[] _slots = new ItemDrop.ItemData[5];
    private readonly List<GameObject>[] _models = { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
    private int _setEffectHash;

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Puts the item in its slot (weapons, tools and torches in the right hand, bows and shields in the
    /// left; two-handed ones free the other hand), shows it and updates the set effect.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        int slot = item != null ? SlotOf(item.m_shared.m_itemType) : -1;
        if (slot < 0)
        {
            return false;
        }

        if (IsTwoHanded(item) || (slot == RightSlot && IsTwoHanded(_slots[LeftSlot])) || (slot == LeftSlot && IsTwoHanded(_slots[RightSlot])))
        {
            UnequipItem(_slots[RightSlot]);
            UnequipItem(_slots[LeftSlot]);
        }

        UnequipItem(_slots[slot]);
        _slots[slot] = item;
        item.m_equipped = true;
        Show(slot, item);
        UpdateSetEffect();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        int slot = item != null ? Array.IndexOf(_slots, item) : -1;
        if (slot < 0)
        {
            return;
        }

        _slots[slot] = null;
        item.m_equipped = false;
        Show(slot, null);
        UpdateSetEffect();
    }

    /// <summary>An attack with the current weapon; a weapon that must be reloaded fires only when loaded.</summary>
    public bool StartAttack(Character target = null, bool secondaryAttack = false)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead())
        {
            return false;
        }

        Attack attack = weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.Clone() : new Attack();
        if (attack.m_requiresReload && this is Player player && !player.IsWeaponLoaded())
        {
            return false;
        }

        attack.m_character = this;
        attack.m_weapon = weapon;
        attack.OnAttackTrigger();
        return true;
    }

    protected ItemDrop.ItemData GetCurrentWeapon()
    {
        ItemDrop.ItemData left = _slots[LeftSlot];
        bool bow = left != null && left.m_shared.m_itemType is ItemType.Bow or ItemType.TwoHandedWeaponLeft;
        return _slots[RightSlot] ?? (bow ? left : null);
    }

    protected ItemDrop.ItemData[] GetEquippedItems() => Array.FindAll(_slots, item => item != null);

    protected override void ApplyArmorDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            modifiers.Apply(item.m_shared.m_damageModifiers);
        }
    }

    private static int SlotOf(ItemType type) => type switch
    {
        ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Attach_Atgeir or ItemType.Torch or ItemType.Tool => RightSlot,
        ItemType.Bow or ItemType.TwoHandedWeaponLeft or ItemType.Shield => LeftSlot,
        ItemType.Helmet => HelmetSlot,
        ItemType.Chest => ChestSlot,
        ItemType.Legs => LegsSlot,
        _ => -1,
    };

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_itemType is ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Attach_Atgeir;
    }

    /// <summary>
    /// The slot's item hash on the VisEquipment, and its models: the prefab's "attach" child under the
    /// slot's bone, and its "attach_&lt;Bone&gt;" children under the bones of those names, switched on.
    /// </summary>
    private void Show(int slot, ItemDrop.ItemData item)
    {
        foreach (GameObject model in _models[slot])
        {
            if (model != null)
            {
                Destroy(model);
            }
        }

        _models[slot].Clear();
        GameObject prefab = item?.m_dropPrefab;
        int hash = prefab != null ? Utils.GetPrefabName(prefab).GetStableHashCode() : 0;
        VisEquipment visual = GetComponent<VisEquipment>();
        if (visual != null)
        {
            switch (slot)
            {
                case RightSlot: visual.m_currentRightItemHash = hash; break;
                case LeftSlot: visual.m_currentLeftItemHash = hash; break;
                case HelmetSlot: visual.m_currentHelmetItemHash = hash; break;
                case ChestSlot: visual.m_currentChestItemHash = hash; break;
                default: visual.m_currentLegItemHash = hash; break;
            }
        }

        if (prefab == null)
        {
            return;
        }

        foreach (Transform child in prefab.transform)
        {
            string bone = child.name == "attach" ? s_slotBones[slot]
                : child.name.StartsWith("attach_") && slot >= ChestSlot ? child.name.Substring("attach_".Length) : "";
            if (bone == "")
            {
                continue;
            }

            Transform parent = bone != null ? Utils.FindChild(transform, bone) ?? transform : transform;
            GameObject model = Instantiate(child.gameObject, parent, false);
            model.SetActive(true);
            _models[slot].Add(model);
        }
    }

    /// <summary>The set effect of the first set with enough pieces worn; the old one goes when it no longer holds.</summary>
    private void UpdateSetEffect()
    {
        if (m_seman == null)
        {
            return;
        }

        StatusEffect wanted = null;
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (wanted != null || string.IsNullOrEmpty(shared.m_setName) || shared.m_setStatusEffect == null)
            {
                continue;
            }

            int worn = 0;
            foreach (ItemDrop.ItemData other in GetEquippedItems())
            {
                worn += other.m_shared.m_setName == shared.m_setName ? 1 : 0;
            }

            wanted = worn >= shared.m_setSize ? shared.m_setStatusEffect : null;
        }

        int hash = wanted != null ? wanted.NameHash() : 0;
        if (_setEffectHash != 0 && _setEffectHash != hash)
        {
            m_seman.RemoveStatusEffect(_setEffectHash);
        }

        if (hash != 0 && !m_seman.HaveStatusEffect(hash))
        {
            m_seman.AddStatusEffect(hash);
        }

        _setEffectHash = hash;
    }
}

/// <summary>A player: custom data, messages, the loaded state of a weapon and what status effects make of its stats.</summary>
public class Player : Humanoid
{
    private const float ReloadSeconds = 1f;

    /// <summary>The local player's custom data as its profile keeps it between worlds.</summary>
    private static readonly Dictionary<string, string> s_profileData = new Dictionary<string, string>();

    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;

    private ItemDrop.ItemData _loadedWeapon;
    private ItemDrop.ItemData _reloading;
    private float _reloadDone;
    private bool _profileLoaded;

    /// <summary>A player spawned here (its ZDO owned here) is this peer's own, and takes the profile's custom data.</summary>
    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsOwner())
        {
            _profileLoaded = true;
            foreach (KeyValuePair<string, string> pair in s_profileData)
            {
                m_customData[pair.Key] = pair.Value;
            }
        }
    }

    public override bool IsPlayer() => true;

    /// <summary>The name the player's ZDO carries, or the character's name.</summary>
    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_name) : m_name;
    }

    /// <summary>Shown on the hud, for the local player only.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (ReferenceEquals(this, m_localPlayer) && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        _loadedWeapon = weapon;
    }

    public bool IsWeaponLoaded() => _loadedWeapon != null && _loadedWeapon == GetCurrentWeapon();

    public void ResetLoadedWeapon()
    {
        _loadedWeapon = null;
    }

    /// <summary>Starts reloading the current weapon; it is loaded a moment later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        _reloading = GetCurrentWeapon();
        _reloadDone = Time.time + ReloadSeconds;
    }

    /// <summary>The armour of what is worn (with its quality), then what the status effects make of it.</summary>
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            armor += item.m_shared.m_armor + item.m_shared.m_armorPerLevel * Mathf.Max(0, item.m_quality - 1);
        }

        m_seman?.ModifyArmorMods(ref armor);
        return armor;
    }

    public float GetStaminaRegenMultiplier()
    {
        float multiplier = 1f;
        m_seman?.ModifyStaminaRegen(ref multiplier);
        return multiplier;
    }

    public float GetHealthRegenMultiplier()
    {
        float multiplier = 1f;
        m_seman?.ModifyHealthRegen(ref multiplier);
        return multiplier;
    }

    public float GetRunStaminaDrain()
    {
        float drain = m_runStaminaDrain;
        m_seman?.ModifyRunStaminaDrain(m_runStaminaDrain, ref drain, transform.forward);
        return drain;
    }

    public float GetJumpStaminaUsage()
    {
        float usage = m_jumpStaminaUsage;
        m_seman?.ModifyJumpStaminaUsage(m_jumpStaminaUsage, ref usage);
        return usage;
    }

    /// <summary>Status effects, then the weapon: a weapon that needs reloading and is not loaded gets reloaded.</summary>
    protected override void Update()
    {
        base.Update();
        if (IsDead())
        {
            return;
        }

        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (_reloading != null)
        {
            if (_reloading != weapon)
            {
                _reloading = null;
            }
            else if (Time.time >= _reloadDone)
            {
                _reloading = null;
                SetWeaponLoaded(weapon);
            }
        }
        else if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded())
        {
            QueueReloadAction();
        }
    }

    /// <summary>This peer's own player's custom data goes back into the profile when it leaves the world.</summary>
    private void OnDestroy()
    {
        if (_profileLoaded)
        {
            s_profileData.Clear();
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                s_profileData[pair.Key] = pair.Value;
            }
        }
    }
}

/// <summary>What a character shows in its hands and on its body, by the name hash of each item's prefab.</summary>
public class VisEquipment : MonoBehaviour
{
    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
}

/// <summary>A weapon's attack: the settings on the item, and one use of it with its ammunition.</summary>
[Serializable]
public class Attack
{
    public string m_drawAnimationState = "";
    public bool m_requiresReload;

    [NonSerialized]
    public Humanoid m_character;
    [NonSerialized]
    public ItemDrop.ItemData m_weapon;
    [NonSerialized]
    public ItemDrop.ItemData m_lastUsedAmmo;

    internal Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// The moment the attack goes off: a weapon with an ammo type takes one of it from the inventory (none
    /// there: nothing is fired), and a weapon that needs reloading is unloaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        m_lastUsedAmmo = null;
        if (m_character == null || m_weapon == null)
        {
            return;
        }

        string ammoType = m_weapon.m_shared.m_ammoType;
        if (!string.IsNullOrEmpty(ammoType))
        {
            Inventory inventory = m_character.GetInventory();
            ItemDrop.ItemData ammo = inventory.GetAllItems().Find(item => item.m_shared.m_ammoType == ammoType
                && item.m_shared.m_itemType is ItemType.Ammo or ItemType.AmmoNonEquipable);
            if (ammo == null)
            {
                return;
            }

            inventory.RemoveItem(ammo, 1);
            m_lastUsedAmmo = ammo;
        }

        if (m_requiresReload && m_character is Player player)
        {
            player.ResetLoadedWeapon();
        }
    }
}

/// <summary>A character's status effects: added by name hash from ObjectDB, updated, and asked to modify its stats.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    internal SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>A copy of ObjectDB's effect, set up on the character; an effect already there is returned instead.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = Find(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }

            return existing;
        }

        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null)
        {
            return null;
        }

        StatusEffect effect = UnityEngine.Object.Instantiate(template);
        effect.name = template.name;
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        return effect;
    }

    public bool HaveStatusEffect(int nameHash) => Find(nameHash) != null;

    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect effect = Find(nameHash);
        if (effect == null)
        {
            return false;
        }

        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Advances each effect, and removes it when it is done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                effect.Stop();
                m_statusEffects.Remove(effect);
            }
        }
    }

    public void ModifyArmorMods(ref float armor)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyArmorMods(ref armor);
        }
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStaminaRegen(ref staminaRegen);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        }
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyDamageMods(ref modifiers);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.OnDamaged(hit, attacker);
        }
    }

    private StatusEffect Find(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);
}

/// <summary>A status effect: its time, its start effects on the character, and hooks that do nothing unless overridden.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    /// <summary>How long it lasts; 0 is for ever.</summary>
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    private GameObject[] _startEffectInstances;

    public int NameHash() => name.GetStableHashCode();

    /// <summary>Starts on the character, with its start effects attached to it.</summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (m_startEffects != null && character != null)
        {
            _startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
        }
    }

    public virtual void SetAttacker(Character attacker)
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual string GetTooltipString() => m_tooltip;

    public virtual void ModifyArmorMods(ref float armor)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
    }

    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    /// <summary>Removes the start effects when the effect ends.</summary>
    internal void Stop()
    {
        foreach (GameObject instance in _startEffectInstances ?? new GameObject[0])
        {
            if (instance != null)
            {
                Destroy(instance);
            }
        }

        _startEffectInstances = null;
    }

    /// <summary>A time as "45" or "1:30" (with minutes from a minute on, or always when asked), "45s" or "1m:30s" with the suffix.</summary>
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f)
        {
            return "";
        }

        int total = Mathf.CeilToInt(time);
        int minutes = total / 60;
        int seconds = total % 60;
        if (minutes > 0 || alwaysShowMinutes)
        {
            return sufix
                ? minutes.ToString(CultureInfo.InvariantCulture) + "m:" + seconds.ToString("00", CultureInfo.InvariantCulture) + "s"
                : minutes.ToString(CultureInfo.InvariantCulture) + ":" + seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        return seconds.ToString(CultureInfo.InvariantCulture) + (sufix ? "s" : "");
    }
}

/// <summary>A hit: its damage by type, where and how it lands, and who dealt it.</summary>
public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    public bool m_blockable;
    public bool m_dodgeable;

    /// <summary>The damage types, Blunt (1) to Spirit (512), one flag each.</summary>
    private const int TypeCount = 10;

    private ZDOID m_attacker = ZDOID.None;

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
    }

    /// <summary>Keeps the attacker's ZDO id, as the game does.</summary>
    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The attacker found again through its ZDO id, or null when it is gone.</summary>
    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || ZNetScene.instance == null)
        {
            return null;
        }

        GameObject instance = ZNetScene.instance.FindInstance(m_attacker);
        return instance != null ? instance.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales every damage type (the plain damage stays).</summary>
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>What a modifier does to the damage of its type.</summary>
    internal static float Multiplier(DamageModifier modifier)
    {
        switch (modifier)
        {
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore:
                return 0f;
            default:
                return 1f;
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            float total = m_damage;
            for (int type = 0; type < TypeCount; type++)
            {
                total += Typed(type);
            }

            return total;
        }

        internal void Modify(float multiplier)
        {
            for (int type = 0; type < TypeCount; type++)
            {
                Typed(type) *= multiplier;
            }
        }

        /// <summary>Each damage type scaled by its modifier; <paramref name="significant"/> is the modifier of the largest type.</summary>
        internal void ApplyResistance(DamageModifiers modifiers, out DamageModifier significant)
        {
            significant = DamageModifier.Normal;
            float largest = 0f;
            for (int type = 0; type < TypeCount; type++)
            {
                DamageModifier modifier = modifiers.Typed(type);
                if (Typed(type) > largest)
                {
                    largest = Typed(type);
                    significant = modifier;
                }

                Typed(type) *= Multiplier(modifier);
            }
        }

        /// <summary>The damage of the type with the flag 1 &lt;&lt; type.</summary>
        [UnscopedRef]
        private ref float Typed(int type)
        {
            switch (type)
            {
                case 0: return ref m_blunt;
                case 1: return ref m_slash;
                case 2: return ref m_pierce;
                case 3: return ref m_chop;
                case 4: return ref m_pickaxe;
                case 5: return ref m_fire;
                case 6: return ref m_frost;
                case 7: return ref m_lightning;
                case 8: return ref m_poison;
                default: return ref m_spirit;
            }
        }
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        /// <summary>
        /// Adds the pairs: a type without a modifier takes the new one, otherwise the stronger resistance
        /// stays; an ignored type stays ignored.
        /// </summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers ?? new List<DamageModPair>())
            {
                for (int type = 0; type < TypeCount; type++)
                {
                    ref DamageModifier current = ref Typed(type);
                    bool stronger = current == DamageModifier.Normal || Multiplier(pair.m_modifier) < Multiplier(current);
                    if (((int)pair.m_type & (1 << type)) != 0 && current != DamageModifier.Ignore
                        && pair.m_modifier != DamageModifier.Normal && stronger)
                    {
                        current = pair.m_modifier;
                    }
                }
            }
        }

        /// <summary>The modifier of the type with the flag 1 &lt;&lt; type.</summary>
        [UnscopedRef]
        internal ref DamageModifier Typed(int type)
        {
            switch (type)
            {
                case 0: return ref m_blunt;
                case 1: return ref m_slash;
                case 2: return ref m_pierce;
                case 3: return ref m_chop;
                case 4: return ref m_pickaxe;
                case 5: return ref m_fire;
                case 6: return ref m_frost;
                case 7: return ref m_lightning;
                case 8: return ref m_poison;
                default: return ref m_spirit;
            }
        }
    }
}

/// <summary>The skills, of which only the kinds are used.</summary>
public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        Crossbows,
        Unarmed,
        Pickaxes,
        WoodCutting,
    }
}
