/*
 * Provides the shared harness for the game tests: one plug-in load per process, a world per test,
 * captured console output and a runner for the example program. Tests run one at a time, and the
 * Unload collection is ordered last. PluginFixture calls Plugin.Load, which starts the BepInEx
 * plug-ins and boots the game once. Each TestWorld then clears the captured output and loads a
 * world. On disposal it unloads the world and restores every setting plus the cheat and
 * resource-rate globals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("EternalMeteor.Tests.UnloadLast", "Tests")]

namespace EternalMeteor.Tests
{
    /// <summary>The game's state is static, so the tests that load a world share one collection.</summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>The plug-in, loaded once per process as BepInEx loads it, with its config in a scratch folder.</summary>
    public sealed class PluginFixture
    {
        public PluginFixture() => Plugin.Load();
    }

    /// <summary>Unloading the plug-in takes it away for good, so that collection runs last.</summary>
    public sealed class UnloadLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // OrderBy is stable, so other collections keep their order and only "Unload" moves to
            // the end.
            return testCollections.OrderBy(collection => collection.DisplayName == "Unload" ? 1 : 0);
        }
    }

    internal static class Plugin
    {
        internal const string Guid = "com.ixleria.eternalmeteor";

        private static bool s_loaded;

        internal static void Load()
        {
            // Guards against a second fixture, such as the class fixture in UnloadTests, loading
            // everything again.
            if (s_loaded)
            {
                return;
            }

            s_loaded = true;
            // The folder name carries the process id, and it becomes the working directory, so
            // files written by relative path stay apart between runs.
            string folder = Path.Combine(Path.GetTempPath(), "eternalmeteor-tests-" + Guid.GetHashCode().ToString("x") + "-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            // Capture is installed before the plug-ins start, so everything they print goes to the
            // buffer.
            Output.Capture();
            Chainloader.Start(AppContext.BaseDirectory);
            ValheimHost.Boot();
        }

        internal static GameObject GameObject => Chainloader.PluginInfos[Guid].Instance.gameObject;

        internal static ConfigFile Config => Chainloader.PluginInfos[Guid].Instance.Config;

        /// <summary>A setting changed as a player would in the config manager.</summary>
        internal static void Set(string section, string key, object value)
        {
            // Writing BoxedValue goes through the entry's setter, as a config-manager edit does;
            // the section and key must already exist.
            Config[new ConfigDefinition(section, key)].BoxedValue = value;
        }

        internal static object Get(string section, string key) => Config[new ConfigDefinition(section, key)].BoxedValue;

        internal static void ResetConfig()
        {
            foreach (ConfigDefinition key in Config.Keys.ToList())
            {
                // Sets every entry back to its default, taking a ToList copy of the keys first.
                Config[key].BoxedValue = Config[key].DefaultValue;
            }
        }
    }

    /// <summary>A world loaded for one test; leaving it puts the settings back to their defaults.</summary>
    internal sealed class TestWorld : IDisposable
    {
        internal TestWorld(WorldMode mode = WorldMode.ListenServer, bool admin = false, long worldUid = 5550123L)
        {
            // Clearing first means Log holds only output from this world's load onward.
            Output.Clear();
            ValheimHost.LoadWorld(mode, worldUid, admin: admin);
        }

        /// <summary>What the game printed since the world was loaded.</summary>
        internal string Log => Output.Text;

        internal static Player Player => global::Player.m_localPlayer;

        internal static void Run(float seconds) => Engine.Run(seconds);

        internal static void Command(string line) => global::Console.instance.TryRunCommand(line);

        /// <summary>A vanilla or custom prefab put into the world, as the game's spawn does.</summary>
        internal static GameObject Spawn(string prefab, Vector3 position)
        {
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        }

        internal static Vector3 Ground(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

        public void Dispose()
        {
            ValheimHost.UnloadWorld();
            Plugin.ResetConfig();
            // These globals live outside the config, so ResetConfig does not restore them.
            Terminal.m_cheat = false;
            Game.m_resourceRate = 1f;
        }
    }

    /// <summary>Standard output, kept for the tests to read.</summary>
    internal static class Output
    {
        private static readonly StringBuilder s_text = new StringBuilder();

        internal static string Text
        {
            get
            {
                // Every access to the buffer takes the same lock, so reads and writes from
                // different threads do not interleave.
                lock (s_text)
                {
                    return s_text.ToString();
                }
            }
        }

        internal static void Capture() => System.Console.SetOut(new Writer());

        internal static void Clear()
        {
            lock (s_text)
            {
                s_text.Clear();
            }
        }

        /// <summary>
        /// Only the char and string writes are overridden; TextWriter's other overloads funnel into
        /// Write(char).
        /// </summary>
        private sealed class Writer : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (s_text)
                {
                    s_text.Append(value);
                }
            }

            public override void Write(string value)
            {
                lock (s_text)
                {
                    s_text.Append(value);
                }
            }
        }
    }

    /// <summary>The example run as its own process: a fresh start of the game, as a player would make it.</summary>
    internal static class Example
    {
        internal static string Run(string workingDirectory, string input, params string[] arguments)
        {
            // Finds Example.dll by swapping the tests folder for example in this build's path.
            string dll = Path.Combine(AppContext.BaseDirectory.Replace(
                Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar,
                Path.DirectorySeparatorChar + "example" + Path.DirectorySeparatorChar), "Example.dll");
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(dll);
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }

            using Process process = Process.Start(start);
            process.StandardInput.Write(input);
            // Closing stdin after the input lets the example see end of input. The output is then
            // read to the end before waiting, for at most 60 s.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the example did not end");
            return output;
        }

        internal static string ScratchFolder()
        {
            // A new folder on each call, so example runs never share files.
            string folder = Path.Combine(Path.GetTempPath(), "eternalmeteor-example-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
