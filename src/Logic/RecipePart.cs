namespace EternalMeteor.Logic;

/// <summary>One requirement of a recipe: an item, how many, and how many more per upgrade.</summary>
public readonly struct RecipePart(string prefab, int amount, int amountPerLevel)
{
    public string Prefab { get; } = prefab;

    public int Amount { get; } = amount;

    public int AmountPerLevel { get; } = amountPerLevel;
}
