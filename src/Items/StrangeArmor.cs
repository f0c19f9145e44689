using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;


namespace EternalMeteor.Items
{
    internal static class StrangeArmor
    {
        internal const string HelmetName = "EternalMeteor_StrangeHelmet";
        internal const string ChestName = "EternalMeteor_StrangeChest";
        internal const string LegsName = "EternalMeteor_StrangeLegs";

        private static readonly string[] s_chestBones = { "Spine2", "Spine", "LeftArm", "RightArm", "LeftForeArm", "RightForeArm" };
        private static readonly string[] s_legBones = { "Hips", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot" };

        private static readonly List<CustomItem> s_pieces = new List<CustomItem>();


        internal static void Create()
        {
            // the helmet: cloned from the drake helmet, hiding the hair but not the beard
            CustomItem helmet = Piece(HelmetName, "HelmetDrake", "$em_strange_helmet", "strange_helmet.png", ConfigManager.HelmetRecipe, 3f, 0f);
            // Piece returns null when the base prefab or recipe fails, and each piece is then left
            // out.
            if (helmet != null)
            {
                DressHelmet(helmet.ItemPrefab);
                helmet.ItemDrop.m_itemData.m_shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
                helmet.ItemDrop.m_itemData.m_shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
            }

            // the body pieces: cloned from the wolf armour
            CustomItem chest = Piece(ChestName, "ArmorWolfChest", "$em_strange_chest", "strange_chest.png", ConfigManager.ChestRecipe, 15f, -0.05f);
            if (chest != null) DressBody(chest, "armor_chest_", s_chestBones, overlay: "chest", bodyProperty: "_Chest");

            CustomItem legs = Piece(LegsName, "ArmorWolfLegs", "$em_strange_legs", "strange_legs.png", ConfigManager.LegsRecipe, 15f, -0.05f);
            if (legs != null) DressBody(legs, "armor_legs_", s_legBones, overlay: "legs", bodyProperty: "_Legs");

            // Armour values are set before the items are registered and can be applied again when
            // the settings change.
            ApplySettings();
            foreach (CustomItem piece in s_pieces) ItemManager.Instance.AddItem(piece);
        }


        private static CustomItem Piece(string name, string basePrefab, string token, string icon, ConfigEntry<string> recipe,
                                        float weight, float movement)
        {
            CustomItem piece = StrangeItems.Crafted(name, basePrefab, token, icon, recipe);
            if (piece == null) return null;

            ItemDrop.ItemData.SharedData shared = piece.ItemDrop.m_itemData.m_shared;
            shared.m_maxQuality = 4;
            shared.m_weight = weight;
            shared.m_movementModifier = movement;
            // A fresh empty list, so the wolf armour's resistances do not carry over.
            shared.m_damageModifiers = new List<HitData.DamageModPair>();    // none of the cloned armour's
            shared.m_equipStatusEffect = null;
            shared.m_setName = "$em_set_strange";
            // A set of three: helmet, chest and legs share the set name and its effect.
            shared.m_setSize = 3;
            shared.m_setStatusEffect = StrangeSetEffect.Effect;

            s_pieces.Add(piece);
            return piece;
        }


        internal static void ApplySettings()
        {
            foreach (CustomItem piece in s_pieces)
            {
                ItemDrop.ItemData.SharedData shared = piece.ItemDrop.m_itemData.m_shared;
                shared.m_armor = ConfigManager.ArmourPerPiece.Value;
                shared.m_armorPerLevel = ConfigManager.ArmourPerLevel.Value;
            }
        }


        /// <summary>
        /// The helmet model under the drake helmet's attach node, the drake's own renderers and equip offset
        /// gone, scaled back through the attach node's scale.
        /// </summary>
        private static void DressHelmet(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            Mesh mesh = StrangeAssets.Mesh("helmet.obj");
            if (attach == null || mesh == null)
            {
                Log.Warning("Strange", "HelmetDrake has no attach, or helmet.obj is missing: the Strange helmet keeps the drake helmet's look");
                return;
            }

            Material material = StrangeAssets.Material(StrangeAssets.FirstMaterial(attach.gameObject) ?? StrangeAssets.FirstMaterial(prefab));
            Transform offset = prefab.transform.Find("equipoffset");
            // Destroyed on the prefab so clones never carry the drake's offset.
            if (offset != null) Object.DestroyImmediate(offset.gameObject);    // the drake's own
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            GameObject model = StrangeAssets.AddModel(attach, "EternalMeteor_Helmet", mesh, material);
            // Divides out the attach node's scale so the model keeps its own size; the floor of
            // 0.001 keeps a zero scale from dividing by zero.
            model.transform.localScale = Vector3.one / Mathf.Max(0.001f, attach.localScale.x);

            Log.Info("Strange", $"helmet in attach (scale {attach.localScale}), {mesh.vertexCount} vertices");
        }


        /// <summary>
        /// A body piece: the cloned armour's attach objects replaced by one plate per bone, inactive on the
        /// prefab, the first plate as the ground model, and a body material of its own with the overlay's textures.
        /// </summary>
        private static void DressBody(CustomItem item, string prefix, string[] bones, string overlay, string bodyProperty)
        {
            GameObject prefab = item.ItemPrefab;
            Material material = StrangeAssets.Material(StrangeAssets.FirstMaterial(prefab));

            var stale = new List<GameObject>();                    // cloned from the wolf armour
            // Collected first and destroyed afterwards, since destroying while looping over the
            // transform's children would change that list.
            foreach (Transform child in prefab.transform) if (child.name.StartsWith("attach")) stale.Add(child.gameObject);
            foreach (GameObject child in stale) Object.DestroyImmediate(child);

            // The first bone's plate is used as the ground model.
            StrangeAssets.ReplaceGroundModel(prefab, StrangeAssets.Mesh(prefix + bones[0] + ".obj"), material);
            float scale = Mathf.Max(0.001f, prefab.transform.localScale.x);
            int plates = 0;
            foreach (string bone in bones)
            {
                Mesh mesh = StrangeAssets.Mesh(prefix + bone + ".obj");
                // A bone without a mesh file is skipped; the plate count in the log shows how many
                // were found.
                if (mesh == null) continue;
                GameObject attach = StrangeAssets.AddModel(prefab.transform, "attach_" + bone, mesh, material);
                attach.transform.localScale = Vector3.one / scale;
                // The plates stay off on the prefab; the equipment code turns on the ones it
                // attaches by the attach_ names.
                attach.SetActive(false);
                plates++;
            }

            ItemDrop.ItemData.SharedData data = item.ItemDrop.m_itemData.m_shared;
            data.m_armorMaterial = BodyMaterial(data.m_armorMaterial, overlay, bodyProperty);
            Log.Info("Strange", $"{prefab.name}: {plates} plates on {string.Join(", ", bones)}, body textures {bodyProperty}*");
        }


        /// <summary>
        /// A copy of the cloned armour's body material with the overlay's textures on the given property, where
        /// they exist.
        /// </summary>
        private static Material BodyMaterial(Material original, string overlay, string property)
        {
            // With no graphics there is nothing to texture, and the wolf armour's material is
            // kept.
            if (original == null || EternalMeteorPlugin.IsHeadless) return original;

            Material body = new Material(original) { name = "EternalMeteor_StrangeBody_" + overlay };
            // With property "_Chest" this sets _ChestTex, _ChestBumpMap and _ChestMetal.
            SetBodyTexture(body, property + "Tex", AssetLoader.Texture("Strange/body_" + overlay + ".png", false, false, FilterMode.Bilinear));
            SetBodyTexture(body, property + "BumpMap", AssetLoader.Texture("Strange/body_" + overlay + "_normal.png", true, true, FilterMode.Bilinear));
            SetBodyTexture(body, property + "Metal", AssetLoader.Texture("Strange/body_" + overlay + "_metallic.png", true, false, FilterMode.Bilinear));
            return body;
        }


        /// <summary>
        /// A body texture onto the material's property when there is a texture and the material has the
        /// property, nothing otherwise, so the body keeps the wolf armour's look there.
        /// </summary>
        private static void SetBodyTexture(Material material, string property, Texture2D texture)
        {
            if (texture == null) return;
            if (!material.HasProperty(property))
            {
                Log.Warning("Strange", material.name + " has no " + property + ": the body keeps the wolf armour's there");
                return;
            }
            material.SetTexture(property, texture);
        }
    }
}
