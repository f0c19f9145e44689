/*
 * Unit tests for the numeric weapon and armour rules: bleed damage and tick timing, the chain of
 * free shots, and frost reduction and reflected damage from the armour set. Each helper is called
 * directly with fixed inputs, including negative, zero and over-range values, to fix how it
 * clamps.
 */
using System;
using EternalMeteor.Logic;
using Xunit;

namespace EternalMeteor.Tests.Logic
{
    public sealed class WeaponRuleTests
    {
        [Fact]
        public void BleedingTakesAShareOfMaximumHealthOrAFlatAmountFromBosses()
        {
            // A normal target of 200 health at 5 percent loses 10 per second, while a boss takes
            // the flat 30 instead. A negative share or a negative flat amount gives 0.
            Assert.Equal(10f, BleedTicks.DamagePerSecond(200f, false, 5f, 30f));
            Assert.Equal(30f, BleedTicks.DamagePerSecond(200f, true, 5f, 30f));
            Assert.Equal(0f, BleedTicks.DamagePerSecond(200f, false, -5f, 30f));
            Assert.Equal(0f, BleedTicks.DamagePerSecond(200f, true, 5f, -30f));
        }

        /// <summary>
        /// Ticks are the seconds over the interval, rounded to the nearest whole number: 2.5 gives
        /// 3 and 2.4 gives 2. The result is never below 1, which covers 0.2 seconds and a zero
        /// interval.
        /// </summary>
        [Theory]
        [InlineData(2.5f, 1f, 3)]
        [InlineData(2.4f, 1f, 2)]
        [InlineData(0.2f, 1f, 1)]
        [InlineData(8f, 0f, 1)]
        public void ABleedHasItsSecondsRoundedToWholeTicksAndAtLeastOne(float seconds, float interval, int ticks)
        {
            Assert.Equal(ticks, BleedTicks.TotalTicks(seconds, interval));
        }

        [Fact]
        public void TicksFallDueOnEachWholeSecondDespiteFloatErrorAndStayWithinTheTotal()
        {
            // Adding 0.02 per frame drifts off exact values, so after 50 frames the time can sit a
            // hair below a whole second. TicksDue must still count that second, and from frame 400
            // on it must stay at the total of 8.
            float time = 0f;
            for (int frame = 1; frame <= 500; frame++)
            {
                time += 0.02f;
                if (frame % 50 == 0)
                {
                    Assert.Equal(Math.Min(frame / 50, 8), BleedTicks.TicksDue(time, 1f, 8));
                }
            }
            // 2.9995 must count as 3 ticks while 2.99 counts as 2, so the tolerance lies between
            // the two. Negative time gives 0, and a zero interval releases all 8 ticks at once.
            Assert.Equal(3, BleedTicks.TicksDue(2.9995f, 1f, 8));
            Assert.Equal(2, BleedTicks.TicksDue(2.99f, 1f, 8));
            Assert.Equal(0, BleedTicks.TicksDue(-1f, 1f, 8));
            Assert.Equal(8, BleedTicks.TicksDue(0f, 0f, 8));
        }

        [Fact]
        public void FreeShotsRunUpToTheCapAndAFailedRollOrAReloadStartsOver()
        {
            // With a chance of 0.6 and a cap of 2, two rolls of 0.1 succeed and the third is
            // refused at the cap, which starts the chain over. After one more success, a roll of
            // 0.6 fails because it is not below the chance. That failure restarts the chain too,
            // so the last roll succeeds.
            var chain = new FreeShotChain();
            Assert.Equal(new[] { true, true, false, true, false, true },
                new[] { chain.Next(0.1, 0.6, 2), chain.Next(0.1, 0.6, 2), chain.Next(0.1, 0.6, 2), chain.Next(0.1, 0.6, 2), chain.Next(0.6, 0.6, 2), chain.Next(0.1, 0.6, 2) });
            // Reset clears the running count, so two free shots in a row are allowed again.
            chain.Reset();
            Assert.True(chain.Next(0.1, 0.6, 2));
            Assert.True(chain.Next(0.1, 0.6, 2));
            // A cap of 0 gives no free shot, even with a roll of 0 and a chance of 1.
            Assert.False(new FreeShotChain().Next(0.0, 1.0, 0));
        }

        [Fact]
        public void TheSetCutsFrostToItsShareOfWhatWouldHaveBeenTakenWithoutIt()
        {
            // The scale is chosen so that the second argument times the scale equals the first
            // argument less its share. That gives 0.6 of 1 here and 0.75 of 1.5 below. A zero
            // second argument gives a scale of 1, and a share above 1 gives 0.
            Assert.Equal(0.6f, StrangeSetMath.FrostScale(1f, 0.5f, 0.4f) * 0.5f, 5);
            Assert.Equal(0.75f * 1.5f, StrangeSetMath.FrostScale(1.5f, 1f, 0.25f) * 1f, 5);
            Assert.Equal(1f, StrangeSetMath.FrostScale(1f, 0f, 0.4f));
            Assert.Equal(0f, StrangeSetMath.FrostScale(1f, 0.5f, 1.5f));
        }

        [Fact]
        public void AReflectedHitIsItsShareOfTheDamageAndNeverMoreThanCameIn()
        {
            // Reflected damage is the incoming damage times the share clamped to 0..1: 30 of 100
            // at 0.3, all 100 at 1.5 and none at -0.2. Negative incoming damage reflects nothing.
            Assert.Equal(30f, StrangeSetMath.Reflected(100f, 0.3f), 4);
            Assert.Equal(100f, StrangeSetMath.Reflected(100f, 1.5f));
            Assert.Equal(0f, StrangeSetMath.Reflected(100f, -0.2f));
            Assert.Equal(0f, StrangeSetMath.Reflected(-5f, 0.5f));
        }
    }
}
