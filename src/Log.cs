/*
 * Prefixes each message with a bracketed category tag and writes it through the BepInEx log source
 * handed to Init. Before Init runs, every call is dropped without error because of the
 * null-conditional on the source. Debug lines print only once the verbose config entry exists and
 * is switched on. ErrorOnce remembers call-site names, so a failure that repeats at the same site
 * is logged a single time per session.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace EternalMeteor
{
    /// <summary>
    /// Every log line carries a category tag. Debug lines stay silent unless verbose logging is
    /// enabled in the config.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Category tags passed as the first argument; for example, Info(Log.Shield, "ready")
        /// prints "[Shield] ready".
        /// </summary>
        internal const string Meteor = "Meteor";
        internal const string Impact = "Impact";
        internal const string Shield = "Shield";
        internal const string Rock = "Rock";
        internal const string Assets = "Assets";
        internal const string Effects = "Effects";
        internal const string Config = "Config";
        internal const string Command = "Command";
        internal const string Map = "Map";
        internal const string Strange = "Strange";

        private static ManualLogSource s_source;

        // ConfigManager is bound after Init.
        internal static bool Verbose => ConfigManager.VerboseLogging != null && ConfigManager.VerboseLogging.Value;

        internal static void Init(ManualLogSource source)
        {
            s_source = source;
        }

        internal static void Info(string tag, string message) => s_source?.LogInfo($"[{tag}] {message}");

        internal static void Warning(string tag, string message) => s_source?.LogWarning($"[{tag}] {message}");

        internal static void Error(string tag, string message) => s_source?.LogError($"[{tag}] {message}");

        internal static void Debug(string tag, string message)
        {
            if (Verbose)
            {
                s_source?.LogInfo($"[{tag}] {message}");
            }
        }

        // One error line per call site per session, carrying the full exception.
        private static readonly HashSet<string> s_reportedFailures = new HashSet<string>();

        /// <summary>
        /// Uniqueness is keyed on site alone, not tag: HashSet.Add returns false for a site already
        /// recorded, so a second failure at "DomeVisual" writes nothing, whatever tag it carries.
        /// </summary>
        internal static void ErrorOnce(string tag, string site, Exception exception)
        {
            if (s_reportedFailures.Add(site))
            {
                s_source?.LogError($"[{tag}] {site} failed (later failures here are not logged): {exception}");
            }
        }
    }
}
