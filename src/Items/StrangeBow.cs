using EternalMeteor.Meteor;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;


namespace EternalMeteor.Items
{
    /// <summary>
    /// The cloned BowDraugrFang: configured pierce damage, a chance to make the target bleed, a blood lightning
    /// shown while the string is drawn (<see cref="WeaponLightning"/>), and free arrows (<see cref="FreeShots"/>).
    /// </summary>
    internal static class StrangeBow
    {
        internal const string PrefabName = "EternalMeteor_StrangeBow";

        private const string BasePrefab = "BowDraugrFang";
        private const string ModelNode = "DraugrFangBow";
        private const string LightningSource = "BowGold_BloodLightning";

        private static CustomItem s_item;


        internal static void Create()
        {
            s_item = StrangeItems.Crafted(PrefabName, BasePrefab, "$em_strange_bow", "strange_bow.png", ConfigManager.BowRecipe);
            if (s_item == null) return;

            Dress(s_item.ItemPrefab, s_item.ItemDrop.m_itemData.m_shared.m_attack.m_drawAnimationState);

            s_item.ItemDrop.m_itemData.m_shared.m_maxQuality = 4;
            ApplySettings();
            ItemManager.Instance.AddItem(s_item);
        }


        internal static void ApplySettings()
        {
            // Also called when settings change, and does nothing until Create has made the item.
            if (s_item?.ItemDrop == null) return;

            ItemDrop.ItemData.SharedData shared = s_item.ItemDrop.m_itemData.m_shared;
            // New damage objects replace the cloned bow's, so none of its other damage types stay.
            shared.m_damages = new HitData.DamageTypes { m_pierce = ConfigManager.BowPierce.Value };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = ConfigManager.BowPiercePerLevel.Value };
            shared.m_attackStatusEffect = BleedEffect.Effect;
            shared.m_attackStatusEffectChance = ConfigManager.BowBleedChance.Value;
            shared.m_description = StrangeItems.WeaponDescription("$em_strange_bow", "freearrow", ConfigManager.BowFreeShotChance.Value, ConfigManager.BowMaxFreeShots.Value);
        }


        /// <summary>
        /// The bow's own mesh swapped onto the model node, every other visible child of the attach node and the
        /// bow's own particle systems hidden, and the blood lightning added for the string.
        /// </summary>
        private static void Dress(GameObject prefab, string drawState)
        {
            Transform attach = prefab.transform.Find("attach");
            Transform pivot = attach != null ? attach.Find(ModelNode) : null;
            if (pivot == null)
            {
                Log.Warning("Strange", "BowDraugrFang has no attach/" + ModelNode + ": the Strange bow keeps its look");
                return;
            }

            // Runs before the effects are hidden, and the model node itself is kept out of the
            // hiding below.
            WeaponModels.Swap(pivot, StrangeAssets.Mesh("bow.obj"), null);

            // BowDraugrFang's own effects, beside the bow and on it
            foreach (Transform child in attach)
                if (child != pivot && (child.GetComponentInChildren<Renderer>(true) != null || child.GetComponentInChildren<ParticleSystem>(true) != null))
                {
                    child.gameObject.SetActive(false);
                    Log.Info("Strange", "BowDraugrFang: hid attach/" + child.name);
                }
            foreach (ParticleSystem effect in pivot.GetComponentsInChildren<ParticleSystem>(true))
                if (effect.transform != pivot)
                {
                    effect.gameObject.SetActive(false);
                    Log.Info("Strange", "BowDraugrFang: hid " + effect.name + " on the bow");
                }

            // the lightning stays hidden until the string is drawn
            GameObject lightning = MeteorEffects.CopyPart(LightningSource, "attach/VFX", attach);
            if (lightning != null)
            {
                lightning.AddComponent<WeaponLightning>();
                // Turned off after WeaponLightning is added, so the prefab starts without the
                // lightning showing.
                lightning.SetActive(false);
            }

            BowString.Add(attach.gameObject, pivot, lightning, drawState);
        }
    }
}
