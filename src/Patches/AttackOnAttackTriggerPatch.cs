using EternalMeteor.Items;
using HarmonyLib;

namespace EternalMeteor.Patches
{
    // Records the ammo before the attack triggers and hands it to FreeShots afterwards.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class AttackOnAttackTriggerPatch
    {
        /// <summary>
        /// Harmony passes __state from Prefix to Postfix of the same call, so each shot compares
        /// its own before and after ammo.
        /// </summary>
        private static void Prefix(Attack __instance, out int __state)
        {
            __state = FreeShots.AmmoBefore(__instance);
        }

        private static void Postfix(Attack __instance, int __state)
        {
            FreeShots.AfterShot(__instance, __state);
        }
    }
}
