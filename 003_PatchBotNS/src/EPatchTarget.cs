/// <summary>
/// Names the install targets; getPatchTargetString maps all but eInvalidTarget to text.
/// </summary>
public enum EPatchTarget
{
  eDevStage = 0,
  eStable,
  eStage,
  eProduction,
  ePublicTest,
  eTestStage,
  eTournament,
  eInvalidTarget,
};
