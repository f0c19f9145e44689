using System;

namespace EternalMeteor.Logic
{
    /// <summary>
    /// The number and size of the ticks of blood loss applied over a fall. The
    /// intervals elapsed are counted rather than compared with "elapsed since last
    /// tick", so float error cannot leave the last tick unapplied.
    /// </summary>
    public static class BleedTicks
    {
        /// <summary>One second between ticks.</summary>
        public const float Interval = 1f;

        /// <summary>
        /// The damage per second: a fixed amount for bosses, otherwise a percentage
        /// of the target's maximum health.
        /// </summary>
        public static float DamagePerSecond(float maxHealth, bool boss, float percentPerSecond, float bossDamagePerSecond)
        {
            // Negative inputs count as zero. A 200 health target at 5 percent loses 10 per second.
            return boss ? Math.Max(0f, bossDamagePerSecond) : Math.Max(0f, maxHealth) * Math.Max(0f, percentPerSecond) / 100f;
        }

        /// <summary>
        /// The ticks in a fall of this length, rounded to the nearest interval and
        /// never fewer than one.
        /// </summary>
        public static int TotalTicks(float seconds, float interval)
        {
            if (interval <= 0f)
            {
                // With no usable interval the whole fall is one tick.
                return 1;
            }

            // Half an interval rounds up: 2.5 s makes 3 ticks, 0.2 s still makes 1.
            return Math.Max(1, (int)Math.Round(seconds / interval, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// The ticks a fall has applied once it has run for this long. The 1 ms
        /// margin absorbs float error in the accumulated time.
        /// </summary>
        public static int TicksDue(float elapsed, float interval, int total)
        {
            if (interval <= 0f)
            {
                // With no usable interval every tick is due at once.
                return total;
            }

            // 2.9995 s makes 3 ticks, not 2. The result stays within 0 and total.
            int due = (int)Math.Floor(elapsed / interval + 0.001f);
            return Math.Max(0, Math.Min(total, due));
        }
    }
}
