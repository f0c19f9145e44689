/*
 * Decides whether a value read from an old settings file should be replaced by the current
 * default. SavedBy reads the writing version from the file's first line. MovesInterval and
 * MovesDefault then move a value only when that version is strictly below the version where the
 * default changed and the value still equals the old default exactly. A null version never moves
 * anything, so a file with no recognised header keeps every value as it stands.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EternalMeteor.Logic
{
    public static class ConfigMigration
    {
        // The old bleed interval defaults.
        public const float OldMinInterval = 40f;
        public const float OldMaxInterval = 90f;

        /// <summary>
        /// Files saved by a version strictly below this are candidates for the interval change;
        /// 1.1.1 itself is not.
        /// </summary>
        public static readonly Version IntervalChanged = new Version(1, 1, 1);

        // v1.2.0's defaults for the strange gear.
        public const float ArmourPerPiece120 = 20f;
        public const float BowPierce120 = 54f;
        public const float CrossbowPierce120 = 130f;

        public const int StrangeOreMin120 = 6;
        public const int StrangeOreMax120 = 10;

        public const string CrossbowRecipe120 = "EternalMeteor_StrangeIngot:12:6;FineWood:10:5;Silver:6:3;WolfPelt:4:2";
        public const string BowRecipe120 = "EternalMeteor_StrangeIngot:10:5;FineWood:8:4;Silver:4:2;WolfPelt:2:1";
        public const string HelmetRecipe120 = "EternalMeteor_StrangeIngot:8:4;Silver:3:2;WolfPelt:2:1";
        public const string ChestRecipe120 = "EternalMeteor_StrangeIngot:15:8;Silver:5:3;WolfPelt:4:2";
        public const string LegsRecipe120 = "EternalMeteor_StrangeIngot:12:6;Silver:4:2;WolfPelt:3:2";

        public static readonly Version StrangeGearChanged = new Version(1, 2, 1);

        // v1.2.1's defaults.
        public const string StrangeOreKey121 = "defeated_bonemass";

        public const string CrossbowRecipe122 = "EternalMeteor_StrangeIngot:45:23;FineWood:10:5;Silver:6:3;WolfPelt:4:2";
        public const string BowRecipe122 = "EternalMeteor_StrangeIngot:35:18;FineWood:8:4;Silver:4:2;WolfPelt:2:1";
        public const string HelmetRecipe122 = "EternalMeteor_StrangeIngot:30:15;Silver:3:2;WolfPelt:2:1";
        public const string ChestRecipe122 = "EternalMeteor_StrangeIngot:30:15;Silver:5:3;WolfPelt:4:2";
        public const string LegsRecipe122 = "EternalMeteor_StrangeIngot:30:15;Silver:4:2;WolfPelt:3:2";

        public static readonly Version StrangeOreKeyChanged = new Version(1, 2, 2);

        public static readonly Version RecipesRaised = new Version(1, 2, 3);

        /// <summary>
        /// Matches a first line such as "## Settings file was created by plugin X v1.2.0" and
        /// captures "1.2.0"; between two and four numeric parts are accepted, which matches what
        /// Version.TryParse takes.
        /// </summary>
        static readonly Regex Header = new Regex(@"^## Settings file was created by plugin .+ v(\d+(?:\.\d+){1,3})");

        /// <summary>
        /// The version the file was saved by, or null for a file written by hand or
        /// by a build that did not record one.
        /// </summary>
        public static Version SavedBy(string firstLine)
        {
            // A null line becomes Match.Empty, whose Success is false, so the result is null
            // without running the pattern.
            var match = firstLine == null ? Match.Empty : Header.Match(firstLine);
            // TryParse can still fail, for example on a part too large for an int, and then the
            // result is null.
            return match.Success && Version.TryParse(match.Groups[1].Value, out var version) ? version : null;
        }

        public static bool MovesInterval(Version savedBy, float min, float max)
        {
            // Both ends must equal the old pair: a file from 1.1.0 holding 40 and 90 moves, but
            // one holding 40 and 80 keeps its values.
            return savedBy != null && savedBy < IntervalChanged
                && min == OldMinInterval && max == OldMaxInterval;
        }

        public static bool MovesStrangeDefault<T>(Version savedBy, T value, T default120)
        {
            // Uses StrangeGearChanged as the threshold for every value compared against the 1.2.0
            // constants.
            return MovesDefault(savedBy, StrangeGearChanged, value, default120);
        }

        public static bool MovesDefault<T>(Version savedBy, Version changedIn, T value, T oldDefault)
        {
            // A header of "v1.2" parses with an undefined build part, which compares below 1.2.1,
            // so such a file still counts as older.
            return savedBy != null && savedBy < changedIn && EqualityComparer<T>.Default.Equals(value, oldDefault);
        }
    }
}
