/// <summary>
/// Status of server
/// </summary>
public enum EServerStatus
{
  /// <summary>
  /// Unavailable is zero, so a default-initialized status reads as unavailable.
  /// </summary>
  eServerStatus_Unavailable = 0,
  eServerStatus_Online,     
  eServerStatus_Unknown
} // end EServerStatus
