namespace EternalMeteor.Meteor
{
    /// <summary>The outcomes a meteor strike can have.</summary>
    internal enum Fate
    {
        /// <summary>
        /// Explicit values, so code that stores the fate as a number reads it back the same.
        /// </summary>
        Spare = 0,
        Kill = 1,
        Shatter = 2,
        Obliterate = 3,
    }
}
