using EternalMeteor.Meteor;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static StatusEffect;

namespace EternalMeteor.Items
{
    /// <summary>
    /// The forge heavy crossbow, a copy of vanilla CrossbowArbalest with the generated models and a bleed on hit.
    /// Its lightning is CrossbowGold's BloodLightning, moved onto the loaded crossbow and switched by
    /// <see cref="WeaponLightning"/>.
    /// </summary>
    internal static class StrangeCrossbow
    {
        internal const string PrefabName = "EternalMeteor_StrangeCrossbow";

        private const string BasePrefab = "CrossbowArbalest";
        private const string LightningSource = "CrossbowGold_BloodLightning";
        // Where the bolt sits on the loaded crossbow.
        private static readonly Vector3 BoltCentre = new Vector3(-0.001f, 1.262f, -0.032f);

        private static CustomItem s_item;

        /// <summary>Called once the vanilla prefabs exist.</summary>
        internal static void Create()
        {
            // A null item means the base prefab is missing; nothing below runs and the item is
            // never added.
            s_item = StrangeItems.Crafted(PrefabName, BasePrefab, "$em_strange_crossbow", "strange_crossbow.png",
                ConfigManager.CrossbowRecipe);
            if (s_item == null)
            {
                return;
            }

            // The models go on before the item is added, so the registered prefab already carries
            // them.
            Dress(s_item.ItemPrefab);
            ItemDrop.ItemData.SharedData shared = s_item.ItemDrop.m_itemData.m_shared;
            // Four quality levels: durability runs 150, 250, 350, 450 from level 1 to 4.
            shared.m_maxQuality = 4;
            shared.m_attackForce = 150f;
            shared.m_maxDurability = 150f;
            shared.m_durabilityPerLevel = 100f;

            // Runs here so the first registration already has the configured damage and bleed; the
            // settings hook only rewrites it later.
            ApplySettings();
            ItemManager.Instance.AddItem(s_item);
        }

        /// <summary>The damage, the bleed and the description follow the settings, so this runs again
        /// whenever a setting changes.</summary>
        internal static void ApplySettings()
        {
            // A settings change can arrive before Create has run or after it failed; then there is
            // nothing to write.
            if (s_item?.ItemDrop == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = s_item.ItemDrop.m_itemData.m_shared;
            // New DamageTypes each time, so any damage type other than pierce is zeroed, not kept
            // from the vanilla crossbow.
            shared.m_damages = new HitData.DamageTypes { m_pierce = ConfigManager.CrossbowPierce.Value };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = ConfigManager.CrossbowPiercePerLevel.Value };
            shared.m_attackStatusEffect = BleedEffect.Effect;
            shared.m_attackStatusEffectChance = ConfigManager.CrossbowBleedChance.Value;
            shared.m_description = StrangeItems.WeaponDescription(
                "$em_strange_crossbow", "freeshot", ConfigManager.CrossbowFreeShotChance.Value,
                ConfigManager.CrossbowMaxFreeShots.Value);
        }

        /// <summary>
        /// Puts the generated models on the vanilla rig, then moves CrossbowGold's lightning onto the loaded
        /// crossbow. A model that cannot be found leaves that part on its vanilla look.
        /// </summary>
        private static void Dress(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            Transform unloaded = attach != null ? attach.Find("Unloaded") : null;
            Transform loaded = attach != null ? attach.Find("Loaded") : null;
            if (unloaded == null || loaded == null)
            {
                Log.Warning("Strange", "CrossbowArbalest has no attach/Unloaded and attach/Loaded: " +
                    "the Strange crossbow keeps its look");
                return;
            }

            // Found before the swaps so the loaded body's swap can skip the bolt subtree, which
            // gets its own model.
            Transform head = loaded.Find("default");
            WeaponModels.Swap(unloaded, StrangeAssets.Mesh("crossbow_unloaded.obj"), null);
            WeaponModels.Swap(loaded, StrangeAssets.Mesh("crossbow_loaded.obj"), head);
            if (head != null)
            {
                // The bolt is moved to a fixed spot with no rotation and unit scale, so the bolt
                // mesh is placed in the loaded rig's frame.
                head.localPosition = BoltCentre;
                head.localRotation = Quaternion.identity;
                head.localScale = Vector3.one;
                WeaponModels.Swap(head, StrangeAssets.Mesh("crossbow_bolt.obj"), null);
            }

            // Copied under attach first, then moved onto Loaded below; a null result leaves the
            // crossbow without lightning.
            GameObject lightning = MeteorEffects.CopyPart(LightningSource, "attach/VFX", attach);
            if (lightning != null)
            {
                // WorldPositionStays keeps the copied effect where it was while it becomes a child
                // of the loaded model.
                lightning.transform.SetParent(loaded, true);          // it points with the bow
                lightning.AddComponent<WeaponLightning>();
            }
        }
    }
}
