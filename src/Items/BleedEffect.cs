/*
 * Applies a bleed that damages its character once a second for a configured time. Create builds
 * the shared template once. Setup fixes the duration, tick count and per-tick damage from config
 * and the character's health or boss status. Each update then deals the ticks that have come due.
 * Hits carry this effect's hash and the stored attacker when one was set. ResetTime is emptied, so
 * a running bleed cannot be lengthened.
 */
using System.Globalization;
using EternalMeteor.Logic;
using UnityEngine;

namespace EternalMeteor.Items;

/// <summary>
/// Bleeding from a Strange hit: a share of the target's maximum health each second, or a flat
/// amount against a boss, for a fixed time.
/// </summary>
internal sealed class BleedEffect : StatusEffect
{
    internal const string EffectName = "EternalMeteor_Bleed";
    internal static readonly int Hash = EffectName.GetStableHashCode();
    internal static StatusEffect Effect { get; private set; } = null!;

    private static readonly Color Blood = new(0.55f, 0.02f, 0.02f);

    private float _perTick;
    private int _ticks;
    private int _total;
    private Character? _attacker;

    internal static void Create()
    {
        BleedEffect effect = StrangeEffects.Create<BleedEffect>(EffectName, "$em_se_bleed",
            StrangeAssets.Icon("se_strange_bleed.png"));
        effect.m_tooltip = "$em_se_bleed_tooltip";
        effect.m_startEffects = StrangeEffects.Attached(StrangeEffects.TintedDrip("EternalMeteor_vfx_Bleed", Blood));
        Effect = effect;
    }

    public override void Setup(Character character)
    {
        m_ttl = ConfigManager.BleedSeconds.Value;
        base.Setup(character);
        // Tick count and damage are fixed once per application, so config changes only reach
        // bleeds set up after them.
        _total = BleedTicks.TotalTicks(m_ttl, 1f);
        _perTick = BleedTicks.DamagePerSecond(character.GetMaxHealth(), character.IsBoss(),
            ConfigManager.BleedPercentPerSecond.Value, ConfigManager.BleedBossDamagePerSecond.Value) * 1f;
        Log.Debug("Strange", $"{character.m_name} bleeds {_perTick:0.##} a second for {m_ttl:0} s");
    }

    public override void SetAttacker(Character attacker)
    {
        _attacker = attacker;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        int due = BleedTicks.TicksDue(m_time, 1f, _total);
        // A single long frame can owe several ticks, so this catches up in a loop. It stops once
        // the character is gone or dead, so no damage lands on a corpse.
        while (_ticks < due && m_character != null && !m_character.IsDead())
        {
            _ticks++;
            Tick();
        }
    }

    public override bool IsDone()
    {
        // Ends as soon as every tick is dealt, even if the base timer has time left.
        return _ticks >= _total || base.IsDone();
    }

    // The wound runs its course; a second hit does not renew it.
    public override void ResetTime() { }

    public override string GetTooltipString()
    {
        string share = ConfigManager.BleedPercentPerSecond.Value.ToString("0.#", CultureInfo.InvariantCulture);
        string boss = ConfigManager.BleedBossDamagePerSecond.Value.ToString("0.#", CultureInfo.InvariantCulture);
        string seconds = ConfigManager.BleedSeconds.Value.ToString("0", CultureInfo.InvariantCulture);
        return $"{m_tooltip}\n<color=orange>{share}%</color> $em_tip_bleed_share · "
            + $"$em_tip_bleed_boss <color=orange>{boss}/s</color> · <color=orange>{seconds} s</color>";
    }

    private void Tick()
    {
        // Errors are logged once under this key rather than on every tick, and they do not stop
        // later ticks.
        try
        {
            HitData hit = new()
            {
                m_point = m_character.GetCenterPoint(),
                m_hitType = HitData.HitType.PlayerHit,
                m_statusEffectHash = Hash
            };
            hit.m_damage.m_damage = _perTick;
            if (_attacker != null)
            {
                hit.SetAttacker(_attacker);
            }
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
        catch (System.Exception error)
        {
            Log.ErrorOnce("Strange", "BleedEffect.Tick", error);
        }
    }
}
