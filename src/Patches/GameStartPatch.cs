using EternalMeteor.Meteor;
using HarmonyLib;

namespace EternalMeteor.Patches
{
    // Registers the meteor network handlers when the game starts.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        /// <summary>
        /// Runs after Game.Start, on server and clients alike.
        /// </summary>
        private static void Postfix()
        {
            MeteorNetwork.Register();
        }
    }
}
