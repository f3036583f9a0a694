namespace ShorterLoading
{
    // What the spawn being waited on was.
    internal enum SpawnKind
    {
        /// <summary>
        /// Unknown comes first, so a default value reads as Unknown.
        /// </summary>
        Unknown,
        LogoutPoint,
        Bed,
        StartLocation,
    }

    // How the wait on the loading screen ended.
    internal enum WaitEnding
    {
        /// <summary>
        /// Unknown comes first, so a default value reads as Unknown.
        /// </summary>
        Unknown,
        Game,
        GameAreaLate,
        GameNoFloor,
        ShorterLoading,
        ShorterLoadingThenNoFloor,
        SteadyFrame,
        OtherMod,
    }
}
