namespace GARVIDEX.TSV.DatabaseComponents
{
    /// <summary>
    /// User ids that events are reported under. DIAGNOSTIC is 0, the id every other machine event
    /// is reported with.
    /// </summary>
    public static class VMSEventData
    {
        public const int DIAGNOSTIC = 0;
    }
}
