using System.Collections.Generic;
using EternalMeteor.Logic;
using UnityEngine;


namespace EternalMeteor.Items
{
    /// <summary>
    /// The trophy and the runestone are added to a monster's drops only when the monster falls to one of the
    /// Strange weapons. The trophy's chance follows its level scaling on top of its own chance, to work the same
    /// as the one the monster drops on its own.
    /// </summary>
    internal static class HunterDrops
    {
        /// <summary>The drops a dying character is about to make, with the Strange victim's own loot added.</summary>
        internal static void AddTo(CharacterDrop drop, List<KeyValuePair<GameObject, int>> drops)
        {
            try
            {
                Character character = drop.m_character;
                // Players never get these drops, and a missing drop list leaves nothing to add to.
                if (character == null || character.IsPlayer() || drops == null || !KilledByStrangeWeapon(character.m_lastHit)) return;

                AddTrophy(drop, character, drops);
                AddRunestone(drops);
            }
            catch (System.Exception e)
            {
                Log.ErrorOnce("Strange", "HunterDrops.AddTo", e);
            }
        }


        private static bool KilledByStrangeWeapon(HitData hit)
        {
            if (hit == null) return false;

            // a kill by the bleeding itself counts
            if (hit.m_statusEffectHash == BleedEffect.Hash) return true;

            // otherwise only a bow or crossbow hit from someone holding a Strange weapon
            if (hit.m_skill is not (Skills.SkillType.Bows or Skills.SkillType.Crossbows)) return false;
            Character attacker = hit.GetAttacker();
            VisEquipment visEquipment = attacker != null ? attacker.GetComponent<VisEquipment>() : null;
            // Checks what the attacker holds when the monster dies, not what fired the hit, so a
            // switch of weapons after the shot changes the answer.
            return visEquipment != null && (IsStrange(visEquipment.m_currentLeftItemHash) || IsStrange(visEquipment.m_currentRightItemHash));
        }


        /// <summary>
        /// A hash of 0 is an empty hand and never matches.
        /// </summary>
        private static bool IsStrange(int itemHash) => itemHash != 0 && (itemHash == s_crossbowHash || itemHash == s_bowHash);


        /// <summary>
        /// A monster's own trophy has already been rolled when this runs, its extra draw goes on top rather than
        /// replacing that roll. It is left out if it would be a second copy.
        /// </summary>
        private static void AddTrophy(CharacterDrop drop, Character victim, List<KeyValuePair<GameObject, int>> drops)
        {
            foreach (CharacterDrop.Drop entry in drop.m_drops)
            {
                ItemDrop itemDrop = entry.m_prefab != null ? entry.m_prefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null || itemDrop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;

                // Stops at the first trophy entry: a copy already dropped means no second, and
                // only one trophy entry is ever tried.
                if (drops.Exists(dropped => dropped.Key == entry.m_prefab)) return;

                // The level doubles the chance per star when the entry scales with level, e.g. a
                // 10% trophy on a level 3 monster gives 10% × 4 = 40%; level 1 or lower stays at ×
                // 1.
                float chance = entry.m_chance * (entry.m_levelMultiplier
                    ? Mathf.Max(1, (int)Mathf.Pow(2.0f, victim.GetLevel() - 1))
                    : 1);
                if (Random.value < HunterLoot.TrophyRetryChance(chance, ConfigManager.TrophyChance.Value))
                {
                    drops.Add(new KeyValuePair<GameObject, int>(entry.m_prefab, 1));
                    Log.Debug("Strange", "hunter's luck: " + entry.m_prefab.name);
                }
                return;
            }
        }


        private static readonly int s_crossbowHash = "EternalMeteor_StrangeCrossbow".GetStableHashCode();
        private static readonly int s_bowHash = "EternalMeteor_StrangeBow".GetStableHashCode();

        private static string s_weightsText;
        private static List<KeyValuePair<string, float>> s_weights = new List<KeyValuePair<string, float>>();

        /// <summary>
        /// One runestone per kill, at its own chance, weighted by the setting, only among the runestones that
        /// exist in this game (Epic Loot).
        /// </summary>
        private static void AddRunestone(List<KeyValuePair<GameObject, int>> drops)
        {
            if (Random.value >= ConfigManager.RunestoneChance.Value || ObjectDB.instance == null) return;

            // The setting is parsed again only when its text has changed since the last kill.
            if (s_weightsText != ConfigManager.Runestones.Value)
            {
                s_weightsText = ConfigManager.Runestones.Value;
                s_weights = ConfigManager.ParsedRunestones();
            }
            var existing = new List<KeyValuePair<string, float>>();
            foreach (KeyValuePair<string, float> weight in s_weights)
                if (ObjectDB.instance.GetItemPrefab(weight.Key) != null) existing.Add(weight);
            // Only runestones that exist as prefabs in this game are offered to the weighted pick.
            string owned = HunterLoot.Pick(existing, Random.value);
            if (owned == null)
            {
                // Reported once per session, not on every kill.
                if (!s_noRunestonesReported)
                {
                    s_noRunestonesReported = true;
                    Log.Info("Strange", "no runestone of the Runestones setting exists in this game (Epic Loot not installed?): the Strange weapons drop none");
                }
                return;
            }

            drops.Add(new KeyValuePair<GameObject, int>(ObjectDB.instance.GetItemPrefab(owned), 1));
            Log.Debug("Strange", "hunter's luck: " + owned);
        }

        private static bool s_noRunestonesReported;
    }
}
