// A small working replacement for BepInEx 5's plug-in types (BepInPlugin, BepInDependency,
// PluginInfo, Paths, BaseUnityPlugin), for this project's tests and example.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin as a plug-in: its GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = System.Version.TryParse(version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        /// <summary>The version, or null when the text is not one.</summary>
        public System.Version Version { get; }
    }

    /// <summary>Names a plug-in this one needs; only recorded, as plug-ins load in file order.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid)
        {
            DependencyGUID = guid;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>A loaded plug-in: its metadata, assembly file and component.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>The file path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>Where BepInEx keeps its files, under the current working directory.</summary>
    public static class Paths
    {
        /// <summary>BepInEx/config under the working directory, read at each use.</summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>
    /// The base of every plug-in: a component whose info, log source and config file are set up in
    /// its constructor, so that Awake can use them.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create " + type.FullName + ": it has no [BepInPlugin].");
            }

            // The chainloader registers the info before it adds the component; a plug-in added
            // some other way gets an info of its own.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || (object)info.Instance != null)
            {
                info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        /// <summary>The log source named after the plug-in.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>The plug-in's settings, in BepInEx/config/GUID.cfg.</summary>
        public ConfigFile Config { get; }
    }
}
