/*
 * Holds the default recipe strings for the Strange items and their ingot's prefab name. Each
 * recipe lists semicolon-separated entries of the form prefab, amount and amount per level.
 */
namespace EternalMeteor.Logic
{
    /// <summary>
    /// The default recipes of the Strange items, as "prefab:amount:amountPerLevel" entries separated by ";".
    /// </summary>
    public static class StrangeRecipes
    {
        public const string Ingot = "EternalMeteor_StrangeIngot";
        /// <summary>
        /// For example, the first entry asks for 80 Strange ingots, plus 40 more for each upgrade
        /// level.
        /// </summary>
        public const string Crossbow = "EternalMeteor_StrangeIngot:80:40;FineWood:10:5;Silver:6:3;WolfPelt:4:2";
        public const string Bow = "EternalMeteor_StrangeIngot:80:40;FineWood:8:4;Silver:4:2;WolfPelt:2:1";
        public const string Helmet = "EternalMeteor_StrangeIngot:80:40;Silver:3:2;WolfPelt:2:1";
        public const string Chest = "EternalMeteor_StrangeIngot:80:40;Silver:5:3;WolfPelt:4:2";
        public const string Legs = "EternalMeteor_StrangeIngot:80:40;Silver:4:2;WolfPelt:3:2";
    }
}
