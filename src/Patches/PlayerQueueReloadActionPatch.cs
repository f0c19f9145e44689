using EternalMeteor.Items;
using HarmonyLib;

namespace EternalMeteor.Patches
{
    // Tells FreeShots when the player queues a reload.
    [HarmonyPatch(typeof(Player), nameof(Player.QueueReloadAction))]
    internal static class PlayerQueueReloadActionPatch
    {
        /// <summary>
        /// Postfix: runs after the game has queued the reload.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            FreeShots.Reloading(__instance);
        }
    }
}
