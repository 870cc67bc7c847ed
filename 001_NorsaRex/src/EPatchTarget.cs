/// <summary>
/// Patch target enum
/// 
/// It's helpful to distingush which target we are referring to by keeping them
/// in a list like this. 
/// </summary>
public enum EPatchTarget
{
  /// <summary>
  /// Values are implicit, so reordering entries changes their integer values.
  /// </summary>
  eDevStage,
  eStable,
  eStage,
  eProduction,
  ePublicTest,
  eTestStage,
  eTournament,
  eInvalidTarget
} // end EPatchTarget
