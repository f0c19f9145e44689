// A small working replacement for Jotunn's entity types (Jotunn.Entities), for this project's tests and
// example: console commands, and custom items, recipes, pieces, conversions and status effects built
// from their configs and handed to the managers.
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command; CommandManager puts it into the game console.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        /// <summary>Whether the command may also run on the server.</summary>
        public virtual bool IsNetwork => false;

        /// <summary>Whether it needs devcommands.</summary>
        public virtual bool IsCheat => false;

        /// <summary>Runs with the words typed after the name.</summary>
        public abstract void Run(string[] args);
    }

    /// <summary>A recipe of a custom item; its requirements and station are resolved at each ObjectDB.</summary>
    public class CustomRecipe
    {
        internal CustomRecipe(Recipe recipe, string craftingStation, RequirementConfig[] requirements)
        {
            Recipe = recipe;
            CraftingStation = craftingStation;
            Requirements = requirements;
        }

        public Recipe Recipe { get; }

        internal string CraftingStation { get; }

        internal RequirementConfig[] Requirements { get; }
    }

    /// <summary>A copy of a vanilla item with the config's texts and icon, and its recipe.</summary>
    public class CustomItem
    {
        /// <summary>Clones <paramref name="basePrefab"/> as <paramref name="name"/>; ItemPrefab is null when there is no such prefab.</summary>
        public CustomItem(string name, string basePrefab, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name ?? shared.m_name;
            shared.m_description = config.Description ?? shared.m_description;
            if (config.Icon != null)
            {
                shared.m_icons = new[] { config.Icon };
            }

            RequirementConfig[] requirements = config.Requirements;
            if (requirements.Length > 0)
            {
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + name;
                recipe.m_item = ItemDrop;
                recipe.m_amount = 1;
                recipe.m_minStationLevel = config.MinStationLevel;
                Recipe = new CustomRecipe(recipe, config.CraftingStation, requirements);
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        /// <summary>Null when the config names no requirement.</summary>
        public CustomRecipe Recipe { get; }
    }

    /// <summary>A copy of a vanilla piece with the config's texts, icon, menu and cost.</summary>
    public class CustomPiece
    {
        /// <summary>Clones <paramref name="basePrefab"/> as <paramref name="name"/>; PiecePrefab is null when there is no such prefab.</summary>
        public CustomPiece(string name, string basePrefab, PieceConfig config)
        {
            Config = config;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece == null)
            {
                return;
            }

            Piece.m_name = config.Name ?? Piece.m_name;
            Piece.m_description = config.Description ?? Piece.m_description;
            if (config.Icon != null)
            {
                Piece.m_icon = config.Icon;
            }

            if (config.Category != null)
            {
                Piece.m_category = config.Category;
            }

            if (config.Usage != null)
            {
                PieceUsages usage = PieceUsages.None;
                foreach (PieceUsages flag in config.Usage)
                {
                    usage |= flag;
                }

                Piece.m_usage = usage;
            }
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        internal PieceConfig Config { get; }
    }

    /// <summary>A conversion that ItemManager adds to the named smelter.</summary>
    public class CustomItemConversion
    {
        public CustomItemConversion(SmelterConversionConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
        }

        internal SmelterConversionConfig Config { get; }
    }

    /// <summary>A status effect that ItemManager adds to each ObjectDB.</summary>
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }

        /// <summary>Recorded only: the stand-in's effects hold real references, not placeholders to fix.</summary>
        internal bool FixReference { get; }
    }
}
