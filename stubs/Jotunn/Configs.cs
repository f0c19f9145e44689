// A small working replacement for Jotunn's config types (Jotunn.Configs), for this project's tests and
// example: what a custom item, piece, requirement or smelter conversion is built from, and the names of
// the game's piece tables and stations.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Extra settings of a config entry for configuration managers, given as a ConfigDescription tag.</summary>
    public class ConfigurationManagerAttributes
    {
        /// <summary>Only an admin may change it, and on a server's clients the server's value wins.</summary>
        public bool IsAdminOnly;
    }

    /// <summary>One item a recipe or piece needs.</summary>
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The item's prefab name.</summary>
        public string Item { get; set; }

        public int Amount { get; set; }

        public int AmountPerLevel { get; set; }

        /// <summary>Whether deconstructing gives it back.</summary>
        public bool Recover { get; set; }
    }

    /// <summary>A custom item's texts, icon and recipe.</summary>
    public class ItemConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }

        public string Description { get; set; }

        public Sprite Icon { get; set; }

        /// <summary>The prefab name of the station the recipe needs; none when empty.</summary>
        public string CraftingStation { get; set; }

        public int MinStationLevel { get; set; } = 1;

        /// <summary>The recipe's requirements; with none the item has no recipe.</summary>
        public RequirementConfig[] Requirements => _requirements.ToArray();

        public void AddRequirement(RequirementConfig requirement) => _requirements.Add(requirement);
    }

    /// <summary>A custom piece's texts, icon, menu and cost.</summary>
    public class PieceConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>The piece table (or its tool's prefab name) that lists the piece.</summary>
        public string PieceTable { get; set; }

        /// <summary>The build menu tab.</summary>
        public string Category { get; set; }

        /// <summary>The usage flags, combined into Piece.m_usage.</summary>
        public PieceUsages[] Usage { get; set; }

        /// <summary>The prefab name of the station it must be built near; none when empty.</summary>
        public string CraftingStation { get; set; }

        public Sprite Icon { get; set; }

        public RequirementConfig[] Requirements => _requirements.ToArray();

        public void AddRequirement(RequirementConfig requirement) => _requirements.Add(requirement);
    }

    /// <summary>A smelter conversion: the station's prefab name and the two items' prefab names.</summary>
    public class SmelterConversionConfig
    {
        public string Station { get; set; } = Smelters.Smelter;

        public string FromItem { get; set; }

        public string ToItem { get; set; }
    }

    /// <summary>The game's piece tables, by the name of the tool that holds them.</summary>
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    /// <summary>The game's crafting stations, by prefab name.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }

    /// <summary>The game's smelters, by prefab name.</summary>
    public static class Smelters
    {
        public const string Smelter = "smelter";
    }
}
