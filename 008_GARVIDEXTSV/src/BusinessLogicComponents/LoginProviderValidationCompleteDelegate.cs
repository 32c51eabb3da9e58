namespace GARVIDEX.TSV.BusinessLogicComponents {
  /// <summary>
  /// Signature function to handling validation event.
  /// </summary>
  public delegate void ValidationCompleteDelegate(ILoginProvider sender, ValidationCompleteArgs args);
}
