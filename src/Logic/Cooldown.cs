using System;
using System.Globalization;

namespace EternalMeteor.Logic
{
    public static class Cooldown
    {
        // Between zero and the configured length: a changed clock cannot extend the rest past its length.
        public static double Remaining(double now, double readyAt, double length)
        {
            // A ready time in the past gives 0; one set far ahead by a changed clock is capped at
            // the length.
            return Math.Max(0.0, Math.Min(readyAt - now, Math.Max(0.0, length)));
        }

        // Bound to the world so that two saves do not share one rest.
        public static string Save(long worldUid, double readyAt)
        {
            // "R" writes the double so that it reads back exactly.
            return worldUid.ToString(CultureInfo.InvariantCulture) + ':' + readyAt.ToString("R", CultureInfo.InvariantCulture);
        }

        public static double Load(string text, long worldUid)
        {
            if (String.IsNullOrEmpty(text))
            {
                return 0.0;
            }

            int separator = text.IndexOf(':');
            // A missing or leading separator, another world's id, or a value that is not a finite
            // number gives no rest.
            if (separator <= 0
                || !Int64.TryParse(text.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out long saved)
                || saved != worldUid
                || !Double.TryParse(text.Substring(separator + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double readyAt)
                || Double.IsNaN(readyAt) || Double.IsInfinity(readyAt))
            {
                return 0.0;
            }

            return readyAt;
        }
    }
}
