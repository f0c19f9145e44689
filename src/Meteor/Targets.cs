/*
 * Chooses what the strike does to an object by looking at its components in a fixed order.
 * Excluded objects come first, then characters, then build pieces with WearNTear, then trees,
 * logs, destructibles, mine rocks and pickables. Anything else is spared. The strike uses this on
 * live objects and WorldScan uses it on prefabs, so both choose the same way.
 */
using EternalMeteor.Logic;
using EternalMeteor.Protection;
using UnityEngine;

namespace EternalMeteor.Meteor
{
    // What the strike does to a given object.
    internal static class Targets
    {
        internal static Fate FateOf(GameObject root)
        {
            if (root == null || IsExcluded(root))
            {
                return Fate.Spare;
            }

            var character = root.GetComponent<Character>();
            if (character != null)
            {
                // Bosses are checked before players, and both checks apply only to characters.
                if (character.IsBoss() && !ConfigManager.KillBosses.Value)
                {
                    return Fate.Spare;
                }

                if (character is Player && !ConfigManager.KillPlayers.Value)
                {
                    return Fate.Spare;
                }

                // A character that also has WearNTear is killed, since the character check comes
                // first.
                return Fate.Kill;
            }

            if (root.GetComponent<WearNTear>() != null)
            {
                // Build pieces are spared outright when DestroyBuildings is off.
                return ConfigManager.DestroyBuildings.Value ? Fate.Shatter : Fate.Spare;
            }

            if (root.GetComponent<TreeBase>() != null
                || root.GetComponent<TreeLog>() != null
                || root.GetComponent<Destructible>() != null
                || root.GetComponent<MineRock>() != null
                || root.GetComponent<MineRock5>() != null
                || root.GetComponent<Pickable>() != null)
            {
                // Any one of these components is enough for the object to count as nature.
                return ConfigManager.DestroyNature.Value ? Fate.Obliterate : Fate.Spare;
            }

            return Fate.Spare;
        }

        // Graves, shields, this mod's own crater and meteorite, altars and world landmarks
        // are never touched.
        static bool IsExcluded(GameObject root)
        {
            return root.GetComponent<TombStone>() != null
                || root.GetComponent<ProtectionStone>() != null
                || root.GetComponent<MeteoriteRock>() != null
                || root.GetComponent<MeteorCrater>() != null
                || root.GetComponent<OfferingBowl>() != null
                || root.GetComponentInChildren<BossStone>(true) != null
                || root.GetComponentInParent<BossStone>() != null
                || root.GetComponent<Vegvisir>() != null
                || root.GetComponent<Trader>() != null
                || root.GetComponent<RuneStone>() != null
                || root.GetComponent<Teleport>() != null;
        }
    }
}
