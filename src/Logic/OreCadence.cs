using System;

namespace EternalMeteor.Logic;

/// <summary>One crater's occurrence rolls, on a cadence rather than a coin each.</summary>
public sealed class OreCadence
{
    private int _since;
    private int _step;

    /// <summary>Whether this occurrence has the crater, drawn from its remaining steps.</summary>
    public bool Next(Random rng, float chance)
    {
        if (chance <= 0f)
        {
            return false;
        }
        // The first wait is drawn uniformly within one step, so craters do not all fire on the
        // same occurrence.
        if (_step <= 0)
        {
            _step = 1 + rng.Next(Step(rng, chance));
        }
        _since++;
        if (_since < _step)
        {
            return false;
        }
        _since = 0;
        _step = Step(rng, chance);
        return true;
    }

    /// <summary>The wait behind one that is due; its mean spacing is <c>1 / chance</c>, with the chance clamped to at least one in a million.</summary>
    public static int Step(Random rng, float chance)
    {
        // With chance 0.3 the mean is 3.33, so the step is 3, or 4 with probability 0.33,
        // averaging 1/0.3.
        double mean = 1d / Math.Max(1e-6, Math.Min(1d, chance));
        int whole = (int)Math.Floor(mean);
        return whole + (rng.NextDouble() < mean - whole ? 1 : 0);
    }
}
