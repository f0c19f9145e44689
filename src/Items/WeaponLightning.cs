using UnityEngine;

namespace EternalMeteor.Items
{
    /// <summary>
    /// Shows the weapon's lightning or hides it, as the settings say: its particle systems play, or stop and
    /// clear, and its lights are switched on or off. The setting is checked every frame and only a change is
    /// applied.
    /// </summary>
    internal sealed class WeaponLightning : MonoBehaviour
    {
        /// <summary>
        /// Starts shown because the copied lightning plays by default, so only a switch off has
        /// anything to do.
        /// </summary>
        private bool _shown = true;

        private void OnEnable()
        {
            // Reset on enable, since a re-enabled object may play its particles again while the
            // flag still said hidden.
            _shown = true;
            Apply();
        }

        private void Update()
        {
            Apply();
        }

        private void Apply()
        {
            // Before the settings are bound, the lightning shows.
            bool want = ConfigManager.WeaponLightning == null || ConfigManager.WeaponLightning.Value;
            if (want == _shown)
            {
                return;
            }

            _shown = want;
            foreach (ParticleSystem particleSystem in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (want)
                {
                    // False means only this system is played; its children are handled by their
                    // own entries in the loop.
                    particleSystem.Play(false);
                }
                else
                {
                    // Clears the particles already out, so none linger after the switch off.
                    particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            foreach (Light glow in GetComponentsInChildren<Light>(true))
            {
                glow.enabled = want;
            }
        }
    }
}
