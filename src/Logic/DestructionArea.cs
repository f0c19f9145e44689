namespace EternalMeteor.Logic
{
    // The cylinder a strike destroys: every point within the meteor's flat range and from
    // [Below] under to [Above] over the impact height qualifies, points under a dome excepted.
    public static class DestructionArea
    {
        public const float Below = 15f;
        public const float Above = 60f;

        public static bool Reaches(Vec3 impact, float radius, Vec3 point)
        {
            // Range is flat, height is tested on its own: with impact height 100, 85 to 160 is
            // hit.
            return Vec3.FlatDistance(impact, point) <= radius
                && point.Y >= impact.Y - Below
                && point.Y <= impact.Y + Above;
        }

        public static bool Destroys(Vec3 impact, float radius, Vec3 point, System.Collections.Generic.IReadOnlyList<Dome> domes)
        {
            return Reaches(impact, radius, point) && !Domes.Covers(domes, point);
        }
    }
}
