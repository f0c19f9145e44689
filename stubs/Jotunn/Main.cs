// A small working replacement for Jotunn's plug-in class (Jotunn.Main) and its network compatibility
// attribute (Jotunn.Utils), for this project's tests and example.
using System;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    /// <summary>
    /// Jotunn as a plug-in: the chainloader creates it before the plug-ins that depend on it, and its
    /// Awake hooks the managers into the game.
    /// </summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.26.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private static bool s_started;

        /// <summary>The "Jotunn" log source the managers write to.</summary>
        internal static ManualLogSource Log { get; } = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        /// <summary>Starts the managers, once per process: a second Jotunn object finds them running.</summary>
        private void Awake()
        {
            if (s_started)
            {
                return;
            }

            s_started = true;
            LocalizationManager.Instance.Init();
            PrefabManager.Instance.Init();
            ItemManager.Instance.Init();
            PieceManager.Instance.Init();
            SynchronizationManager.Instance.Init();
        }

        /// <summary>Calls each handler of an event; one that throws is logged and the rest still run.</summary>
        internal static void Raise(Delegate handlers, params object[] args)
        {
            foreach (Delegate handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Log.LogError("Exception in " + handler.Method.DeclaringType + "." + handler.Method.Name + ": " + e.InnerException);
                }
            }
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>Who must have the mod for a connection to be allowed.</summary>
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    /// <summary>How closely the versions of client and server must match.</summary>
    public enum VersionStrictness
    {
        Patch
    }

    /// <summary>A plug-in's network compatibility; only recorded, as the stand-in game checks no versions.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }

        public VersionStrictness EnforceSameVersion { get; }
    }
}
