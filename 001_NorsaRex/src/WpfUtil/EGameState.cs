namespace WpfUtil {
  /// <summary>
  /// Game state
  /// </summary>
  public enum EGameState {
    /// <summary>
    /// NotPresent is zero, so a default-initialized state means not present.
    /// </summary>
    EGameState_NotPresent = 0,
    EGameState_OutOfDate,
    EGameState_UpToDate,
    EGameState_Unavailable
  } // end EGameState
} // namespace WpfUtil
