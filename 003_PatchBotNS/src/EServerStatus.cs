/// <summary>
/// Three server states: unavailable, online, or not yet known.
/// </summary>
public enum EServerStatus
{
  eServerStatus_Unavailable,
  eServerStatus_Online,
  eServerStatus_Unknown
};
