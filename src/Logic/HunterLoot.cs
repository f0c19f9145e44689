using System;
using System.Collections.Generic;
using System.Globalization;

namespace EternalMeteor.Logic;

/// <summary>The Hunter Meteorite's drops, on the game's own rolls.</summary>
public static class HunterLoot
{
    /// <summary>The default runestone weights.</summary>
    public const string DefaultRunestones =
        "RunestoneMagic:40;RunestoneRare:28;RunestoneEpic:17;RunestoneLegendary:9;"
        + "RunestoneMythic:4;RunestoneAncient:2";

    /// <summary>
    /// The number to give the game's drop roll, on one whose own chance is
    /// <paramref name="gameChance"/>, so that together they reach <paramref name="target"/>.
    /// </summary>
    public static float TrophyRetryChance(float gameChance, float target)
    {
        float own = Math.Max(0f, Math.Min(1f, gameChance));
        // A target already met by the game's own roll needs no retry, and this also keeps the
        // result from going negative.
        if (own >= target)
        {
            return 0f;
        }
        // A clamped chance of one would divide by zero below; it is already covered by the check
        // above unless the target exceeds one.
        if (own >= 1f)
        {
            return 0f;
        }

        // Applying this second chance after a failed roll at the game's own chance gives own + (1
        // - own) * ruled = target; with own 0.2 and target 0.5 the retry chance is 0.3/0.8 =
        // 0.375.
        float ruled = (target - own) / (1f - own);
        return ruled;
    }

    /// <summary>Parses <c>Name:weight;...</c>; negative or unreadable entries go to <paramref name="rejected"/>.</summary>
    public static List<KeyValuePair<string, float>> ParseWeights(string text, List<string>? rejected = null)
    {
        List<KeyValuePair<string, float>> weights = [];
        foreach (string token in (text ?? string.Empty).Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string entry = token.Trim();
            string[] parts = entry.Split([':']);
            // NaN and infinity pass float.TryParse, so they are refused here to keep the total
            // weight finite.
            if (parts.Length != 2 || parts[0].Trim().Length == 0
                || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out float weight) || weight < 0f || float.IsNaN(weight) || float.IsInfinity(weight))
            {
                // A blank entry, such as one left by surrounding spaces between semicolons, is
                // dropped without being reported.
                if (entry.Length > 0)
                {
                    rejected?.Add(entry);
                }
                continue;
            }
            weights.Add(new KeyValuePair<string, float>(parts[0].Trim(), weight));
        }
        return weights;
    }

    /// <summary>The entry a <c>[0, 1)</c> roll selects, against the total weight; null when none weigh anything.</summary>
    public static string? Pick(IReadOnlyList<KeyValuePair<string, float>> weights, double roll)
    {
        double total = 0;
        foreach (KeyValuePair<string, float> entry in weights)
        {
            total += entry.Value;
        }
        if (total <= 0)
        {
            return null;
        }

        // The roll is capped just under one so a roll of exactly 1 still lands inside the last
        // positive weight rather than running past the total.
        double cursor = Math.Max(0, Math.Min(roll, 0.999999999)) * total;
        foreach (KeyValuePair<string, float> entry in weights)
        {
            // Zero weights are skipped so a cursor sitting exactly on a boundary never selects an
            // entry that weighs nothing.
            if (entry.Value <= 0f)
            {
                continue;
            }
            cursor -= entry.Value;
            if (cursor < 0)
            {
                return entry.Key;
            }
        }

        // Rounding in the running subtraction can leave the cursor at or just above zero after the
        // loop; the last positive entry then takes the roll.
        for (int index = weights.Count - 1; index >= 0; index--)
        {
            if (weights[index].Value > 0f)
            {
                return weights[index].Key;
            }
        }
        return null;
    }
}
