/*
 * Declares every setting of the mod as a static BepInEx ConfigEntry field, binds each one from the
 * config file and then replaces values that still match earlier defaults. Bind must run before any
 * field is read. It first reads the existing file's first line to learn which build saved it, then
 * binds the meteor, impact, meteorite, protection, effects and debug entries, then calls
 * BindWeapons and BindArmour, and only after that MoveOldDefaults, which needs all those fields
 * set. The Admin, AdminInt and AdminBool helpers attach a value range where one is given, plus the
 * admin-only marker. The Parsed methods turn the string entries into lists when called and log
 * each entry that MeteorLoot, ItemRecipe or HunterLoot rejects.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using EternalMeteor.Logic;

namespace EternalMeteor
{
    // Every setting of the mod. Server-configurable entries are annotated for
    // Jotunn's synchronization: the server side values win on a dedicated
    // server, admin only entries are visible in the in-game configuration
    // manager but locked for anyone else.
    internal static class ConfigManager
    {
        /// <summary>
        /// Section names are written into the file as given, and the numeric prefix keeps them in
        /// this order wherever sections are listed by name. A key only has to be unique within its
        /// section, which is why Impact and Protection can both use the key "Radius".
        /// </summary>
        private const string MeteorSection = "1 - Meteors";
        private const string ImpactSection = "2 - Impact";
        private const string RockSection = "3 - Meteorite";
        private const string ProtectionSection = "4 - Protection stone";
        private const string EffectsSection = "5 - Effects";
        private const string DebugSection = "6 - Debug";
        private const string WeaponsSection = "7 - Strange weapons";
        private const string ArmourSection = "8 - Strange armor";

        /// <summary>
        /// Every entry field stays null until Bind assigns it. Readers go through .Value, which
        /// returns whatever the entry holds now, whether it came from the file, a clamp or a move
        /// in MoveOldDefaults.
        /// </summary>
        internal static ConfigEntry<bool> RandomMeteors;
        internal static ConfigEntry<float> MinIntervalMinutes;
        internal static ConfigEntry<float> MaxIntervalMinutes;
        internal static ConfigEntry<float> MinDistance;
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<float> FallSeconds;
        internal static ConfigEntry<bool> AllowOcean;
        internal static ConfigEntry<bool> MapPins;

        internal static ConfigEntry<float> ImpactRadius;
        internal static ConfigEntry<bool> KillPlayers;
        internal static ConfigEntry<bool> KillBosses;
        internal static ConfigEntry<bool> DestroyBuildings;
        internal static ConfigEntry<bool> BuildingsDropResources;
        internal static ConfigEntry<bool> DestroyNature;
        internal static ConfigEntry<float> CraterRadius;
        internal static ConfigEntry<float> CraterDepth;
        internal static ConfigEntry<float> CraterBurnSeconds;

        internal static ConfigEntry<float> MaterialChance;
        internal static ConfigEntry<string> Materials;
        internal static ConfigEntry<bool> FollowProgression;
        internal static ConfigEntry<int> MinPickaxeTier;
        internal static ConfigEntry<float> RockHealth;
        internal static ConfigEntry<float> StrangeOreChance;
        internal static ConfigEntry<int> StrangeOreMin;
        internal static ConfigEntry<int> StrangeOreMax;
        internal static ConfigEntry<string> StrangeOreKey;

        internal static ConfigEntry<float> ProtectionRadius;
        internal static ConfigEntry<float> BounceMargin;
        internal static ConfigEntry<int> StoneAmount;
        internal static ConfigEntry<int> FineWoodAmount;
        internal static ConfigEntry<int> CopperAmount;

        internal static ConfigEntry<bool> CameraShake;
        internal static ConfigEntry<bool> ScreenFlash;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<int> DebrisCount;
        internal static ConfigEntry<bool> AlwaysShowDome;
        internal static ConfigEntry<bool> WeaponLightning;
        internal static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// These are filled by BindWeapons, not by Bind's own body. The crossbow and the bow each
        /// get pierce, pierce per level, free-shot chance and cap, bleed chance and a recipe, while
        /// bleed duration and the loot chances are shared by both.
        /// </summary>
        internal static ConfigEntry<float> CrossbowPierce;
        internal static ConfigEntry<float> CrossbowPiercePerLevel;
        internal static ConfigEntry<float> CrossbowFreeShotChance;
        internal static ConfigEntry<int> CrossbowMaxFreeShots;
        internal static ConfigEntry<float> CrossbowBleedChance;
        internal static ConfigEntry<string> CrossbowRecipe;
        internal static ConfigEntry<float> BowPierce;
        internal static ConfigEntry<float> BowPiercePerLevel;
        internal static ConfigEntry<float> BowFreeShotChance;
        internal static ConfigEntry<int> BowMaxFreeShots;
        internal static ConfigEntry<float> BowBleedChance;
        internal static ConfigEntry<string> BowRecipe;
        internal static ConfigEntry<float> BleedSeconds;
        internal static ConfigEntry<float> BleedPercentPerSecond;
        internal static ConfigEntry<float> BleedBossDamagePerSecond;
        internal static ConfigEntry<float> TrophyChance;
        internal static ConfigEntry<float> RunestoneChance;
        internal static ConfigEntry<string> Runestones;

        internal static ConfigEntry<float> ArmourPerPiece;
        internal static ConfigEntry<float> ArmourPerLevel;
        internal static ConfigEntry<float> SetArmourBonus;
        internal static ConfigEntry<float> SetStaminaRegenBonus;
        internal static ConfigEntry<float> SetRunJumpStaminaReduction;
        internal static ConfigEntry<float> SetHealthRegenBonus;
        internal static ConfigEntry<bool> SetAntiFreezing;
        internal static ConfigEntry<float> SetFrostReduction;
        internal static ConfigEntry<float> ReflectFraction;
        internal static ConfigEntry<float> ReflectCooldownSeconds;
        internal static ConfigEntry<float> SoulTouchChance;
        internal static ConfigEntry<float> SoulMarkSeconds;
        internal static ConfigEntry<float> SoulMarkDamageBonus;
        internal static ConfigEntry<float> SoulTouchCooldownSeconds;
        internal static ConfigEntry<string> HelmetRecipe;
        internal static ConfigEntry<string> ChestRecipe;
        internal static ConfigEntry<string> LegsRecipe;

        /// <summary>
        /// Binds every entry, then moves stale defaults. Call it once at startup, before anything
        /// reads a field: a second call would add another sync handler, so each synchronization
        /// would be logged twice.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The version that wrote the config being loaded, before Bind writes this one (null on a first run).
            var savedBy = ConfigMigration.SavedBy(FirstLine(config.ConfigFilePath));

            // A bound entry keeps the value already in the file. The default given here only fills
            // a key the file lacks.
            RandomMeteors = AdminBool(config, MeteorSection, "RandomMeteors", true,
                "Meteors fall on their own near the players. Off leaves only the console commands.");
            // Each bound is ranged separately, from 1 to 1440. Both default to 30, which makes the
            // interval fixed. A file still holding 40 and 90 is handled in MoveOldDefaults.
            MinIntervalMinutes = Admin(config, MeteorSection, "MinIntervalMinutes", 30f, 1f, 1440f,
                "Shortest time between two random meteors, in real minutes.");
            MaxIntervalMinutes = Admin(config, MeteorSection, "MaxIntervalMinutes", 30f, 1f, 1440f,
                "Longest time between two random meteors, in real minutes. The same as the shortest makes the interval fixed.");
            MinDistance = Admin(config, MeteorSection, "MinDistance", 80f, 0f, 2000f,
                "A random meteor lands at least this far from the player it was aimed near, in metres.");
            MaxDistance = Admin(config, MeteorSection, "MaxDistance", 500f, 10f, 3000f,
                "A random meteor lands at most this far from the player it was aimed near, in metres.");
            FallSeconds = Admin(config, MeteorSection, "FallSeconds", 15f, 5f, 60f,
                "Seconds from the first flash in the sky to the impact: the warning time to run.");
            AllowOcean = AdminBool(config, MeteorSection, "AllowOcean", false,
                "Random meteors may land in the sea. Off makes them look for dry land.");
            MapPins = AdminBool(config, MeteorSection, "MapPins", true,
                "Every meteor crater and every meteorite not yet mined is marked on every player's map, also for players who join later.");

            // This is stored under the key "Radius" in the Impact section. Renaming the field
            // leaves the file key, and so players' saved values, untouched.
            ImpactRadius = Admin(config, ImpactSection, "Radius", 25f, 5f, 100f,
                "Radius of destruction in metres (25 = a circle 50 m wide). Everything alive dies and everything built is destroyed.");
            KillPlayers = AdminBool(config, ImpactSection, "KillPlayers", true, "Players caught in the impact die.");
            KillBosses = AdminBool(config, ImpactSection, "KillBosses", false, "Bosses caught in the impact die too.");
            DestroyBuildings = AdminBool(config, ImpactSection, "DestroyBuildings", true,
                "Build pieces (houses, ships, portals, wards...) caught in the impact are destroyed.");
            BuildingsDropResources = AdminBool(config, ImpactSection, "BuildingsDropResources", false,
                "Destroyed build pieces drop their materials. Off by default: a base would turn into a lag-inducing pile of items. Chests always spill what they hold.");
            DestroyNature = AdminBool(config, ImpactSection, "DestroyNature", true,
                "Trees, logs, rocks, ore deposits and bushes caught in the impact are destroyed.");
            CraterRadius = Admin(config, ImpactSection, "CraterRadius", 12f, 0f, 30f,
                "Radius of the crater in metres. 0 leaves the ground as it was.");
            CraterDepth = Admin(config, ImpactSection, "CraterDepth", 4f, 0f, 8f,
                "Depth of the crater in metres at its centre.");
            CraterBurnSeconds = Admin(config, ImpactSection, "CraterBurnSeconds", 60f, 0f, 600f,
                "Seconds the crater keeps burning after the impact; the meteorite cools down in the same time. 0 leaves no fire.");

            // MaterialChance is a per-material probability from 0 to 1. Materials below it is
            // bound with config.Bind directly, because a string entry takes no range, only the
            // admin marker.
            MaterialChance = Admin(config, RockSection, "MaterialChance", 0.30f, 0f, 1f,
                "Chance for each material to be in a meteorite (0.3 = 30 %). At least one is always there.");
            // ItemPrefab:minAmount:maxAmount:requiredGlobalKey (key optional), ';' separated. The
            // key is a boss kill and only applies when FollowProgression is on.
            Materials = config.Bind(RockSection, "Materials",
                "CopperOre:20:30:;TinOre:20:30:;Bronze:8:15:;IronScrap:20:30:defeated_gdking;SilverOre:15:25:defeated_bonemass;BlackMetalScrap:15:25:defeated_dragon;FlametalOreNew:10:20:defeated_queen",
                new ConfigDescription("Materials a meteorite can carry: ItemPrefab:min:max:requiredGlobalKey, separated by ';'. The key (a boss kill) is only checked when FollowProgression is on; leave it empty for always.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FollowProgression = AdminBool(config, RockSection, "FollowProgression", true,
                "Materials only appear once their boss is defeated (iron after The Elder, silver after Bonemass, black metal after Moder, flametal after The Queen).");
            MinPickaxeTier = AdminInt(config, RockSection, "MinPickaxeTier", 0, 0, 5,
                "Pickaxe tier needed to mine a meteorite (0 = stone or antler pickaxe, 1 = bronze, 2 = iron, 3 = black metal).");
            RockHealth = Admin(config, RockSection, "Health", 300f, 10f, 5000f,
                "How many pickaxe hits' worth of health a meteorite has.");
            StrangeOreChance = Admin(config, RockSection, "StrangeOreChance", 0.4f, 0f, 1f,
                "Share of meteorites that carry Strange ore, on top of their other materials (0.4 = 40 %). New meteors bring it at regular steps: with 0.4, every 2 or 3 meteors. A meteorite that fell before this version gets this chance once, when a player first comes near it.");
            // StrangeOreMin and StrangeOreMax are each ranged from 0 to 100 on their own.
            // MoveStrangeGearDefaults moves them only together, from 6-10 to the defaults of
            // 10-15.
            StrangeOreMin = AdminInt(config, RockSection, "StrangeOreMin", 10, 0, 100,
                "Fewest pieces of Strange ore in a meteorite that carries it.");
            StrangeOreMax = AdminInt(config, RockSection, "StrangeOreMax", 15, 0, 100,
                "Most pieces of Strange ore in a meteorite that carries it. 0 leaves Strange ore out of meteorites.");
            // Unlike the numeric entries, this string has no acceptable values, so any text is
            // kept as written, an empty string included.
            StrangeOreKey = config.Bind(RockSection, "StrangeOreKey", "defeated_dragon",
                new ConfigDescription("Boss key that unlocks Strange ore in meteorites when FollowProgression is on (defeated_dragon = after Moder). Empty for always. A meteor called with meteorshow while devcommands is on skips it.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // The key "Radius" appears again, here in the Protection section. Its range of 10 to
            // 200 is independent of the impact radius range of 5 to 100.
            ProtectionRadius = Admin(config, ProtectionSection, "Radius", 60f, 10f, 200f,
                "Radius protected by an EternalMeteor stone, in metres (60 = a circle 120 m wide).");
            // The field is BounceMargin, but in the file and the configuration manager the key
            // reads "BounceDistance".
            BounceMargin = Admin(config, ProtectionSection, "BounceDistance", 8f, 2f, 100f,
                "A meteor bounced by a dome lands this many metres past its edge, and always beyond the crater radius, so its crater never digs under the dome.");
            // The three build amounts range from 0 to 999, so a value of 0 passes the clamp
            // unchanged.
            StoneAmount = AdminInt(config, ProtectionSection, "Stone", 10, 0, 999,
                "Stone needed to build the protection stone.");
            FineWoodAmount = AdminInt(config, ProtectionSection, "FineWood", 5, 0, 999,
                "Fine wood needed to build the protection stone.");
            CopperAmount = AdminInt(config, ProtectionSection, "Copper", 4, 0, 999,
                "Copper needed to build the protection stone.");

            // The effects and debug entries pass no ConfigurationManagerAttributes, so they are
            // not admin only. Each player keeps their own values here.
            CameraShake = config.Bind(EffectsSection, "CameraShake", true,
                "The camera shakes as a meteor comes down and lands.");
            ScreenFlash = config.Bind(EffectsSection, "ScreenFlash", true,
                "A white flash when a meteor lands close to you.");
            // Volume and Debris take a range without the admin marker. A file value of 1.5 loads
            // as 1, and a debris count of 80 loads as 60.
            Volume = config.Bind(EffectsSection, "Volume", 1.0f, new ConfigDescription("Volume of the meteor sounds.", new AcceptableValueRange<float>(0f, 1f)));
            DebrisCount = config.Bind(EffectsSection, "Debris", 18, new ConfigDescription("Burning rocks thrown by an impact.", new AcceptableValueRange<int>(0, 60)));
            AlwaysShowDome = config.Bind(EffectsSection, "AlwaysShowDome", false,
                "Show the protection domes all the time. Off shows them only for a few seconds after a meteor hits them.");
            WeaponLightning = config.Bind(EffectsSection, "WeaponLightning", true,
                "Red lightning crackles over a loaded Strange crossbow and a drawn Strange bow.");
            VerboseLogging = config.Bind(DebugSection, "VerboseLogging", false,
                "Log extra detail, such as every object an impact destroys.");

            // Weapons and armour must be bound before MoveOldDefaults, because the migration reads
            // ArmourPerPiece, BowPierce, CrossbowPierce and every recipe entry. If it ran earlier,
            // those fields would still be null.
            BindWeapons(config);
            BindArmour(config);
            // savedBy was read from the file before any Bind call, so it names the build that
            // wrote the values now loaded, not the running one.
            MoveOldDefaults(savedBy);

            // The handler only logs. InitialSynchronization tells the first receipt of server
            // values apart from later updates. The subscription is never removed.
            SynchronizationManager.OnConfigurationSynchronized += (_, synced) =>
                Log.Info("Config", synced.InitialSynchronization ? "received the server's settings" : "server settings updated");
        }

        // The materials the config spells out; entries that cannot be read are logged and left out.
        internal static System.Collections.Generic.List<LootMaterial> ParsedMaterials()
        {
            // Materials.Value is parsed afresh on each call, so the result follows the entry's
            // current value. MeteorLoot.ParseMaterials adds each entry it cannot read to the
            // ignored list. Each of those becomes one warning, and the returned list holds only
            // the entries that parsed.
            var ignored = new System.Collections.Generic.List<string>();
            var parsed = MeteorLoot.ParseMaterials(Materials.Value, ignored);
            foreach (var entry in ignored)
                Log.Warning("Config", $"ignored material entry \"{entry}\" (expected ItemPrefab:min:max:key)");
            return parsed;
        }

        // An item-amount recipe: ItemPrefab:amount:amountPerLevel, ';' separated.
        internal static System.Collections.Generic.List<RecipePart> ParsedRecipe(ConfigEntry<string> recipe)
        {
            // One method serves all five recipe entries. Definition.Key names the entry in the
            // warning, so a bad piece of BowRecipe is logged as an ignored BowRecipe entry
            // together with its text.
            var ignored = new System.Collections.Generic.List<string>();
            var parsed = ItemRecipe.Parse(recipe.Value, ignored);
            foreach (var entry in ignored)
                Log.Warning("Config", $"ignored {recipe.Definition.Key} entry \"{entry}\" (expected ItemPrefab:amount:amountPerLevel)");
            return parsed;
        }

        // The Strange crossbow and bow, their bleeding and their loot.
        private static void BindWeapons(ConfigFile config)
        {
            // Every weapon number is admin only and ranged. MoveStrangeGearDefaults moves files
            // still holding 130 for the crossbow, 54 for the bow or 20 for armour per piece to the
            // current defaults.
            CrossbowPierce = Admin(config, WeaponsSection, "CrossbowPierce", 180f, 1f, 1000f,
                "Pierce damage of the Strange crossbow, before its bolt's.");
            CrossbowPiercePerLevel = Admin(config, WeaponsSection, "CrossbowPiercePerLevel", 4f, 0f, 100f,
                "Pierce damage the Strange crossbow gains with each upgrade.");
            CrossbowFreeShotChance = Admin(config, WeaponsSection, "CrossbowFreeShotChance", 0.6f, 0f, 1f,
                "Chance that a crossbow shot spends no bolt and leaves the crossbow loaded (0.6 = 60 %).");
            CrossbowMaxFreeShots = AdminInt(config, WeaponsSection, "CrossbowMaxFreeShots", 2, 0, 10,
                "Most free crossbow shots in a row: with 2, one load fires at most 3 bolts.");
            CrossbowBleedChance = Admin(config, WeaponsSection, "CrossbowBleedChance", 0.6f, 0f, 1f,
                "Chance that a crossbow hit makes its target bleed (0.6 = 60 %).");
            // In "EternalMeteor_StrangeIngot:80:40", 80 is the amount for the first craft and 40
            // is added for each upgrade. MoveStrangeGearDefaults moves files still holding 12:6 or
            // 45:23 ingots here.
            CrossbowRecipe = config.Bind(WeaponsSection, "CrossbowRecipe",
                "EternalMeteor_StrangeIngot:80:40;FineWood:10:5;Silver:6:3;WolfPelt:4:2",
                new ConfigDescription("Strange crossbow recipe at a level 3 forge: ItemPrefab:amount:amountPerLevel separated by ';'. The second number is the cost of each upgrade.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            BowPierce = Admin(config, WeaponsSection, "BowPierce", 60f, 1f, 1000f,
                "Pierce damage of the Strange bow, before its arrow's.");
            BowPiercePerLevel = Admin(config, WeaponsSection, "BowPiercePerLevel", 3f, 0f, 100f,
                "Pierce damage the Strange bow gains with each upgrade.");
            BowFreeShotChance = Admin(config, WeaponsSection, "BowFreeShotChance", 0.6f, 0f, 1f,
                "Chance that a bow shot spends no arrow (0.6 = 60 %).");
            BowMaxFreeShots = AdminInt(config, WeaponsSection, "BowMaxFreeShots", 2, 0, 10,
                "Most free bow shots in a row.");
            BowBleedChance = Admin(config, WeaponsSection, "BowBleedChance", 0.6f, 0f, 1f,
                "Chance that a bow hit makes its target bleed (0.6 = 60 %).");
            BowRecipe = config.Bind(WeaponsSection, "BowRecipe",
                "EternalMeteor_StrangeIngot:80:40;FineWood:8:4;Silver:4:2;WolfPelt:2:1",
                new ConfigDescription("Strange bow recipe at a level 3 forge, written as CrossbowRecipe.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            BleedSeconds = Admin(config, WeaponsSection, "BleedSeconds", 10f, 1f, 60f,
                "Seconds a bleeding lasts. A bleeding target cannot start bleeding again until it ends.");
            // As a worked number: at 1.5 % a second, a creature with 200 maximum health loses 3
            // health each second, so 30 over the default 10 seconds.
            BleedPercentPerSecond = Admin(config, WeaponsSection, "BleedPercentPerSecond", 1.5f, 0f, 20f,
                "Share of its maximum health a bleeding creature or player loses every second, in % (1.5 = 15 % over 10 s).");
            BleedBossDamagePerSecond = Admin(config, WeaponsSection, "BleedBossDamagePerSecond", 1.5f, 0f, 100f,
                "Damage a bleeding boss takes every second, a flat amount.");
            TrophyChance = Admin(config, WeaponsSection, "TrophyChance", 0.5f, 0f, 1f,
                "A creature killed by the Strange crossbow or bow, or by their bleeding, drops its head (trophy) with at least this chance (0.5 = 50 %). Creatures whose own chance is higher keep it.");
            // The default Runestones weights that follow add up to 100 (40+28+17+9+4+2), so each
            // default weight matches the percentage its description gives.
            RunestoneChance = Admin(config, WeaponsSection, "RunestoneChance", 0.35f, 0f, 1f,
                "Chance that a creature killed by the Strange crossbow or bow, or by their bleeding, drops one Epic Loot runestone (0.35 = 35 %). Needs Epic Loot; without it no runestone drops and everything else works the same.");
            // ItemPrefab:weight, ';' separated.
            Runestones = config.Bind(WeaponsSection, "Runestones",
                "RunestoneMagic:40;RunestoneRare:28;RunestoneEpic:17;RunestoneLegendary:9;RunestoneMythic:4;RunestoneAncient:2",
                new ConfigDescription("Which runestone drops and how often: ItemPrefab:weight separated by ';' (by default Magic 40, Rare 28, Epic 17, Legendary 9, Mythic 4, Ancient 2). Prefabs this game does not have are left out.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Binds the Strange armour numbers and recipes. The file keys use the "Armor" spelling
        /// (ArmorPerPiece, SetArmorBonus), while the fields use "Armour".
        /// </summary>
        private static void BindArmour(ConfigFile config)
        {
            ArmourPerPiece = Admin(config, ArmourSection, "ArmorPerPiece", 25f, 0f, 200f,
                "Armor of each Strange piece (helmet, breastplate, greaves), as the silver armor.");
            ArmourPerLevel = Admin(config, ArmourSection, "ArmorPerLevel", 2f, 0f, 50f,
                "Armor each piece gains with each upgrade.");
            // The set bonuses are fractions from 0 to 1, so 0.10 means +10 % and the clamp never
            // lets one pass 100 %.
            SetArmourBonus = Admin(config, ArmourSection, "SetArmorBonus", 0.10f, 0f, 1f,
                "With the three pieces on: extra armor (0.1 = +10 %).");
            SetStaminaRegenBonus = Admin(config, ArmourSection, "SetStaminaRegenBonus", 0.15f, 0f, 1f,
                "With the three pieces on: faster stamina regeneration (0.15 = +15 %).");
            SetRunJumpStaminaReduction = Admin(config, ArmourSection, "SetRunJumpStaminaReduction", 0.15f, 0f, 1f,
                "With the three pieces on: less stamina spent running and jumping (0.15 = -15 %).");
            SetHealthRegenBonus = Admin(config, ArmourSection, "SetHealthRegenBonus", 0.15f, 0f, 1f,
                "With the three pieces on: faster health regeneration (0.15 = +15 %).");
            SetAntiFreezing = AdminBool(config, ArmourSection, "SetAntiFreezing", true,
                "With the three pieces on: the cold of mountains and nights never freezes you.");
            SetFrostReduction = Admin(config, ArmourSection, "SetFrostReduction", 0.15f, 0f, 1f,
                "With the three pieces on: less frost damage (0.15 = -15 %), on top of any other frost resistance.");
            ReflectFraction = Admin(config, ArmourSection, "ReflectFraction", 0.25f, 0f, 1f,
                "With the three pieces on: the next hit you take sends this share of its damage back to the attacker (0.25 = 25 %). You still take the hit.");
            // ReflectCooldownSeconds and SoulTouchCooldownSeconds both default to 300 s, which is
            // five minutes. Both range from 1 s to 3600 s, one hour.
            ReflectCooldownSeconds = Admin(config, ArmourSection, "ReflectCooldownSeconds", 300f, 1f, 3600f,
                "Seconds before the armor reflects a hit again.");
            SoulTouchChance = Admin(config, ArmourSection, "SoulTouchChance", 0.4f, 0f, 1f,
                "With the three pieces on: chance that a hit does nothing to you and marks its attacker (0.4 = 40 %).");
            SoulMarkSeconds = Admin(config, ArmourSection, "SoulMarkSeconds", 5f, 1f, 60f,
                "Seconds the soul mark stays on the attacker.");
            // SoulMarkDamageBonus is the one armour fraction allowed above 1: up to 2, meaning
            // +200 %.
            SoulMarkDamageBonus = Admin(config, ArmourSection, "SoulMarkDamageBonus", 0.15f, 0f, 2f,
                "Extra damage a marked attacker takes from everything (0.15 = +15 %).");
            SoulTouchCooldownSeconds = Admin(config, ArmourSection, "SoulTouchCooldownSeconds", 300f, 1f, 3600f,
                "Seconds before the soul touch can happen again.");
            // The three armour recipes share the crossbow's format. MoveStrangeGearDefaults checks
            // each of them against two older defaults.
            HelmetRecipe = config.Bind(ArmourSection, "HelmetRecipe",
                "EternalMeteor_StrangeIngot:80:40;Silver:3:2;WolfPelt:2:1",
                new ConfigDescription("Strange helmet recipe at a level 3 forge: ItemPrefab:amount:amountPerLevel separated by ';'.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ChestRecipe = config.Bind(ArmourSection, "ChestRecipe",
                "EternalMeteor_StrangeIngot:80:40;Silver:5:3;WolfPelt:4:2",
                new ConfigDescription("Strange chest recipe, written as HelmetRecipe.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LegsRecipe = config.Bind(ArmourSection, "LegsRecipe",
                "EternalMeteor_StrangeIngot:80:40;Silver:4:2;WolfPelt:3:2",
                new ConfigDescription("Strange legs recipe, written as HelmetRecipe.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // Some config files still carry values that older versions left as their defaults.
        // A file written by an earlier version than a changed default moves over to the new one; a
        // file written by a later version is kept, because the value is one the player chose.
        private static void MoveOldDefaults(Version savedBy)
        {
            // The Strange gear move runs first and on every call, so the early return below only
            // skips the interval move.
            MoveStrangeGearDefaults(savedBy);
            // ConfigMigration.MovesInterval decides from the saved build and both current values.
            // The two bounds are then moved together, never one alone.
            if (!ConfigMigration.MovesInterval(savedBy, MinIntervalMinutes.Value, MaxIntervalMinutes.Value))
                return;
            // DefaultValue is typed object, so it is unboxed with a cast to float. It holds the 30
            // given in Bind.
            MinIntervalMinutes.Value = (float)MinIntervalMinutes.DefaultValue;
            MaxIntervalMinutes.Value = (float)MaxIntervalMinutes.DefaultValue;
            // The old 40 and 90 are fixed text, and the new values are formatted without decimals.
            // With the current defaults this reads "MinIntervalMinutes 40 -> 30,
            // MaxIntervalMinutes 90 -> 30".
            Log.Info("Config", $"config from v{savedBy} still had the old meteor interval: MinIntervalMinutes 40 -> "
                + $"{MinIntervalMinutes.Value:0}, MaxIntervalMinutes 90 -> {MaxIntervalMinutes.Value:0}");
        }

        private static void MoveStrangeGearDefaults(Version savedBy)
        {
            // Each successful Move appends one description here, so all moved entries end up in a
            // single log line at the end.
            var moved = new System.Collections.Generic.List<string>();

            // Defaults that changed when the Strange gear was reworked.
            var untilStrange = ConfigMigration.StrangeGearChanged;
            // Each call hands MovesDefault the entry's current value, the older default it is
            // matched against and untilStrange, the build that marks that older default. The next
            // block does the same with untilRaised.
            Move(ArmourPerPiece, 20f, untilStrange, savedBy, moved);
            Move(BowPierce, 54f, untilStrange, savedBy, moved);
            Move(CrossbowPierce, 130f, untilStrange, savedBy, moved);
            Move(CrossbowRecipe, "EternalMeteor_StrangeIngot:12:6;FineWood:10:5;Silver:6:3;WolfPelt:4:2", untilStrange, savedBy, moved);
            Move(BowRecipe, "EternalMeteor_StrangeIngot:10:5;FineWood:8:4;Silver:4:2;WolfPelt:2:1", untilStrange, savedBy, moved);
            Move(HelmetRecipe, "EternalMeteor_StrangeIngot:8:4;Silver:3:2;WolfPelt:2:1", untilStrange, savedBy, moved);
            Move(ChestRecipe, "EternalMeteor_StrangeIngot:15:8;Silver:5:3;WolfPelt:4:2", untilStrange, savedBy, moved);
            Move(LegsRecipe, "EternalMeteor_StrangeIngot:12:6;Silver:4:2;WolfPelt:3:2", untilStrange, savedBy, moved);

            // Recipe defaults that changed when the recipes were raised.
            var untilRaised = ConfigMigration.RecipesRaised;
            // The recipes are checked a second time against a different older default. A recipe
            // already moved above now holds its DefaultValue, so this call sees that value, not
            // the one read from the file.
            Move(CrossbowRecipe, "EternalMeteor_StrangeIngot:45:23;FineWood:10:5;Silver:6:3;WolfPelt:4:2", untilRaised, savedBy, moved);
            Move(BowRecipe, "EternalMeteor_StrangeIngot:35:18;FineWood:8:4;Silver:4:2;WolfPelt:2:1", untilRaised, savedBy, moved);
            Move(HelmetRecipe, "EternalMeteor_StrangeIngot:30:15;Silver:3:2;WolfPelt:2:1", untilRaised, savedBy, moved);
            Move(ChestRecipe, "EternalMeteor_StrangeIngot:30:15;Silver:5:3;WolfPelt:4:2", untilRaised, savedBy, moved);
            Move(LegsRecipe, "EternalMeteor_StrangeIngot:30:15;Silver:4:2;WolfPelt:3:2", untilRaised, savedBy, moved);

            // Both bounds must qualify before either is touched, so a file with a min of 6 but a
            // chosen max of 12 keeps both values. Unlike MovesDefault, MovesStrangeDefault is
            // passed no changed-in build.
            if (ConfigMigration.MovesStrangeDefault(savedBy, StrangeOreMin.Value, 6)
                && ConfigMigration.MovesStrangeDefault(savedBy, StrangeOreMax.Value, 10))
            {
                StrangeOreMin.Value = (int)StrangeOreMin.DefaultValue;
                StrangeOreMax.Value = (int)StrangeOreMax.DefaultValue;
                // With the defaults of 10 and 15, this logs "StrangeOreMin/Max 6-10 -> 10-15". The
                // 6 and 10 are constants placed in the interpolation.
                moved.Add($"StrangeOreMin/Max {6}-{10} -> {StrangeOreMin.Value}-{StrangeOreMax.Value}");
            }

            // StrangeOreKey moves from defeated_bonemass to its default of defeated_dragon. It is
            // judged against ConfigMigration.StrangeOreKeyChanged rather than the gear builds
            // above.
            if (ConfigMigration.MovesDefault(savedBy, ConfigMigration.StrangeOreKeyChanged, StrangeOreKey.Value, "defeated_bonemass"))
            {
                StrangeOreKey.Value = (string)StrangeOreKey.DefaultValue;
                moved.Add($"StrangeOreKey defeated_bonemass -> {StrangeOreKey.Value}");
            }

            // Nothing is logged when no entry moved.
            if (moved.Count > 0)
                Log.Info("Config", $"config from v{savedBy} still had the Strange gear defaults of a test build: {string.Join("; ", moved)}");
        }

        // Moves the entry to its new default when it still holds the default of the build it was written by.
        private static void Move<T>(ConfigEntry<T> entry, T oldDefault, Version changedIn, Version savedBy,
            System.Collections.Generic.List<string> moved)
        {
            // The method is generic, so one helper serves both the float and the string entries. T
            // is inferred from the entry, so oldDefault must match it: 20f for a float entry, not
            // 20.
            if (!ConfigMigration.MovesDefault(savedBy, changedIn, entry.Value, oldDefault))
                return;
            // Setting Value runs the entry's clamp and, with BepInEx's default of saving on every
            // set, writes the moved value back to the file.
            entry.Value = (T)entry.DefaultValue;
            // Each description gives the key, the old value and the new one, for example
            // "BowPierce 54 -> 60" or "ArmorPerPiece 20 -> 25". Recipe strings appear in full.
            moved.Add($"{entry.Definition.Key} {oldDefault} -> {entry.Value}");
        }

        // The runestone weights the config spells out; entries that cannot be read are logged and left out.
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> ParsedRunestones()
        {
            // HunterLoot.ParseWeights reads Runestones.Value on each call. Each entry it cannot
            // read becomes one warning and is left out of the returned pairs of prefab name and
            // weight.
            var ignored = new System.Collections.Generic.List<string>();
            var parsed = HunterLoot.ParseWeights(Runestones.Value, ignored);
            foreach (var entry in ignored)
                Log.Warning("Config", $"ignored Runestones entry \"{entry}\" (expected ItemPrefab:weight)");
            return parsed;
        }

        // The first line of the file, which carries the version that saved it; null when the file does
        // not exist yet.
        private static string FirstLine(string path)
        {
            // File.Exists guards ReadLines, which throws on a missing file. ReadLines reads lazily
            // and FirstOrDefault stops after one line, so only the header is read. An existing but
            // empty file also yields null.
            return System.IO.File.Exists(path) ? System.IO.File.ReadLines(path).FirstOrDefault() : null;
        }

        /// <summary>
        /// Binds a float entry with an inclusive range and the admin-only marker. BepInEx clamps
        /// any value outside the range, so a file holding 0.5 for MinIntervalMinutes loads as 1.
        /// </summary>
        private static ConfigEntry<float> Admin(ConfigFile config, string section, string key, float value, float min, float max, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// The same as Admin, for int entries. For MinPickaxeTier, the range of 0 to 5 keeps any
        /// file value within those tiers.
        /// </summary>
        private static ConfigEntry<int> AdminInt(ConfigFile config, string section, string key, int value, int min, int max, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Bools get no range, so AcceptableValues is null and only the admin marker is attached.
        /// </summary>
        private static ConfigEntry<bool> AdminBool(ConfigFile config, string section, string key, bool value, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
