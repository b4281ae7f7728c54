namespace LumberCampMod
{
    /// <summary>The sapling that replants a tree family, and the seed it is planted from.</summary>
    internal class SaplingInfo
    {
        /// <summary>
        /// All fields are plain strings with no checks; callers may leave any of them null.
        /// </summary>
        public string Family;
        public string SaplingPrefab;
        public string SeedPrefab;
        public string SeedToken;
    }
}
