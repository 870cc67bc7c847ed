namespace NorsaRex.ViewModel
{
  /// <summary>
  /// Values are implicit from zero, so eNone equals the number of real buttons.
  /// </summary>
  public enum EHeaderButton
  {
    eGame,
    eMedia,
    eCommunity,
    eForum,
    eSupport,
    ePatchNotes,
    eBuyMC,
    eGiftStore,
    eEvents,
    eProfile,
    eNone   // must be last
  } // end EHeaderButton
} // end NorsaRex.ViewModel
