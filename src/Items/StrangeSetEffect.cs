using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EternalMeteor.Logic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace EternalMeteor.Items
{
    /// <summary>
    /// What the Strange armor set does to whoever wears the whole of it: armour, stamina and health
    /// regeneration bonuses, cheaper running and jumping, frost protection, a share of each hit reflected
    /// back at the attacker and a chance to negate a hit and mark the attacker, both on cooldowns. While it
    /// runs it keeps the cooldown icons in step.
    /// </summary>
    internal sealed class StrangeSetEffect : StatusEffect
    {
        internal const string EffectName = "EternalMeteor_StrangeSet";

        /// <summary>The armor set's name.</summary>
        internal const string SetName = "$em_set_strange";
        /// <summary>
        /// Half a second between icon checks, so twice a second.
        /// </summary>
        private const float IconCheckSeconds = 0.5f;

        /// <summary>Slight frost resistance, given while the anti-freezing setting is on.</summary>
        private static readonly List<HitData.DamageModPair> s_frostResistance = new List<HitData.DamageModPair>
        {
            new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.SlightlyResistant },
        };

        /// <summary>
        /// Set once by Create; null until the vanilla prefabs are ready.
        /// </summary>
        internal static StatusEffect Effect { get; private set; }

        /// <summary>Set while ReduceFrost reads the wearer's modifiers without this set's frost resistance.</summary>
        private static bool s_leaveOut;

        /// <summary>Time until the cooldown icons are checked again.</summary>
        private float _iconTimer;

        /// <summary>Registers the effect with its name, display name and icon.</summary>
        internal static void Create()
        {
            Effect = StrangeEffects.Create<StrangeSetEffect>(EffectName, "$em_se_strange_set",
                StrangeAssets.Icon("se_strange_set.png"));
        }

        /// <summary>
        /// Checks the cooldown icons twice a second.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _iconTimer -= dt;
            // The timer starts at zero, so the first update already checks the icons.
            if (_iconTimer > 0f)
            {
                return;
            }

            _iconTimer = IconCheckSeconds;
            try
            {
                StrangeCooldowns.SyncIcons(m_character as Player);
            }
            catch (Exception error)
            {
                // Logged once only, as this runs every frame.
                Log.ErrorOnce("Strange", "StrangeSetEffect.UpdateStatusEffect", error);
            }
        }

        public override void ModifyArmorMods(ref float armor)
        {
            // A multiplier bonus: 0.2 makes armour 120% of its value.
            armor *= 1f + ConfigManager.SetArmourBonus.Value;
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            staminaRegen += ConfigManager.SetStaminaRegenBonus.Value;
        }

        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            regenMultiplier += ConfigManager.SetHealthRegenBonus.Value;
        }

        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        {
            // The cut is taken from the base drain, so two effects with the same reduction add up
            // rather than compound.
            drain -= baseDrain * ConfigManager.SetRunJumpStaminaReduction.Value;
        }

        public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            staminaUse -= baseStaminaUse * ConfigManager.SetRunJumpStaminaReduction.Value;
        }

        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            if (s_leaveOut || !ConfigManager.SetAntiFreezing.Value)
            {
                return;
            }

            modifiers.Apply(s_frostResistance);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            try
            {
                // Frost is reduced on every hit, before the checks that skip reflection and soul
                // touch.
                ReduceFrost(hit);
                // Self-hits, hits with no attacker and zero-damage hits trigger neither reflection
                // nor soul touch.
                if (attacker == null || attacker == m_character || hit.GetTotalDamage() <= 0f || !(m_character is Player wearer))
                {
                    return;
                }

                // Reflection runs before the soul touch, so it still sees the hit's full damage
                // even when the hit is then negated.
                Reflect(wearer, hit, attacker);
                SoulTouch(wearer, hit, attacker);
            }
            catch (Exception error)
            {
                Log.ErrorOnce("Strange", "StrangeSetEffect.OnDamaged", error);
            }
        }

        /// <summary>
        /// Takes the configured share off a frost hit. With anti-freezing on, the share is worked out by
        /// StrangeSetMath from the wearer's frost modifier with and without this set's resistance.
        /// </summary>
        private void ReduceFrost(HitData hit)
        {
            if (hit.m_damage.m_frost <= 0f)
            {
                return;
            }

            // Despite its name, this is the share taken off, since the scale is one minus it.
            float keep = ConfigManager.SetFrostReduction.Value;
            float scale = 1f - keep;
            if (ConfigManager.SetAntiFreezing.Value)
            {
                // The wearer's frost modifier with this set's resistance included.
                float effective = Multiplier(m_character.GetDamageModifiers().m_frost);

                // The frost modifier the wearer would have without this set's resistance.
                s_leaveOut = true;
                float withoutProtection;
                try
                {
                    withoutProtection = Multiplier(m_character.GetDamageModifiers().m_frost);
                }
                finally
                {
                    s_leaveOut = false;
                }

                // With anti-freezing on, the scale is worked out from both modifiers instead of
                // just one minus the share.
                scale = StrangeSetMath.FrostScale(withoutProtection, effective, keep);
            }

            hit.m_damage.m_frost *= scale;
        }

        private void Reflect(Player wearer, HitData hit, Character attacker)
        {
            // A dead attacker is skipped and no cooldown is started.
            if (attacker.IsDead() || StrangeCooldowns.Remaining(wearer, StrangeCooldowns.Kind.Reflect) > 0)
            {
                return;
            }

            float damage = StrangeSetMath.Reflected(hit.GetTotalDamage(), ConfigManager.ReflectFraction.Value);
            if (damage <= 0f)
            {
                return;
            }

            HitData reflected = new HitData
            {
                m_point = attacker.GetCenterPoint(),
                m_dir = (attacker.transform.position - wearer.transform.position).normalized,
                m_hitType = HitData.HitType.PlayerHit,

                // The reflected hit can be neither blocked nor dodged.
                m_blockable = false,
                m_dodgeable = false,
            };
            // Reflected as plain damage, whatever types the incoming hit had.
            reflected.m_damage.m_damage = damage;
            reflected.SetAttacker(wearer);

            // The cooldown starts before the damage so a hit coming back from this damage cannot
            // reflect again.
            StrangeCooldowns.Start(wearer, StrangeCooldowns.Kind.Reflect);
            attacker.Damage(reflected);
            wearer.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$em_msg_reflect",
                damage.ToString("0", CultureInfo.InvariantCulture)));
            Log.Debug("Strange", string.Format("reflected {0:0.#} damage to {1}", damage, attacker.m_name));
        }

        private void SoulTouch(Player wearer, HitData hit, Character attacker)
        {
            if (StrangeCooldowns.Remaining(wearer, StrangeCooldowns.Kind.Soul) > 0
                || UnityEngine.Random.value >= ConfigManager.SoulTouchChance.Value)
            {
                return;
            }

            // The hit does nothing: no damage, push, stagger or status effect.
            hit.m_damage = default;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_statusEffectHash = 0;
            // The mark is added with a reset, so a marked attacker's mark starts over.
            attacker.GetSEMan().AddStatusEffect(SoulMarkEffect.Hash, true);

            StrangeCooldowns.Start(wearer, StrangeCooldowns.Kind.Soul);
            wearer.Message(MessageHud.MessageType.TopLeft, "$em_msg_soul");
            Log.Debug("Strange", "soul touch: a hit from " + attacker.m_name + " did nothing and marked it");
        }

        private static float Multiplier(HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.SlightlyResistant:
                    return 0.75f;
                case HitData.DamageModifier.Resistant:
                    return 0.5f;
                case HitData.DamageModifier.VeryResistant:
                    return 0.25f;
                case HitData.DamageModifier.SlightlyWeak:
                    return 1.25f;
                case HitData.DamageModifier.Weak:
                    return 1.5f;
                case HitData.DamageModifier.VeryWeak:
                    return 2f;
                case HitData.DamageModifier.Immune:
                // Ignore and Immune both count as no frost taken here.
                case HitData.DamageModifier.Ignore:
                    return 0f;
                default:
                    return 1f;
            }
        }

        /// <summary>A fraction as a whole percentage, with its sign unless <paramref name="signed"/> is false.</summary>
        private static string Percent(float fraction, bool signed = true)
        {
            float points = fraction * 100f;
            // The format keeps the sign: 0.1 gives "+10%", -0.25 gives "-25%".
            return points.ToString(signed ? "+0;-0" : "0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>A time in seconds: as seconds below a minute, as whole minutes when it is some, and
        /// otherwise as the game writes times (StatusEffect.GetTimeString).</summary>
        private static string Minutes(float seconds)
        {
            if (seconds < 60f)
            {
                return seconds.ToString("0", CultureInfo.InvariantCulture) + " s";
            }

            // Whole minutes only: 120 gives "2 min", while 90 goes to GetTimeString.
            return Mathf.Approximately(seconds % 60f, 0f)
                ? (seconds / 60f).ToString("0", CultureInfo.InvariantCulture) + " min"
                : GetTimeString(seconds, true);
        }

        public override string GetTooltipString()
        {
            StringBuilder text = new StringBuilder(512);
            text.Append("$item_armor: <color=orange>")
                .Append(Percent(ConfigManager.SetArmourBonus.Value)).Append("</color>\n")
                .Append("$se_staminaregen: <color=orange>")
                .Append(Percent(ConfigManager.SetStaminaRegenBonus.Value)).Append("</color>\n")
                .Append("$se_runstamina: <color=orange>")
                .Append(Percent(-ConfigManager.SetRunJumpStaminaReduction.Value)).Append("</color>\n")
                .Append("$se_jumpstamina: <color=orange>")
                .Append(Percent(-ConfigManager.SetRunJumpStaminaReduction.Value)).Append("</color>\n")
                .Append("$se_healthregen: <color=orange>")
                .Append(Percent(ConfigManager.SetHealthRegenBonus.Value)).Append("</color>\n");
            if (ConfigManager.SetAntiFreezing.Value)
            {
                text.Append("<color=orange>$em_tip_antifreeze</color>\n");
            }

            text.Append("$em_tip_frost: <color=orange>")
                .Append(Percent(-ConfigManager.SetFrostReduction.Value)).Append("</color>\n")
                .Append("$em_tip_reflect: <color=orange>")
                .Append(Percent(ConfigManager.ReflectFraction.Value, false)).Append("</color> ")
                .Append("$em_tip_reflect_detail ($em_tip_cooldown ")
                .Append(Minutes(ConfigManager.ReflectCooldownSeconds.Value)).Append(")\n")
                .Append("$em_tip_soul: <color=orange>")
                .Append(Percent(ConfigManager.SoulTouchChance.Value, false)).Append("</color> ")
                .Append("$em_tip_soul_negate <color=orange>")
                .Append(Percent(ConfigManager.SoulMarkDamageBonus.Value)).Append("</color> ")
                .Append("$em_tip_soul_for <color=orange>")
                .Append(ConfigManager.SoulMarkSeconds.Value.ToString("0", CultureInfo.InvariantCulture)).Append(" s</color> ")
                .Append("($em_tip_cooldown ").Append(Minutes(ConfigManager.SoulTouchCooldownSeconds.Value)).Append(")");
            return text.ToString();
        }
    }
}
