using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EternalMeteor.Commands;
using EternalMeteor.Items;
using EternalMeteor.Meteor;
using EternalMeteor.Protection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace EternalMeteor
{
    /// <summary>
    /// Entry point: binds the config, registers the meteor prefabs, the protection stone, the
    /// extra items and the console command, adds the meteor director (and on clients the dome
    /// and map visuals), and applies the Harmony patches.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // Client and server are expected to run the same mod version.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class EternalMeteorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so UnpatchAll(Guid) removes only this mod's
        /// patches.
        /// </summary>
        public const string Guid = "com.ixleria.eternalmeteor";
        public const string ModName = "EternalMeteor";
        public const string Version = "1.2.3";

        private Harmony _harmony;

        internal static EternalMeteorPlugin Instance { get; private set; }

        internal static bool IsHeadless { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log.Init(Logger);
            // A dedicated server has no graphics device; this flag gates every texture, icon and
            // visual component.
            IsHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

            // Config is bound first: asset, piece and item registration all read its values.
            ConfigManager.Bind(Config);
            AssetLoader.Init(Path.GetDirectoryName(Info.Location));
            MeteorPrefabs.Register();
            ProtectionPiece.Register();
            StrangeItems.Register(Config);
            CommandManager.Instance.AddConsoleCommand(new MeteorShowCommand());

            // The director runs on server and clients alike; only the dome and map visuals need a
            // screen.
            gameObject.AddComponent<MeteorDirector>();
            if (!IsHeadless)
            {
                gameObject.AddComponent<DomeVisual>();
                gameObject.AddComponent<MeteorMapPins>();
            }

            // Patches are applied last, after everything they call into has been registered.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(EternalMeteorPlugin).Assembly);
            Log.Info("Config", $"{ModName} {Version} loaded, {_harmony.GetPatchedMethods().Count()} game methods patched"
                + (IsHeadless ? ", on a dedicated server: visuals off" : string.Empty));
        }

        private void OnDestroy()
        {
            // Null when Awake threw before the patches were applied.
            _harmony?.UnpatchAll(Guid);
        }
    }
}
