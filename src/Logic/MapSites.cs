using System.Collections.Generic;

namespace EternalMeteor.Logic;

/// <summary>The craters already marked, and how often one has not been seen.</summary>
public sealed class MapSites
{
    /// <summary>Within this many metres of a known crater is the same crater.</summary>
    public const float SameSpot = 3f;

    /// <summary>Sweeps a crater may be missed for before it is dropped.</summary>
    public const int MissesToForget = 2;

    private readonly List<Vec3> _positions = [];
    private readonly List<int> _misses = [];

    /// <summary>The known craters.</summary>
    public IReadOnlyList<Vec3> Positions => _positions;

    /// <summary>Records a crater, unless one within <see cref="SameSpot"/> already is.</summary>
    /// <returns>Whether a new position was added, apart from one re-seen at its old place.</returns>
    public bool Add(Vec3 position)
    {
        for (int index = 0; index < _positions.Count; index++)
        {
            // Matching uses only horizontal distance, so a crater re-found at a different height
            // within three metres is the same one.
            if (Vec3.FlatDistance(_positions[index], position) <= SameSpot)
            {
                // Being seen again resets the miss count, so only consecutive misses lead towards
                // forgetting.
                _misses[index] = 0;
                return false;
            }
        }

        _positions.Add(position);
        _misses.Add(0);
        return true;
    }

    /// <summary>Drops every crater <paramref name="stillThere"/> finds gone, twice running.</summary>
    /// <returns>Whether anything was dropped.</returns>
    public bool Check(System.Func<Vec3, bool> stillThere)
    {
        bool removed = false;
        // Iterating backwards keeps indices valid while removing, and keeps _positions and _misses
        // aligned index for index.
        for (int index = _positions.Count - 1; index >= 0; index--)
        {
            if (stillThere(_positions[index]))
            {
                _misses[index] = 0;
                continue;
            }

            _misses[index]++;
            // With MissesToForget at 2, one sweep in which a crater is not found only marks it;
            // the second in a row drops it.
            if (_misses[index] >= MissesToForget)
            {
                _positions.RemoveAt(index);
                _misses.RemoveAt(index);
                removed = true;
            }
        }
        return removed;
    }

    /// <summary>Forgets them all, for a new world.</summary>
    public void Clear()
    {
        _positions.Clear();
        _misses.Clear();
    }
}
