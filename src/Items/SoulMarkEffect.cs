/*
 * Registers a status effect that makes the marked character take more from every hit, shown by a
 * blue drip. Create builds it once, Setup reads its lifetime from the settings when it lands on a
 * character, and OnDamaged enlarges each incoming hit.
 */
using UnityEngine;


namespace EternalMeteor.Items
{
    /// <summary>
    /// Caught in the soul, briefly: the marked character takes the configured share more
    /// (<see cref="ConfigManager.SoulMarkDamageBonus"/>) from everything, shown by a blue drip.
    /// </summary>
    internal sealed class SoulMarkEffect : StatusEffect
    {
        internal const string EffectName = "EternalMeteor_SoulMark";
        internal static readonly int Hash = EffectName.GetStableHashCode();

        private static readonly Color Soul = new Color(0.35f, 0.6f, 1f);

        internal static void Create()
        {
            var effect = StrangeEffects.Create<SoulMarkEffect>(EffectName, "$em_se_soulmark", StrangeAssets.Icon("se_strange_soulmark.png"));
            effect.m_tooltip = "$em_se_soulmark_tooltip";
            effect.m_startEffects = StrangeEffects.Attached(StrangeEffects.TintedDrip("EternalMeteor_vfx_SoulMark", Soul));
        }


        public override void Setup(Character character)
        {
            // The lifetime is read here rather than in Create, so a changed setting applies to the
            // next mark.
            m_ttl = ConfigManager.SoulMarkSeconds.Value;
            base.Setup(character);
        }


        public override void OnDamaged(HitData hit, Character attacker)
        {
            // With a bonus of 0.25 the factor is 1.25, so a 40-point hit becomes 50.
            float bonus = 1.0f + ConfigManager.SoulMarkDamageBonus.Value;
            hit.ApplyModifier(bonus);
            hit.m_damage.m_damage *= bonus;
        }
    }
}
