using System;

namespace EternalMeteor.Logic
{
    // A run of free shots: each roll below the chance grants another, up to a cap per run,
    // after which the run starts over.
    public sealed class FreeShotChain
    {
        public int Count { get; private set; }

        /// <summary>
        /// Decides an elapsed release, recording a free shot only while the run is short of
        /// <paramref name="maxFree"/> and the roll is below <paramref name="chance"/>.
        /// </summary>
        public bool Next(double roll, double chance, int maxFree)
        {
            // A failed roll or a full run ends the run and resets the count.
            if (Count < maxFree && roll < chance)
            {
                Count++;
                return true;
            }

            Count = 0;
            return false;
        }

        public void Reset()
        {
            Count = 0;
        }

        /// <summary>Expected shots fired per paid one.</summary>
        public static double ShotsPerPaidShot(double chance, int maxFree)
        {
            double p = Math.Max(0.0, Math.Min(1.0, chance));
            double expected = 0.0, run = 1.0;
            // The sum of p to the powers 0 to maxFree: with p 0.5 and a cap of 2, 1.75 shots per
            // paid one.
            for (int i = 0; i <= Math.Max(0, maxFree); i++)
            {
                expected += run;
                run *= p;
            }

            return expected;
        }
    }
}
