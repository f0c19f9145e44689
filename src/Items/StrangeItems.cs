using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using EternalMeteor.Logic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EternalMeteor.Items
{
    /// <summary>
    /// The Strange ore, dropped with meteorites, and the ingot it smelts into, plus the forge recipes of the
    /// Strange weapons and armor.
    ///
    /// Both materials are copies of a vanilla ore and its bar, with the game's own model replaced by the one
    /// StrangeAssets provides.
    /// </summary>
    internal static class StrangeItems
    {
        internal const string OreName = "EternalMeteor_StrangeOre";
        internal const string IngotName = "EternalMeteor_StrangeIngot";

        /// <summary>The forge level the Strange items need.</summary>
        internal const int ForgeLevel = 3;
        private static bool s_oreMissingReported;

        /// <summary>
        /// The Strange ore a meteorite carries, or null when none is configured, the progression key has not
        /// been reached (unless <paramref name="ignoreProgression"/>) or the ore is not registered.
        /// </summary>
        internal static LootMaterial OreMaterial(bool ignoreProgression = false)
        {
            // A null key counts as empty, and an empty key never gates the ore.
            string key = (ConfigManager.StrangeOreKey.Value ?? string.Empty).Trim();
            // Without a ZoneSystem the key cannot be checked, so the ore is withheld unless
            // progression is ignored.
            bool gated = !ignoreProgression && ConfigManager.FollowProgression.Value && key.Length > 0 &&
                (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(key));
            bool noMetal = ConfigManager.StrangeOreMax.Value <= 0 || gated || ObjectDB.instance == null;
            if (noMetal)
            {
                return null;
            }

            if (ObjectDB.instance.GetItemPrefab(OreName) == null)
            {
                // Logged once only, since this is asked for every meteorite.
                if (!s_oreMissingReported)
                {
                    s_oreMissingReported = true;
                    Log.Warning("Strange", OreName + " is not registered: meteorites carry no Strange ore");
                }

                return null;
            }

            // The key is passed on with the amounts so the loot keeps the progression key it was
            // gated by.
            return new LootMaterial(OreName, ConfigManager.StrangeOreMin.Value, ConfigManager.StrangeOreMax.Value, key);
        }

        /// <summary>
        /// Creates the items once the vanilla prefabs exist, applies the recipes once items are registered,
        /// and applies the settings and recipes again whenever a setting changes.
        /// </summary>
        internal static void Register(ConfigFile config)
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            ItemManager.OnItemsRegistered += ApplyRecipes;
            // Any setting change rewrites all items' stats and recipes, not just the one that
            // changed.
            config.SettingChanged += delegate
            {
                StrangeCrossbow.ApplySettings();
                StrangeBow.ApplySettings();
                StrangeArmor.ApplySettings();
                ApplyRecipes();
            };
        }

        private static void Create()
        {
            // Unsubscribed first so the items are built once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            // The status effects are created before the items, since ApplySettings reads
            // BleedEffect.Effect.
            BleedEffect.Create();
            SoulMarkEffect.Create();
            StrangeCooldowns.Create();
            StrangeSetEffect.Create();

            // The ore and ingot must be registered before the conversion and the recipes that name
            // them.
            CreateMaterial(OreName, "SilverOre", "$em_strange_ore", "strange_ore.png", "ore.obj");
            CreateMaterial(IngotName, "Silver", "$em_strange_ingot", "strange_ingot.png", "ingot.obj");
            // The smelter turns the ore into the ingot.
            ItemManager.Instance.AddItemConversion(
                new CustomItemConversion(new SmelterConversionConfig
                {
                    Station = Smelters.Smelter,
                    FromItem = OreName,
                    ToItem = IngotName,
                }));

            // The forged items come after the materials their recipes use.
            StrangeCrossbow.Create();
            StrangeBow.Create();
            StrangeArmor.Create();
        }

        /// <summary>One Strange material: a copy of <paramref name="basePrefab"/> with the generated model and
        /// its own icon.</summary>
        private static void CreateMaterial(string name, string basePrefab, string token, string icon,
            string model)
        {
            // The description token is the name token plus "_desc", the same rule the weapons
            // follow.
            ItemConfig config = new ItemConfig { Name = token, Description = token + "_desc" };
            Sprite sprite = StrangeAssets.Icon(icon);
            if (sprite != null)
            {
                config.Icon = sprite;
            }

            CustomItem material = new CustomItem(name, basePrefab, config);
            // CustomItem gives a null prefab when the base prefab is missing; the material is then
            // not added.
            if (material.ItemPrefab == null)
            {
                Log.Error("Strange", basePrefab + " not found: there is no " + name);
                return;
            }

            StrangeAssets.ReplaceGroundModel(material.ItemPrefab, StrangeAssets.Mesh(model),
                StrangeAssets.Material(StrangeAssets.FirstMaterial(material.ItemPrefab)));
            ItemManager.Instance.AddItem(material);
        }

        /// <summary>
        /// One Strange item forged at the forge level <see cref="ForgeLevel"/>, with the requirements parsed
        /// from its config entry and its own icon. The item is remembered so that <see cref="ApplyRecipes"/>
        /// can write the recipe again when the entry changes.
        /// </summary>
        /// <returns>The item, or null when its base prefab is not there</returns>
        internal static CustomItem Crafted(string name, string basePrefab, string token, string icon,
            ConfigEntry<string> recipe)
        {
            ItemConfig config = new ItemConfig
            {
                Name = token,
                Description = token + "_desc",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = ForgeLevel,
            };
            // Requirements are parsed here for the first recipe; ApplyRecipes writes them again
            // from the same entry.
            foreach (RecipePart part in ConfigManager.ParsedRecipe(recipe))
            {
                config.AddRequirement(new RequirementConfig(part.Prefab, part.Amount, part.AmountPerLevel, true));
            }

            Sprite sprite = StrangeAssets.Icon(icon);
            if (sprite != null)
            {
                config.Icon = sprite;
            }

            CustomItem item = new CustomItem(name, basePrefab, config);
            if (item.ItemPrefab == null)
            {
                Log.Error("Strange", basePrefab + " not found: there is no " + name);
                return null;
            }

            // An entry with no valid part leaves no recipe; the item is still registered and
            // remembered so a later edit can apply.
            if (item.Recipe == null)
            {
                Log.Warning("Strange", recipe.Definition.Key + " has no valid entry: " + name + " cannot be crafted");
            }

            s_crafted.Add(new KeyValuePair<CustomItem, ConfigEntry<string>>(item, recipe));
            return item;
        }

        /// <summary>Writes each crafted item's requirements from its config entry again and keeps the forge
        /// level. A name that is not an item of the game is skipped, so the recipe keeps the rest.</summary>
        private static void ApplyRecipes()
        {
            // Recipes reference ObjectDB prefabs, so nothing can be resolved before it exists.
            if (ObjectDB.instance == null)
            {
                return;
            }

            foreach (KeyValuePair<CustomItem, ConfigEntry<string>> pair in s_crafted)
            {
                Recipe recipe = pair.Key.Recipe?.Recipe;
                // Items created with no recipe are skipped; an edit cannot add a recipe they never
                // had.
                if (recipe == null)
                {
                    continue;
                }

                List<Piece.Requirement> bill = new List<Piece.Requirement>();
                foreach (RecipePart wanted in ConfigManager.ParsedRecipe(pair.Value))
                {
                    ItemDrop prefab = ObjectDB.instance.GetItemPrefab(wanted.Prefab)?.GetComponent<ItemDrop>();
                    if (prefab == null)
                    {
                        Log.Warning("Strange", pair.Value.Definition.Key + ": " + wanted.Prefab +
                            " is not an item of this game");
                        continue;
                    }

                    bill.Add(new Piece.Requirement
                    {
                        m_resItem = prefab,
                        m_amount = wanted.Amount,
                        m_amountPerLevel = wanted.AmountPerLevel,
                        m_recover = true,
                    });
                }

                // The whole bill is replaced, so a requirement removed from the entry leaves the
                // recipe; an entry with no valid names leaves an empty bill.
                recipe.m_resources = bill.ToArray();
                // Kept at the forge level each time, whatever the recipe held before.
                recipe.m_minStationLevel = ForgeLevel;
                Log.Debug("Strange", pair.Key.ItemPrefab.name + ": " + string.Join(", ",
                    bill.ConvertAll(r => string.Format("{0}(+{1}) {2}", r.m_amount, r.m_amountPerLevel, r.m_resItem.name))));
            }
        }

        /// <summary>A Strange weapon's tooltip: its own description, the chance of its free shot with
        /// <paramref name="maxFree"/> as the streak, then the trophy and runestone chances.</summary>
        internal static string WeaponDescription(string token, string freeShotToken, float freeChance, int maxFree)
        {
            return token + "_desc\n\n" +
                "$em_tip_" + freeShotToken + ": <color=orange>" + Percent(freeChance) + "</color> " +
                "($em_tip_streak: " + maxFree + ")\n" +
                "$em_tip_trophy: <color=orange>" + Percent(ConfigManager.TrophyChance.Value) + "</color>\n" +
                "$em_tip_runestone: <color=orange>" + Percent(ConfigManager.RunestoneChance.Value) + "</color>";
        }

        private static string Percent(float fraction)
        {
            // Rounds to a whole percent in the invariant culture, e.g. 0.125 gives "13%".
            return (fraction * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        private static readonly List<KeyValuePair<CustomItem, ConfigEntry<string>>> s_crafted =
            new List<KeyValuePair<CustomItem, ConfigEntry<string>>>();
    }
}
