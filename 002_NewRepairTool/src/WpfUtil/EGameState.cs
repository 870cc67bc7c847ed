namespace WpfUtil
{
    /// <summary>
    /// The possible states that the game can be in 
    /// </summary>
    public enum EGameState
    {
        /// <summary>
        /// In case the JALTEVO folder isn't found, or if we can't find required executables.
        /// </summary>
        EGameState_NotPresent = 0,

        /// <summary>
        /// Game is installed, but there are patches available to be installed.
        /// </summary>
        EGameState_OutOfDate,

        /// <summary>
        /// Game is installed and up to date.
        /// </summary>
        EGameState_UpToDate,

        /// <summary>
        /// One or more game files are corrupt or missing.
        /// </summary>
        EGameState_Unavailable
    }

}
