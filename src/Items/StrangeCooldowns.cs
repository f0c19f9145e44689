using EternalMeteor.Logic;
using UnityEngine;


namespace EternalMeteor.Items
{
    /// <summary>
    /// Two abilities, one clock and one icon each: <c>ReflectCooldownSeconds</c> on the shield's reflect
    /// (<see cref="Kind.Reflect"/>) and <c>SoulTouchCooldownSeconds</c> on the soul touch (<see cref="Kind.Soul"/>).
    /// The clock lives in the player's custom data, one key per ability, as the time the ability is ready again,
    /// tied to the world it was started in.
    /// </summary>
    internal static class StrangeCooldowns
    {
        internal enum Kind { Reflect, Soul }

        private const string ReflectEffectName = "EternalMeteor_ReflectCooldown";
        private const string SoulEffectName = "EternalMeteor_SoulCooldown";

        private const string ReflectKey = "EternalMeteor_ReflectReadyAt";
        private const string SoulKey = "EternalMeteor_SoulReadyAt";


        internal static void Create()
        {
            StrangeEffects.Create<StatusEffect>(ReflectEffectName, "$em_se_reflect_cooldown", StrangeAssets.Icon("se_strange_reflect.png")).m_tooltip = "$em_se_reflect_cooldown_tooltip";
            StrangeEffects.Create<StatusEffect>(SoulEffectName, "$em_se_soul_cooldown", StrangeAssets.Icon("se_strange_soul.png")).m_tooltip = "$em_se_soul_cooldown_tooltip";
        }


        internal static double Remaining(Player player, Kind kind)
        {
            if (player == null || !InWorld()) return 0;
            // A missing key leaves raw null; Cooldown.Load receives it along with this world's id.
            player.m_customData.TryGetValue(Key(kind), out string raw);
            long guid = ZNet.m_world.m_uid;
            return Cooldown.Remaining(ZNet.instance.GetTimeSeconds(), Cooldown.Load(raw, guid), Length(kind));
        }

        internal static void Start(Player player, Kind kind)
        {
            if (player == null || !InWorld()) return;
            // Stored as the time the ability is ready again, in this world's time, so the clock
            // keeps running across a restart.
            player.m_customData[Key(kind)] = Cooldown.Save(ZNet.m_world.m_uid, ZNet.instance.GetTimeSeconds() + Length(kind));
        }

        /// <summary>No world is loaded in the main menu.</summary>
        private static bool InWorld() => ZNet.instance != null && ZNet.m_world != null;


        /// <summary>
        /// The icon for every ability whose cooldown is still running but has no effect showing, added with the
        /// time really left to run, so the clock never starts over.
        /// </summary>
        internal static void SyncIcons(Player player)
        {
            if (player == null) return;
            SEMan seman = player.GetSEMan();
            foreach (Kind kind in new[] { Kind.Reflect, Kind.Soul })
            {
                int hash = kind == Kind.Reflect ? s_reflectHash : s_soulHash;
                // An icon already showing keeps its own timer and is not touched.
                if (seman.HaveStatusEffect(hash)) continue;

                double remaining = Remaining(player, kind);
                StatusEffect effect = remaining > 0 ? seman.AddStatusEffect(hash) : null;
                if (effect != null)
                {
                    // The icon's length is set to the time left and its timer restarted, so it
                    // ends when the cooldown does.
                    effect.m_ttl = (float)remaining;
                    effect.ResetTime();
                }
            }
        }


        private static string Key(Kind kind) => kind == Kind.Reflect ? ReflectKey : SoulKey;
        private static double Length(Kind kind) => kind == Kind.Reflect ? ConfigManager.ReflectCooldownSeconds.Value : ConfigManager.SoulTouchCooldownSeconds.Value;


        private static readonly int s_reflectHash = ReflectEffectName.GetStableHashCode();
        private static readonly int s_soulHash = SoulEffectName.GetStableHashCode();
    }
}
