namespace WardCores.Core
{
    /// <summary>What kind of payback a ward's core strikes with.</summary>
    internal enum StrikeKind
    {
        None,
        Lightning,
        Fire,
    }

    /// <summary>The Thunderstone core.</summary>
    internal static class Thunderstone
    {
        /// <summary>
        /// Must match the installed item's prefab name exactly, since PaybackOf compares it with
        /// plain string equality.
        /// </summary>
        internal const string Prefab = "Thunderstone";
    }
}
