// The host's part, as BepInEx and the game would play it: the chainloader loads the plug-ins built beside
// this program, the stand-in game loads a world (a listen server with a local player, or with -nographics a
// dedicated server), and each line typed on standard input runs in the game's console while the game
// advances in real time at 50 frames a second. Ends on "quit" or at the end of input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private const float FrameSeconds = 0.02f;

    private static void Main(string[] args)
    {
        bool headless = Array.IndexOf(args, "-nographics") >= 0;
        Chainloader.Start(AppContext.BaseDirectory);
        ValheimHost.LoadWorld(headless ? WorldMode.DedicatedServer : WorldMode.ListenServer);

        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            for (string line; (line = System.Console.In.ReadLine()) != null;)
            {
                lines.Add(line);
            }

            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        long frames = 0;
        while (!lines.IsCompleted)
        {
            while (lines.TryTake(out string line))
            {
                if (line.Trim() == "quit")
                {
                    return;
                }

                Console.instance.TryRunCommand(line);
            }

            Engine.Frame(FrameSeconds);
            frames++;
            int ahead = (int)(frames * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
            if (ahead > 0)
            {
                Thread.Sleep(ahead);
            }
        }
    }
}
