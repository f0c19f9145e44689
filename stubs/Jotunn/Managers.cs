// A small working replacement for Jotunn's content managers (Jotunn.Managers: PrefabManager,
// ItemManager, PieceManager, CommandManager), for this project's tests and example: custom prefabs,
// items, recipes, conversions, status effects, pieces and console commands go into the game as each
// ZNetScene and ObjectDB comes up.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>Custom prefabs: made under Jotunn's inactive container, then added to every ZNetScene.</summary>
    public class PrefabManager
    {
        private static PrefabManager s_instance;

        private static GameObject s_container;

        private static bool s_vanillaAvailable;

        /// <summary>The prefabs made here, for Cache.</summary>
        private readonly List<GameObject> _created = new List<GameObject>();

        /// <summary>The prefabs added for the ZNetScene.</summary>
        private readonly List<GameObject> _prefabs = new List<GameObject>();

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        /// <summary>Raised once, when the game's prefabs exist; a handler may unsubscribe while it runs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The prefabs added so far.</summary>
        internal IReadOnlyList<GameObject> Prefabs => _prefabs;

        /// <summary>Inactive and kept across scenes, so nothing in it runs or goes.</summary>
        internal static Transform Container
        {
            get
            {
                if (s_container == null)
                {
                    s_container = new GameObject("_JotunnPrefabContainer");
                    s_container.SetActive(false);
                    Object.DontDestroyOnLoad(s_container);
                }

                return s_container.transform;
            }
        }

        internal void Init()
        {
            GameEvents.PrefabsLoaded += OnPrefabsLoaded;
            GameEvents.SceneAwake += OnSceneAwake;
        }

        /// <summary>An object with a MeshFilter, MeshRenderer, BoxCollider and (when asked) a ZNetView.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject prefab = new GameObject(name);
            // Parented before the components go on, so none of them wakes.
            prefab.transform.SetParent(Container, false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>();
            }

            _created.Add(prefab);
            return prefab;
        }

        /// <summary>A copy of the vanilla prefab named <paramref name="baseName"/>, or null when there is none.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = Cache.GetPrefab<GameObject>(baseName);
            if (original == null)
            {
                Main.Log.LogWarning("Failed to clone prefab " + baseName + " as " + name + ": there is no " + baseName);
                return null;
            }

            GameObject prefab = Object.Instantiate(original, Container, false);
            prefab.name = name;
            _created.Add(prefab);
            return prefab;
        }

        /// <summary>Adds the prefab to each new ZNetScene, and to the live one.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || _prefabs.Contains(prefab))
            {
                return;
            }

            if (_prefabs.Exists(p => p != null && p.name == prefab.name))
            {
                Main.Log.LogWarning("Prefab " + prefab.name + " is already added");
                return;
            }

            _prefabs.Add(prefab);
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.AddPrefab(prefab);
            }
        }

        private void OnPrefabsLoaded()
        {
            if (s_vanillaAvailable)
            {
                return;
            }

            s_vanillaAvailable = true;
            Main.Raise(OnVanillaPrefabsAvailable);
        }

        private void OnSceneAwake(ZNetScene scene)
        {
            foreach (GameObject prefab in _prefabs)
            {
                if (prefab != null)
                {
                    scene.AddPrefab(prefab);
                }
            }
        }

        /// <summary>The vanilla and custom prefabs by name.</summary>
        public static class Cache
        {
            /// <summary>The prefab of that name (vanilla first), or that component of it; null when there is none.</summary>
            public static T GetPrefab<T>(string name) where T : Object
            {
                foreach (GameObject prefab in Candidates())
                {
                    if (prefab == null || prefab.name != name)
                    {
                        continue;
                    }

                    Object found = typeof(T) == typeof(GameObject) ? prefab : prefab.GetComponent(typeof(T));
                    if (found != null)
                    {
                        return (T)found;
                    }
                }

                return null;
            }

            private static IEnumerable<GameObject> Candidates()
            {
                foreach (GameObject prefab in VanillaContent.Prefabs ?? new List<GameObject>())
                {
                    yield return prefab;
                }

                foreach (GameObject prefab in Instance._created.ToArray())
                {
                    yield return prefab;
                }
            }
        }
    }

    /// <summary>Custom items, recipes, conversions and status effects, added to each new ObjectDB.</summary>
    public class ItemManager
    {
        private static ItemManager s_instance;

        private readonly List<CustomItem> _items = new List<CustomItem>();

        private readonly List<CustomItemConversion> _conversions = new List<CustomItemConversion>();

        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        /// <summary>Raised after each ObjectDB has the custom items, recipes and effects.</summary>
        public static event Action OnItemsRegistered;

        internal IReadOnlyList<CustomItem> Items => _items;

        internal void Init()
        {
            GameEvents.DatabaseAwake += OnDatabaseAwake;
        }

        /// <summary>The item's prefab goes into each ZNetScene, and with its recipe into each ObjectDB.</summary>
        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || _items.Contains(item))
            {
                return false;
            }

            _items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion conversion)
        {
            if (conversion == null || _conversions.Contains(conversion))
            {
                return false;
            }

            _conversions.Add(conversion);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            if (effect?.StatusEffect == null || _effects.Contains(effect))
            {
                return false;
            }

            _effects.Add(effect);
            return true;
        }

        /// <summary>
        /// Items into m_items, effects into m_StatusEffects, recipes resolved into m_recipes, conversions
        /// into their smelters; then UpdateRegisters and OnItemsRegistered.
        /// </summary>
        private void OnDatabaseAwake(ObjectDB db)
        {
            foreach (CustomItem item in _items)
            {
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.Add(item.ItemPrefab);
                }
            }

            foreach (CustomStatusEffect effect in _effects)
            {
                if (!db.m_StatusEffects.Contains(effect.StatusEffect))
                {
                    db.m_StatusEffects.Add(effect.StatusEffect);
                }
            }

            foreach (CustomItem item in _items)
            {
                Recipe recipe = item.Recipe?.Recipe;
                if (recipe == null)
                {
                    continue;
                }

                recipe.m_resources = Resolve(db, item.Recipe.Requirements, recipe.name);
                recipe.m_craftingStation = Station(item.Recipe.CraftingStation, recipe.name);
                if (!db.m_recipes.Contains(recipe))
                {
                    db.m_recipes.Add(recipe);
                }
            }

            foreach (CustomItemConversion conversion in _conversions)
            {
                AddConversion(db, conversion.Config);
            }

            db.UpdateRegisters();
            Main.Raise(OnItemsRegistered);
        }

        private static void AddConversion(ObjectDB db, SmelterConversionConfig config)
        {
            Smelter smelter = PrefabManager.Cache.GetPrefab<Smelter>(config.Station);
            ItemDrop from = Item(db, config.FromItem);
            ItemDrop to = Item(db, config.ToItem);
            if (smelter == null || from == null || to == null)
            {
                Main.Log.LogWarning("Conversion " + config.FromItem + " -> " + config.ToItem + " at " + config.Station
                    + " left out: the station or an item is missing");
                return;
            }

            if (!smelter.m_conversion.Exists(c => c.m_from == from && c.m_to == to))
            {
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            }
        }

        /// <summary>The ItemDrop of the ObjectDB's item of that prefab name, or null.</summary>
        internal static ItemDrop Item(ObjectDB db, string name)
        {
            GameObject prefab = db.m_items.Find(p => p != null && p.name == name);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The requirements with their items from the ObjectDB; an unknown item is left out with a warning.</summary>
        internal static Piece.Requirement[] Resolve(ObjectDB db, RequirementConfig[] requirements, string owner)
        {
            List<Piece.Requirement> resolved = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in requirements)
            {
                ItemDrop item = Item(db, requirement.Item);
                if (item == null)
                {
                    Main.Log.LogWarning(owner + ": requirement " + requirement.Item + " is not an item, left out");
                    continue;
                }

                resolved.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel,
                    m_recover = requirement.Recover,
                });
            }

            return resolved.ToArray();
        }

        /// <summary>The CraftingStation of the station prefab of that name; null for none or an unknown one.</summary>
        internal static CraftingStation Station(string name, string owner)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            CraftingStation station = PrefabManager.Cache.GetPrefab<CraftingStation>(name);
            if (station == null)
            {
                Main.Log.LogWarning(owner + ": crafting station " + name + " not found");
            }

            return station;
        }
    }

    /// <summary>Custom pieces: their prefabs into each ZNetScene, their cost and table at each ObjectDB.</summary>
    public class PieceManager
    {
        private static PieceManager s_instance;

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        /// <summary>Raised after each ObjectDB's start, once the pieces are in their tables.</summary>
        public static event Action OnPiecesRegistered;

        internal IReadOnlyList<CustomPiece> Pieces => _pieces;

        internal void Init()
        {
            GameEvents.DatabaseAwake += OnDatabaseAwake;
        }

        public bool AddPiece(CustomPiece piece)
        {
            if (piece?.PiecePrefab == null || _pieces.Contains(piece))
            {
                return false;
            }

            _pieces.Add(piece);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            return true;
        }

        /// <summary>The piece table of that prefab name, or the one the tool of that name builds from.</summary>
        public PieceTable GetPieceTable(string name)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
            if (prefab == null)
            {
                return null;
            }

            PieceTable table = prefab.GetComponent<PieceTable>();
            ItemDrop tool = prefab.GetComponent<ItemDrop>();
            return table != null ? table : tool?.m_itemData.m_shared.m_buildPieces;
        }

        private void OnDatabaseAwake(ObjectDB db)
        {
            foreach (CustomPiece piece in _pieces)
            {
                if (piece.Piece != null)
                {
                    piece.Piece.m_resources = ItemManager.Resolve(db, piece.Config.Requirements, piece.PiecePrefab.name);
                    piece.Piece.m_craftingStation = ItemManager.Station(piece.Config.CraftingStation, piece.PiecePrefab.name);
                }

                PieceTable table = GetPieceTable(piece.Config.PieceTable);
                if (table == null)
                {
                    Main.Log.LogWarning(piece.PiecePrefab.name + ": piece table " + piece.Config.PieceTable + " not found");
                }
                else if (!table.m_pieces.Contains(piece.PiecePrefab))
                {
                    table.m_pieces.Add(piece.PiecePrefab);
                }
            }

            Main.Raise(OnPiecesRegistered);
        }
    }

    /// <summary>Console commands, into the game console.</summary>
    public class CommandManager
    {
        private static CommandManager s_instance;

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => s_instance ?? (s_instance = new CommandManager());

        internal IReadOnlyList<ConsoleCommand> Commands => _commands;

        /// <summary>Puts the command into the game console at once; a cheat command needs devcommands.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (command == null || _commands.Exists(c => c.Name == command.Name))
            {
                Main.Log.LogWarning("Console command " + command?.Name + " is already added");
                return;
            }

            _commands.Add(command);
            Terminal.AddCommand(command.Name, command.Help, args =>
            {
                if (command.IsCheat && !Terminal.m_cheat)
                {
                    if (global::Console.instance != null)
                    {
                        global::Console.instance.Print("Cheats are not enabled: " + command.Name);
                    }

                    return;
                }

                command.Run(args);
            });
        }
    }
}
