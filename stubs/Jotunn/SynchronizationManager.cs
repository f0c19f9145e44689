// A small working replacement for Jotunn's SynchronizationManager (Jotunn.Managers), for this project's
// tests and example: the server sends the admin-only config entries of every loaded plug-in to each peer
// that joins and each change to everybody; a client takes them from the server.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    /// <summary>Tells whether a synchronization was the first from the server in this world.</summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization)
        {
            InitialSynchronization = initialSynchronization;
        }

        public bool InitialSynchronization { get; }
    }

    /// <summary>
    /// Keeps the clients' admin-only settings at the server's values, through the routed call
    /// "JotunnConfigSync" with one ZPackage: int count, then per entry the plug-in's GUID, the section,
    /// the key and the serialized value (four strings).
    /// </summary>
    public class SynchronizationManager
    {
        internal const string RpcName = "JotunnConfigSync";

        private static SynchronizationManager s_instance;

        private readonly HashSet<ConfigFile> _watched = new HashSet<ConfigFile>();

        private bool _synchronized;

        public static SynchronizationManager Instance => s_instance ?? (s_instance = new SynchronizationManager());

        /// <summary>Raised on a client after the server's values are applied.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal void Init()
        {
            GameEvents.WorldLoaded += OnWorldLoaded;
        }

        /// <summary>Whether the entry carries ConfigurationManagerAttributes with IsAdminOnly.</summary>
        internal static bool IsAdminOnly(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);

        /// <summary>A package of the entries, in the layout above; entries of no loaded plug-in are left out.</summary>
        internal static ZPackage Pack(IEnumerable<ConfigEntryBase> entries)
        {
            List<(string Guid, ConfigEntryBase Entry)> owned = new List<(string, ConfigEntryBase)>();
            foreach (ConfigEntryBase entry in entries)
            {
                PluginInfo owner = LoadedPlugins().FirstOrDefault(info => info.Instance.Config == entry.ConfigFile);
                if (owner != null)
                {
                    owned.Add((owner.Metadata.GUID, entry));
                }
            }

            ZPackage package = new ZPackage();
            package.Write(owned.Count);
            foreach ((string guid, ConfigEntryBase entry) in owned)
            {
                package.Write(guid);
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }

            return package;
        }

        private static IEnumerable<PluginInfo> LoadedPlugins() =>
            Chainloader.PluginInfos.Values.Where(info => info.Instance != null).ToList();

        private static IEnumerable<ConfigEntryBase> AdminOnlyEntries() =>
            LoadedPlugins().SelectMany(info => info.Instance.Config.Keys.Select(key => info.Instance.Config[key]))
                .Where(IsAdminOnly).ToList();

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Registers the call in the new world; a server also greets joining peers and watches changes.</summary>
        private void OnWorldLoaded()
        {
            _synchronized = false;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            rpc.Register<ZPackage>(RpcName, OnPackage);
            if (IsServer)
            {
                rpc.m_onNewPeer += peer => rpc.InvokeRoutedRPC(peer, RpcName, Pack(AdminOnlyEntries()));
            }

            foreach (PluginInfo info in LoadedPlugins())
            {
                if (_watched.Add(info.Instance.Config))
                {
                    info.Instance.Config.SettingChanged += OnSettingChanged;
                }
            }
        }

        /// <summary>On the server, a changed admin-only entry goes to everybody.</summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (IsServer && ZRoutedRpc.instance != null && IsAdminOnly(args.ChangedSetting))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, Pack(new[] { args.ChangedSetting }));
            }
        }

        /// <summary>
        /// On a client, from the server peer only: sets the admin-only entries named in the package (their
        /// SettingChanged handlers run; the local file is not rewritten), then raises OnConfigurationSynchronized.
        /// </summary>
        private void OnPackage(long sender, ZPackage package)
        {
            if (ZNet.instance == null || IsServer)
            {
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || server.m_uid != sender)
            {
                Main.Log.LogWarning("Ignored config synchronization from peer " + sender + ": it is not the server");
                return;
            }

            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string guid = package.ReadString();
                ConfigDefinition definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                string value = package.ReadString();
                ConfigFile config = Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null
                    ? info.Instance.Config
                    : null;
                if (config == null || !config.Keys.Contains(definition) || !IsAdminOnly(config[definition]))
                {
                    continue;
                }

                bool save = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
                try
                {
                    config[definition].SetSerializedValue(value);
                }
                finally
                {
                    config.SaveOnConfigSet = save;
                }
            }

            bool initial = !_synchronized;
            _synchronized = true;
            Main.Raise(OnConfigurationSynchronized, this, new ConfigurationSynchronizationEventArgs(initial));
        }
    }
}
