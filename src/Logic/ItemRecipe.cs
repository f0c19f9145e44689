/*
 * Turns recipe text into RecipePart lists and back. Parse keeps entries with a non-blank prefab
 * and non-negative amounts, and Format always writes all three fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EternalMeteor.Logic;

/// <summary>Recipe text: <c>Prefab:amount[:amountPerLevel];...</c>.</summary>
public static class ItemRecipe
{
    /// <summary>Parses the text above; entries not of that shape go to <paramref name="rejected"/>.</summary>
    public static List<RecipePart> Parse(string text, List<string>? rejected = null)
    {
        List<RecipePart> parts = [];
        foreach (string token in (text ?? string.Empty).Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string entry = token.Trim();
            // A token of only spaces is skipped rather than rejected.
            if (entry.Length == 0)
            {
                continue;
            }

            string[] fields = entry.Split([':']);
            // Two or three fields. "Wood:5" gives 5 with 0 per level and "Wood:5:2" gives 5 with 2
            // per level, while "Wood:-1" and "Wood:5:2:1" are rejected.
            if (fields.Length is < 2 or > 3 || fields[0].Trim().Length == 0
                || !int.TryParse(fields[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int amount) || amount < 0
                || (fields.Length == 3 && (!int.TryParse(fields[2].Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int step) || step < 0)))
            {
                rejected?.Add(entry);
                continue;
            }

            // The third field was validated above, so this parse succeeds.
            parts.Add(new RecipePart(fields[0].Trim(), amount, fields.Length == 3
                ? int.Parse(fields[2].Trim(), CultureInfo.InvariantCulture) : 0));
        }
        return parts;
    }

    /// <summary>Writes parts back into the syntax <see cref="Parse"/> reads.</summary>
    public static string Format(IEnumerable<RecipePart> parts)
    {
        List<string> tokens = [];
        foreach (RecipePart part in parts)
        {
            // The per-level field is written even when it is zero, so "Wood:5" becomes "Wood:5:0",
            // which Parse reads as the same part.
            tokens.Add(string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}",
                part.Prefab, part.Amount, part.AmountPerLevel));
        }
        return string.Join(";", tokens);
    }
}
