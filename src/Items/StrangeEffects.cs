using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static StatusEffect;

namespace EternalMeteor.Items
{
    /// <summary>
    /// Helpers for the status effects and the visual effects of the Strange items.
    /// </summary>
    internal static class StrangeEffects
    {
        /// <summary>
        /// A custom status effect registered with Jotunn under its name, with its display name and HUD icon.
        /// </summary>
        internal static T Create<T>(string name, string displayName, Sprite icon) where T : StatusEffect
        {
            // Create is called once at startup; a second call would add a second effect under the
            // same name.
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_name = displayName;
            effect.m_icon = icon;

            // Registered with Jotunn so the effect can be found by its name and hash across the
            // game.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            return effect;
        }

        /// <summary>
        /// A copy of vanilla's poison drip under a new name, tinted with the given colour: each particle
        /// system's start colour keeps its own alpha, a colour over lifetime keeps only its alpha fade, and
        /// the lights take the colour as well.
        /// </summary>
        internal static GameObject TintedDrip(string name, Color colour)
        {
            GameObject drip = PrefabManager.Instance.CreateClonedPrefab(name, "vfx_Poison");
            if (drip == null)
            {
                Log.Warning("Strange", "vfx_Poison not found: " + name + " shows nothing");
                return null;
            }

            foreach (ParticleSystem particleSystem in drip.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particleSystem.main;
                Color tint = colour;
                // Only the hue is replaced; each system keeps its own start alpha, e.g. colour red
                // with alpha 0.4 stays at 0.4.
                tint.a = main.startColor.color.a;
                main.startColor = new ParticleSystem.MinMaxGradient(tint);

                // Keep the fade but not the hues, so the start colour shows.
                ParticleSystem.ColorOverLifetimeModule over = particleSystem.colorOverLifetime;
                // Only a plain gradient is rewritten; other colour modes such as two gradients are
                // left as they are.
                if (over.enabled && over.color.gradient is Gradient fade)
                {
                    Gradient grey = new Gradient();
                    // White keys multiply as no tint, so only the original alpha curve still acts
                    // on the start colour.
                    grey.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        fade.alphaKeys);
                    over.color = new ParticleSystem.MinMaxGradient(grey);
                }
            }

            // The lights take the colour too.
            foreach (Light glow in drip.GetComponentsInChildren<Light>(true))
            {
                glow.color = colour;
            }

            PrefabManager.Instance.AddPrefab(drip);
            return drip;
        }

        /// <summary>An effect list that attaches the prefab to its target and scales it, or an empty one when
        /// no prefab is given.</summary>
        internal static EffectList Attached(GameObject prefab)
        {
            // An empty list is returned rather than null, so callers can hand it straight to an
            // effect field.
            EffectList list = new EffectList();
            if (prefab != null)
            {
                list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_attach = true, m_scale = true } };
            }

            return list;
        }
    }
}
