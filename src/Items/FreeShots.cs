using EternalMeteor.Logic;
using UnityEngine;


namespace EternalMeteor.Items
{
    /// <summary>
    /// Retrieving a shot: when the Strange bow or crossbow fires, there is a chance that the arrow or bolt is not
    /// used up after all. The chance is per shot, the chain of free shots in a row is capped
    /// (<see cref="FreeShotChain"/>), and a crossbow counts as reloaded on the way.
    /// </summary>
    internal static class FreeShots
    {
        /// <summary>The ammunition of the weapon's type the player carries before the shot, or -1 for any other weapon.</summary>
        internal static int AmmoBefore(Attack attack)
        {
            // Any failure in the count falls back to -1, so a broken shot never turns into a free
            // one.
            try
            {
                if (!IsStrange(attack, out _)) return -1;
                return CountAmmo(attack.m_character.GetInventory(), attack.m_weapon.m_shared.m_ammoType);
            }
            catch (System.Exception e)
            {
                Log.ErrorOnce("Strange", "FreeShots.AmmoBefore", e);
                return -1;
            }
        }


        /// <summary>
        /// Takes the count from AmmoBefore; -1 means the shot was not the local player's Strange
        /// weapon, or the count failed.
        /// </summary>
        internal static void AfterShot(Attack attack, int ammoBefore)
        {
            if (ammoBefore < 0) return;
            try
            {
                // no ammunition used, or the shooter is staggering
                if (attack.m_lastUsedAmmo == null || attack.m_character.IsStaggering() || !IsStrange(attack, out bool crossbow)) return;

                FreeShotChain chain = crossbow ? s_crossbow : s_bow;
                float chance = crossbow ? ConfigManager.CrossbowFreeShotChance.Value : ConfigManager.BowFreeShotChance.Value;
                int cap = crossbow ? ConfigManager.CrossbowMaxFreeShots.Value : ConfigManager.BowMaxFreeShots.Value;
                // The chain decides, with this shot's roll, whether this shot is free; a shot past
                // the cap is never free.
                if (!chain.Next(Random.value, chance, cap)) return;

                Inventory inventory = attack.m_character.GetInventory();
                // Gives back only when the count really dropped, so an arrow is never added for a
                // shot that used none.
                if (CountAmmo(inventory, attack.m_weapon.m_shared.m_ammoType) < ammoBefore)
                    GiveBack(inventory, attack.m_lastUsedAmmo);
                // A free crossbow bolt also leaves the crossbow loaded, so no reload is needed for
                // it.
                if (crossbow && attack.m_character is Player p) p.SetWeaponLoaded(attack.m_weapon);
                Log.Debug("Strange", $"free {(crossbow ? "bolt" : "arrow")} ({chain.Count} in a row)");
            }
            catch (System.Exception e)
            {
                Log.ErrorOnce("Strange", "FreeShots.AfterShot", e);
            }
        }


        internal static void Reloading(Player player)
        {
            // Starting a reload breaks the crossbow's run of free bolts; the bow's run has no such
            // reset here.
            if (player == Player.m_localPlayer) s_crossbow.Reset();
        }


        /// <summary>Only the local player's Strange bow or crossbow, known by the weapon's drop prefab.</summary>
        private static bool IsStrange(Attack attack, out bool crossbow)
        {
            crossbow = false;
            // Other players' attacks go through the same hooks and are turned away here, so the
            // chains only count the local player's shots.
            if (attack.m_character == null || attack.m_character != Player.m_localPlayer || attack.m_weapon?.m_dropPrefab == null)
                return false;
            string drop = attack.m_weapon.m_dropPrefab.name;
            crossbow = drop == "EternalMeteor_StrangeCrossbow";
            return crossbow || drop == StrangeBow.PrefabName;
        }


        private static int CountAmmo(Inventory inventory, string ammoType)
        {
            int count = 0;
            // Every stack of the weapon's ammo type counts, equipped or not, so taking from any
            // stack shows as a drop.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable
                    && item.m_shared.m_ammoType == ammoType)
                    count += item.m_stack;
            return count;
        }


        /// <summary>Onto its own stack while that is still in the inventory, otherwise back to its old slot if free, anywhere else if not.</summary>
        private static void GiveBack(Inventory inventory, ItemDrop.ItemData ammo)
        {
            // The used stack can be gone from the inventory once its last arrow is shot; then it
            // goes back in as a single item.
            if (inventory.ContainsItem(ammo))
            {
                ammo.m_stack += 1;
                inventory.Changed();
                return;
            }
            ammo.m_stack = 1;
            // The old slot is taken again only while it is empty, otherwise the inventory picks a
            // place.
            if (inventory.GetItemAt(ammo.m_gridPos.x, ammo.m_gridPos.y) == null)
                inventory.AddItem(ammo, ammo.m_gridPos);
            else
                inventory.AddItem(ammo);
        }


        private static readonly FreeShotChain s_crossbow = new FreeShotChain();
        private static readonly FreeShotChain s_bow = new FreeShotChain();
    }
}
