namespace LumberCampMod
{
    /// <summary>Owning tree family and saplings generated for each catalog seed.</summary>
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
