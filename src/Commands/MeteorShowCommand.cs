/*
 * Console command that drops a meteor on the local player's position. A server launches it
 * directly, an admin or host client sends a network request, and any other client gets a localized
 * refusal. After a launch or request it logs who called it and prints the configured fall time;
 * the Print helper localizes a token with its arguments and does nothing when there is no console.
 */
using EternalMeteor.Meteor;
using Jotunn.Entities;

namespace EternalMeteor.Commands
{
    /// <summary>
    /// Drops a meteor on the console player. The server launches it itself; an admin client asks the
    /// server for it; anyone else is refused.
    /// </summary>
    internal sealed class MeteorShowCommand : ConsoleCommand
    {
        public override string Name { get { return "meteorshow"; } }

        public override string Help { get { return "A meteor falls on your position. Host or admin only."; } }

        public override bool IsNetwork { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                Print("$em_cmd_noplayer");
                return;
            }

            // Whether cheats are on travels with the launch.
            bool cheat = Terminal.m_cheat;

            if (ZNet.instance.IsServer())
            {
                // The local UID goes along as the requester, and the source label gains
                // "devcommands" when cheats are on.
                MeteorDirector.Instance.Launch(player.transform.position, ZNet.GetUID(),
                    cheat ? "meteorshow, devcommands" : "meteorshow", cheat);
            }
            else if (ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                MeteorNetwork.Request(player.transform.position, cheat);
            }
            else
            {
                Print("$em_cmd_notadmin");
                // Returning here keeps a refused call out of the log and away from the launched
                // message.
                return;
            }

            Log.Info("Command", "meteorshow by " + player.GetPlayerName());
            // The fall time is rounded to whole seconds, so 12.6 prints as "13".
            Print("$em_cmd_launched", ConfigManager.FallSeconds.Value.ToString("0"));
        }

        private static void Print(string token, params string[] words)
        {
            if (Console.instance != null)
            {
                Console.instance.Print(Localization.instance.Localize(token, words));
            }
        }
    }
}
