using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EternalMeteor.Logic;

/// <summary>
/// One craftable resource found near a meteorite, and when it becomes eligible.
/// </summary>
/// <param name="Prefab">Prefab name of the item.</param>
/// <param name="Min">Lowest amount found, before any resource-rate scaling.</param>
/// <param name="Max">Highest amount found, before any resource-rate scaling.</param>
/// <param name="RequiredKey">Global key the crash needs before this material may appear; empty means always.</param>
public sealed class LootMaterial
{
    public LootMaterial(string prefab, int min, int max, string requiredKey)
    {
        Prefab = prefab;
        // Min is at least one and Max at least Min, so a row such as "Ore:0:-5" becomes 1..1 and a
        // roll never draws zero.
        Min = Math.Max(1, min);
        Max = Math.Max(Min, max);
        RequiredKey = requiredKey ?? string.Empty;
    }

    public string Prefab { get; }

    public int Min { get; }

    public int Max { get; }

    public string RequiredKey { get; }
}

/// <summary>One item found at a crater: a prefab and how many of it.</summary>
public readonly struct LootEntry(string prefab, int amount)
{
    public string Prefab { get; } = prefab;

    public int Amount { get; } = amount;
}

/// <summary>
/// What a meteorite crater holds, rolled once per crater.
/// </summary>
public static class MeteorLoot
{
    /// <summary>The default material table, a Prefab:min:max:requiredKey row each.</summary>
    public const string DefaultMaterials =
        "CopperOre:20:30:;TinOre:20:30:;Bronze:8:15:;IronScrap:20:30:defeated_gdking;"
        + "SilverOre:15:25:defeated_bonemass;BlackMetalScrap:15:25:defeated_dragon;"
        + "FlametalOreNew:10:20:defeated_queen";

    /// <summary>Parses <c>Prefab:min:max:requiredKey</c> rows; invalid rows go to <paramref name="rejected"/>.</summary>
    public static List<LootMaterial> ParseMaterials(string text, List<string>? rejected = null)
    {
        List<LootMaterial> parsed = [];
        foreach (string token in (text ?? string.Empty).Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = token.Trim().Split([':']);
            // A fourth field is optional and means the gating key; extra fields beyond it are
            // ignored.
            if (parts.Length < 3
                || parts[0].Trim().Length == 0
                || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int min)
                || !int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int max))
            {
                rejected?.Add(token.Trim());
                continue;
            }

            parsed.Add(new LootMaterial(parts[0].Trim(), min, max,
                parts.Length > 3 ? parts[3].Trim() : string.Empty));
        }
        return parsed;
    }

    /// <summary>The entries whose gating key has been earned.</summary>
    public static List<LootMaterial> Unlocked(IEnumerable<LootMaterial> materials,
        System.Func<string, bool> hasKey)
    {
        return materials.Where(m => m.RequiredKey.Length == 0 || hasKey(m.RequiredKey)).ToList();
    }

    /// <summary>
    /// The table a crater keeps: each unlocked material at <paramref name="chance"/>,
    /// and, should that fail for every one, a single random entry kept regardless, so a
    /// crater is never empty while anything is unlocked.
    /// </summary>
    public static List<LootEntry> Roll(System.Random rng, IReadOnlyList<LootMaterial> unlocked,
        float chance)
    {
        List<LootEntry> loot = [];
        foreach (LootMaterial material in unlocked)
        {
            if (rng.NextDouble() < chance)
            {
                // Random.Next has an exclusive upper bound, hence Max + 1 to make Max reachable.
                loot.Add(new LootEntry(material.Prefab, rng.Next(material.Min, material.Max + 1)));
            }
        }

        // The fallback only runs when every material failed its chance, so a chance of zero still
        // yields exactly one entry.
        if (loot.Count == 0 && unlocked.Count > 0)
        {
            LootMaterial fallback = unlocked[rng.Next(unlocked.Count)];
            loot.Add(new LootEntry(fallback.Prefab, rng.Next(fallback.Min, fallback.Max + 1)));
        }
        return loot;
    }

    /// <summary>
    /// Adds one crater material outside the base roll, at most once. A present
    /// material keeps its drawn amount, including a previously drawn zero.
    /// </summary>
    public static void RollOnce(List<LootEntry> loot, System.Random rng, LootMaterial? material,
        float chance)
    {
        // Comparing by prefab makes a repeat call a no-op, so an extra material is rolled at most
        // once per crater.
        if (material == null || loot.Exists(entry => entry.Prefab == material.Prefab))
        {
            return;
        }
        // A failed roll is stored as amount zero, which acts as the marker that the roll happened.
        int amount = rng.NextDouble() < chance
            ? rng.Next(material.Min, material.Max + 1) : 0;
        loot.Add(new LootEntry(material.Prefab, amount));
    }

    /// <summary>Whether one extraction material has already been resolved for a crater.</summary>
    /// <remarks>A marker is always present once resolved, even with amount zero.</remarks>
    public static bool HasRolled(string? serialized, string prefab)
    {
        return Entries(serialized).Exists(entry => entry.Prefab == prefab);
    }

    /// <summary>
    /// Serialized loot after one extra material roll; unchanged text when the material
    /// was already resolved.
    /// </summary>
    public static string WithRoll(string? serialized, System.Random rng, LootMaterial? material,
        float chance)
    {
        List<LootEntry> loot = Entries(serialized);
        int count = loot.Count;
        RollOnce(loot, rng, material, chance);
        // Returning the original text when nothing was added avoids rewriting stored data for an
        // already resolved material.
        return loot.Count == count ? serialized ?? string.Empty : Serialize(loot);
    }

    /// <summary>
    /// A crater's amount after the resource-rate setting: rounded away from zero and
    /// never below one.
    /// </summary>
    public static int Scaled(int amount, float resourceRate)
    {
        // For example 15 at rate 0.5 is 7.5, rounded to 8; any positive amount at a tiny rate
        // still gives 1.
        return Math.Max(1, (int)Math.Round(amount * resourceRate, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// The piles a quantity becomes, none larger than <paramref name="maxStack"/>.
    /// </summary>
    public static List<int> Stacks(int amount, int maxStack)
    {
        // A non-positive stack size is treated as one so the loop always advances; 45 with a cap
        // of 20 gives 20, 20, 5.
        int cap = Math.Max(1, maxStack);
        List<int> piles = [];
        for (int left = amount; left > 0; left -= cap)
        {
            piles.Add(Math.Min(left, cap));
        }
        return piles;
    }

    /// <summary>Serializes entries as Prefab:amount[;Prefab:amount]; an empty table is an empty string.</summary>
    public static string Serialize(IEnumerable<LootEntry> entries)
    {
        StringBuilder builder = new();
        foreach (LootEntry entry in entries)
        {
            if (builder.Length > 0)
            {
                builder.Append(';');
            }
            builder.Append(entry.Prefab)
                .Append(':')
                .Append(entry.Amount.ToString(CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    /// <summary>Reads back <see cref="Serialize"/> output; empty or malformed text is an empty table.</summary>
    public static List<LootEntry> Deserialize(string? text)
    {
        // Zero-amount entries are only roll markers, so they are hidden from the loot a player
        // gets.
        return Entries(text).FindAll(entry => entry.Amount > 0);
    }

    private static List<LootEntry> Entries(string? text)
    {
        List<LootEntry> entries = [];
        foreach (string token in (text ?? string.Empty).Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = token.Split([':']);
            // Entries keep zeros so HasRolled can see markers; negative or malformed pairs are
            // dropped.
            if (pair.Length == 2
                && int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount)
                && amount >= 0)
            {
                entries.Add(new LootEntry(pair[0], amount));
            }
        }
        return entries;
    }
}
