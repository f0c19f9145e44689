/*
 * After the game builds a creature's drop list, the Postfix passes that same list object to
 * HunterDrops.AddTo, so anything added there becomes part of the returned drops.
 */
using System.Collections.Generic;
using EternalMeteor.Items;
using HarmonyLib;
using UnityEngine;

namespace EternalMeteor.Patches
{
    // Lets HunterDrops add to a creature's drop list.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class CharacterDropGenerateDropListPatch
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            HunterDrops.AddTo(__instance, __result);
        }
    }
}
