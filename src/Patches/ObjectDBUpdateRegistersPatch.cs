using EternalMeteor.Meteor;
using HarmonyLib;

namespace EternalMeteor.Patches
{
    // Adds the meteor terrain operations whenever the object database rebuilds its registers.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    internal static class ObjectDBUpdateRegistersPatch
    {
        /// <summary>
        /// Runs after every rebuild, because each one replaces the registers and would drop the
        /// operations.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            MeteorPrefabs.AddTerrainOps(__instance);
        }
    }
}
